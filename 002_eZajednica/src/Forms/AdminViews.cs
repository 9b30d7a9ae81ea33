// SKELETON - to be replaced (issue 3)
namespace eZajednica.Forms;
public sealed class EmailCenterView : UserControl { }
public sealed class FinancialAuditView : UserControl { }
public sealed class BackupCenterView : UserControl { }
public sealed class PermissionsView : UserControl { }
