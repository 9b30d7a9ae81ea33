// SKELETON - to be replaced (issue 9)
namespace eZajednica.Forms;
public sealed class LoginForm : Form { }
public sealed class ActivationForm : Form { public bool LicenseActivated { get; private set; } }
public sealed class LicenseStatusView : UserControl { }
