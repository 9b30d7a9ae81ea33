namespace eZajednica.Forms;
partial class MainForm
{
      private readonly Panel host = new() { Dock = DockStyle.Fill, BackColor = Ui.Light, Padding = new Padding(0) };
      private readonly Label pageTitle = new() { Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = Ui.Navy };
      private readonly ToolStripStatusLabel status = new();
      private readonly TextBox globalSearch = Ui.TextBox(390);
      private readonly Panel sidebar = new() { Dock = DockStyle.Left, Width = 250, BackColor = Ui.Navy };
      private readonly FlowLayoutPanel menu = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0), AutoScroll = true, BackColor = Ui.Navy };
      private Button? activeButton;
      private string currentTitle = "";
      private Func<Control>? currentFactory;
      private readonly List<Button> navigationButtons = [];
      private readonly List<MenuGroup> menuGroups = [];
      private MenuGroup? currentMenuGroup;
      private string? expandedGroupKey;
      private Panel? brandPanel;
      private Panel? headerPanel;
      private Panel? searchPanelRef;
      private Label? userLabel;
      private Panel? accountFooter;
      private bool adjustingMenu;
      private bool menuCollapsed;
      private Button? menuToggle;
}
