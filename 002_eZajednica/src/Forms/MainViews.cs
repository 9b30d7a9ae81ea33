// SKELETON - to be replaced (issue 3)
namespace eZajednica.Forms;
public sealed class DashboardView : UserControl { }
public sealed class GlobalSearchView : UserControl { public GlobalSearchView(string query, Action<string, long> openResult) { } }
public sealed class CommandPaletteForm : Form { public CommandPaletteForm(IEnumerable<(string Title, string Keywords, Action Run)> commands) { } }
public sealed class ChargeCategoriesView : UserControl { }
