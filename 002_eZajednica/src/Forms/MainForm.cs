/*
 * Builds the main window: a navy sidebar with collapsible menu groups, a header with the page
 * title and global search, and a host panel showing one module view at a time. Each menu item maps
 * its title through ModuleKey to a permission module, and the View permission decides both whether
 * the item is shown and whether a click may open it. Every navigation path ends in Open, which
 * swaps the view in the host panel and remembers the title and factory so F5 can rebuild the
 * current view. The chosen group, the collapsed state and the window size all feed back into
 * AdjustMenuLayout, which resizes the menu buttons to fit the sidebar.
 */
namespace eZajednica.Forms;
public partial class MainForm : Form
{
    public MainForm()
    {
        Text = "eZajednica • TorraNex";
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1024, 640);
        BackColor = Ui.Light;
        Icon = Ui.LoadAppIcon();
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Dpi;

        // An 8-pixel strip above the 34-pixel toggle button; together they make the 42 pixels that
        // AdjustMenuLayout reserves at the top of the menu.
        var brand = new Panel { Width = 250, Height = 8, Margin = Padding.Empty, BackColor = Ui.Navy, Tag = "brand" };
        brandPanel = brand;
        menu.Controls.Add(brand);
        menuToggle = new Button { Text = "☰", Width = 250, Height = 34, Margin = Padding.Empty, FlatStyle = FlatStyle.Flat, BackColor = Ui.Navy, ForeColor = Color.White, Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Symbol", 11f) };
        menuToggle.FlatAppearance.BorderSize = 0;
        menuToggle.Click += (_, _) => SetMenuCollapsed(!menuCollapsed);
        menu.Controls.Add(menuToggle);

        // BeginGroup must come before its Nav calls, because each Nav item attaches to the most
        // recently started group. The menu order on screen is the order of these calls.
        BeginGroup("main", "⌂", "GLAVNO");
        Nav("⌂", "Kontrolna tabla", () => new DashboardView());
        Nav("⌕", "Globalna pretraga", () => new GlobalSearchView("", OpenSearchResult));
        Nav("▦", "Centar zgrada", () => new BuildingCenterView());
        BeginGroup("business", "₿", "POSLOVANJE");
        Nav("₿", "Finansijski centar", () => new FinanceCenterView());
        Nav("⚒", "Radni nalozi", () => new WorkOrdersCenterView());
        Nav("☷", "Skupštine i odluke", () => new MeetingsCenterView());
        Nav("▱", "Dokument centar", () => new DocumentCenterView());
        Nav("⚙", "Plan održavanja", () => new MaintenanceView());
        Nav("▦", "Kalendar", () => new CalendarView());
        BeginGroup("records", "▤", "EVIDENCIJE");
        Nav("▤", "Posebni delovi", () => new UnitsView());
        Nav("♙", "Vlasnici i zakupci", () => new PersonsView());
        Nav("≡", "Kategorije zaduženja", () => new ChargeCategoriesView());
        Nav("▣", "Dobavljači", () => new SuppliersView());
        Nav("▨", "Ugovori", () => new ContractsRegistryView());
        Nav("▧", "Ulazni računi", () => new InvoicesView());
        Nav("▥", "Izveštaji", () => new ReportsView());
        Nav("▩", "IPS QR uplatnice", () => new IpsPaymentsView());
        Nav("✉", "Email centar", () => new EmailCenterView());
        BeginGroup("admin", "⚙", "ADMINISTRACIJA");
        Nav("▣", "Obračunski periodi", () => new AccountingPeriodsView());
        Nav("♟", "Korisnici", () => new UsersView());
        Nav("🔑", "Licenca", () => new LicenseStatusView());
        Nav("⚙", "Podešavanja", () => new SettingsView());
        Nav("☰", "Audit log", () => new AuditView());
        Nav("⌁", "Finansijski audit", () => new FinancialAuditView());
        Nav("⛁", "Backup centar", () => new BackupCenterView());
        Nav("☑", "Prava pristupa", () => new PermissionsView());
        // This runs only after every group exists, because it looks the saved key up in
        // menuGroups. Until it runs, all item buttons stay hidden, since Nav creates them with
        // Visible set to false.
        RestoreMenuState();

        var header = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.White, Padding = new Padding(16, 0, 10, 0) };
        headerPanel = header;
        var searchPanel = new Panel { Dock = DockStyle.Right, Width = 430, Padding = new Padding(8, 12, 0, 10), BackColor = Color.White };
        searchPanelRef = searchPanel;
        globalSearch.Dock = DockStyle.Fill;
        globalSearch.PlaceholderText = "Globalna pretraga...  (Ctrl+K)";
        // Enter sends the typed text to the search view. SuppressKeyPress keeps the key from also
        // reaching the single-line text box.
        globalSearch.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { OpenGlobalSearch(globalSearch.Text); e.SuppressKeyPress = true; } };
        searchPanel.Controls.Add(globalSearch);
        header.Controls.Add(pageTitle);
        header.Controls.Add(searchPanel);

        // The Fill label is added before the Right and Left docked controls, so it docks last and
        // takes only the width left between the avatar and the logout button.
        var accountFooter = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Color.FromArgb(17, 42, 78), Padding = new Padding(12, 10, 10, 10) };
        this.accountFooter = accountFooter;
        var avatar = new Label { Dock = DockStyle.Left, Width = 38, Text = "●", TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Symbol", 15), ForeColor = Color.FromArgb(94, 200, 255) };
        var userLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = Data.Session.FullName, ForeColor = Color.White, AutoEllipsis = true, Padding = new Padding(6, 0, 4, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        this.userLabel = userLabel;
        var logoutButton = Ui.Button("↪", (_, _) => Logout(), 40);
        logoutButton.Dock = DockStyle.Right;
        logoutButton.Height = 40;
        logoutButton.Font = new Font("Segoe UI Symbol", 12f, FontStyle.Bold);
        logoutButton.FlatAppearance.BorderSize = 0;
        logoutButton.BackColor = Color.FromArgb(17, 42, 78);
        logoutButton.ForeColor = Color.White;
        logoutButton.AccessibleName = "Odjava";
        var logoutTooltip = new ToolTip();
        logoutTooltip.SetToolTip(logoutButton, "Odjava iz aplikacije");
        logoutTooltip.SetToolTip(userLabel, "Ulogovani korisnik: " + Data.Session.FullName);
        accountFooter.Controls.Add(userLabel);
        accountFooter.Controls.Add(logoutButton);
        accountFooter.Controls.Add(avatar);
        sidebar.Controls.Add(menu);
        // The footer is added after the Fill menu, so it docks first at the bottom and the menu
        // fills what remains.
        sidebar.Controls.Add(accountFooter);
        var statusStrip = new StatusStrip { BackColor = Color.White };
        status.Text = "Spremno";
        statusStrip.Items.Add(status);
        statusStrip.Items.Add(new ToolStripStatusLabel { Spring = true });
        statusStrip.Items.Add(new ToolStripStatusLabel { Text = "Ctrl+K – pretraga  •  Ctrl+P – komande  •  F5 – osveži" });
        statusStrip.Items.Add(new ToolStripStatusLabel { Text = "TorraNex • eZajednica • v" + Application.ProductVersion });
        // WinForms docks the last-added control first. The status strip takes the bottom, the
        // sidebar the left and the header the top, and the Fill host, added first, gets the space
        // left over.
        Controls.Add(host);
        Controls.Add(header);
        Controls.Add(sidebar);
        Controls.Add(statusStrip);
        // The adjustingMenu flag inside AdjustMenuLayout stops the resizes made there from looping
        // back through this handler.
        menu.SizeChanged += (_, _) => AdjustMenuLayout();
        Shown += async (_, _) =>
        {
            // This runs once the maximized window has its final ClientSize, so the size thresholds
            // in ApplyResponsiveLayout see real dimensions.
            ApplyResponsiveLayout();
            if (Services.SystemSettingsService.GetBool("update_check"))
                await Services.UpdateService.CheckAndPromptAsync(this, silentWhenCurrent: true);
        };
        Resize += (_, _) => ApplyResponsiveLayout();
        KeyDown += MainKeyDown;
        // The start page is opened with Open directly rather than through a menu button, so no
        // permission demand is made and no button is marked active.
        Open("Kontrolna tabla", () => new DashboardView());
    }

    private void BeginGroup(string key, string icon, string title)
    {
        var header = new Button { Text = $"  ▸   {icon}   {title}", Tag = key, Width = 250, Height = 42, Margin = new Padding(0, 2, 0, 0), Padding = new Padding(12, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Flat, BackColor = Ui.Navy, ForeColor = Color.FromArgb(218, 230, 246), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        header.FlatAppearance.BorderSize = 0;
        header.FlatAppearance.MouseOverBackColor = Ui.Navy2;
        var group = new MenuGroup { Key = key, Icon = icon, Title = title, Header = header };
        header.Click += (_, _) => ToggleGroup(group.Key);
        menuGroups.Add(group);
        currentMenuGroup = group;
        menu.Controls.Add(header);
    }

    /// <summary>
    /// The button Tag holds the title, which SetExpandedGroup and SetMenuCollapsed later pass to
    /// ModuleKey to recheck View permission. The click repeats the check through Demand before it
    /// highlights the button and opens the view.
    /// </summary>
    private void Nav(string icon, string title, Func<Control> factory)
    {
        if (currentMenuGroup is null) throw new InvalidOperationException("Menu group must be created before navigation item.");
        var module = ModuleKey(title);
        var b = new Button { Text = $"      {icon}   {title}", Tag = title, Width = 250, Height = 34, Margin = Padding.Empty, Padding = new Padding(18, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(25, 49, 88), ForeColor = Color.White, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9.1f), Visible = false };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = Ui.Navy2;
        b.Click += (_, _) =>
        {
            if (!Services.PermissionService.Demand(this, module, "View")) return;
            SetActive(b);
            Open(title, factory);
        };
        navigationButtons.Add(b);
        currentMenuGroup.Items.Add(b);
        menu.Controls.Add(b);
    }

    /// <summary>
    /// Restores the group saved under the ui_menu_group setting without writing it back. An empty
    /// string or an unknown key leaves every group closed.
    /// </summary>
    private void RestoreMenuState()
    {
        var saved = Services.SystemSettingsService.Get("ui_menu_group", "");
        if (menuGroups.Any(g => g.Key == saved)) SetExpandedGroup(saved, false);
        else SetExpandedGroup(null, false);
    }

    /// <summary>
    /// The groups work as an accordion: clicking the open group closes it, and clicking another one
    /// replaces it. In the collapsed sidebar, a header click first widens the sidebar and then
    /// opens that group.
    /// </summary>
    private void ToggleGroup(string key)
    {
        if (menuCollapsed) { SetMenuCollapsed(false); SetExpandedGroup(key); return; }
        SetExpandedGroup(expandedGroupKey == key ? null : key);
    }

    /// <summary>
    /// At most one group is expanded. Its items are shown only if the user can View their module,
    /// and items of all other groups are hidden. For example, with key "business" only the business
    /// header shows ▾ and the Navy2 color, and its six items appear subject to permission. While
    /// the menu is collapsed, no group counts as expanded.
    /// </summary>
    private void SetExpandedGroup(string? key, bool persist = true)
    {
        expandedGroupKey = key;
        foreach (var group in menuGroups)
        {
            var expanded = !menuCollapsed && group.Key == key;
            group.Header.Text = menuCollapsed ? group.Icon : $"  {(expanded ? "▾" : "▸")}   {group.Icon}   {group.Title}";
            group.Header.BackColor = expanded ? Ui.Navy2 : Ui.Navy;
            foreach (var item in group.Items)
            {
                var tag = Convert.ToString(item.Tag) ?? "";
                item.Visible = expanded && Services.PermissionService.Can(ModuleKey(tag), "View");
            }
        }
        // Passing null stores an empty string, which RestoreMenuState treats as "no group open".
        if (persist) Services.SystemSettingsService.Set("ui_menu_group", key ?? "");
        // Turns off scrolling and moves the menu back to the top, so a changed set of visible
        // items is not laid out from an old scroll offset.
        menu.AutoScroll = false;
        menu.VerticalScroll.Value = 0;
        AdjustMenuLayout();
    }

    /// <summary>
    /// Collapsing narrows the sidebar to 64 pixels and shows only the group icons. Expanding sets
    /// 250 pixels, which stays until the next ApplyResponsiveLayout picks a width from the window
    /// size. expandedGroupKey is kept, so the same group reopens when the menu is expanded.
    /// </summary>
    private void SetMenuCollapsed(bool collapsed)
    {
        menuCollapsed = collapsed;
        sidebar.Width = collapsed ? 64 : 250;
        foreach (var group in menuGroups)
        {
            group.Header.Text = collapsed ? group.Icon : $"  {(group.Key == expandedGroupKey ? "▾" : "▸")}   {group.Icon}   {group.Title}";
            group.Header.TextAlign = collapsed ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
            group.Header.Padding = collapsed ? Padding.Empty : new Padding(12, 0, 0, 0);
            foreach (var item in group.Items) item.Visible = !collapsed && group.Key == expandedGroupKey && Services.PermissionService.Can(ModuleKey(Convert.ToString(item.Tag) ?? ""), "View");
        }
        if (menuToggle is not null) menuToggle.Text = "☰";
        if (userLabel is not null) userLabel.Visible = !collapsed;
        if (accountFooter is not null) accountFooter.Height = collapsed ? 58 : 72;
        menu.AutoScroll = false;
        menu.VerticalScroll.Value = 0;
        AdjustMenuLayout();
    }

    private void Logout()
    {
        if (MessageBox.Show("Da li želite da se odjavite iz aplikacije?", "Odjava", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // Relaunches the whole application instead of resetting this form in place.
        Application.Restart();
    }

    /// <summary>
    /// Maps a menu title to the permission module name. Several titles share one module: both audit
    /// screens map to Audit, and Korisnici and Prava pristupa both map to Users. Unlisted titles
    /// fall through unchanged, so "Licenca" is checked as the module "Licenca".
    /// </summary>
    private static string ModuleKey(string title) => title switch
    {
        "Kontrolna tabla" => "Dashboard",
        "Globalna pretraga" => "Dashboard",
        "Centar zgrada" => "Buildings",
        "Finansijski centar" => "Finance",
        "Radni nalozi" => "WorkOrders",
        "Skupštine i odluke" => "Meetings",
        "Dokument centar" => "Documents",
        "Plan održavanja" => "Maintenance",
        "Kalendar" => "Calendar",
        "Posebni delovi" => "Units",
        "Vlasnici i zakupci" => "Persons",
        "Kategorije zaduženja" => "Finance",
        "Dobavljači" => "Suppliers",
        "Ugovori" => "Contracts",
        "Ulazni računi" => "Invoices",
        "Izveštaji" => "Reports",
        "IPS QR uplatnice" => "IPS",
        "Email centar" => "Email",
        "Obračunski periodi" => "AccountingPeriods",
        "Korisnici" => "Users",
        "Podešavanja" => "Settings",
        "Audit log" => "Audit",
        "Finansijski audit" => "Audit",
        "Backup centar" => "Backup",
        "Prava pristupa" => "Users",
        _ => title
    };

    /// <summary>
    /// Worked example: a 1366×768 client area gives compactHeight true (width ≤ 1450) and narrow
    /// false (width &gt; 1180). The result is a 238-pixel sidebar, a 330-pixel search panel and a
    /// 56-pixel header. At 1920×1080 neither flag is set, giving 270, 410 and 64. At 1024 pixels
    /// wide, narrow applies, giving a 220-pixel sidebar and a 260-pixel search panel.
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        if (IsDisposed) return;
        var compactHeight = ClientSize.Width <= 1450 || ClientSize.Height <= 760;
        var narrow = ClientSize.Width <= 1180;
        // A collapsed sidebar keeps the 64-pixel width set by SetMenuCollapsed.
        if (!menuCollapsed) sidebar.Width = narrow ? 220 : compactHeight ? 238 : 270;
        if (headerPanel is not null)
        {
            headerPanel.Height = compactHeight ? 56 : 64;
            headerPanel.Padding = new Padding(compactHeight ? 12 : 18, 0, compactHeight ? 8 : 12, 0);
        }
        if (searchPanelRef is not null)
        {
            searchPanelRef.Width = narrow ? 260 : compactHeight ? 330 : 410;
            searchPanelRef.Padding = new Padding(8, compactHeight ? 11 : 14, 0, compactHeight ? 8 : 11);
        }
        if (userLabel is not null) userLabel.Visible = !menuCollapsed;
        if (accountFooter is not null) accountFooter.Height = menuCollapsed ? 58 : compactHeight ? 66 : 72;
        // The old font is disposed only after the label has switched to the new one, so each
        // resize leaves no font object behind.
        var oldTitleFont = pageTitle.Font;
        pageTitle.Font = new Font("Segoe UI", compactHeight ? 12.5f : 14f, FontStyle.Bold);
        oldTitleFont.Dispose();
        AdjustMenuLayout();
    }

    /// <summary>
    /// Fits the menu buttons to the sidebar. Widths follow the menu client width, with a floor of
    /// 58 pixels when collapsed and 210 when expanded. Item heights shrink evenly when the visible
    /// content is taller than the space available.
    /// </summary>
    private void AdjustMenuLayout()
    {
        // The flag guards against reentry, because changing button sizes can raise the menu's
        // SizeChanged event, which calls this method again.
        if (adjustingMenu || brandPanel is null) return;
        adjustingMenu = true;
        try
        {
            var width = Math.Max(menuCollapsed ? 58 : 210, menu.ClientSize.Width);
            if (menuToggle is not null) { menuToggle.Width = width; menuToggle.Height = 34; }
            brandPanel.Width = width;
            brandPanel.Height = 8;

            var available = Math.Max(300, menu.ClientSize.Height - 42);
            var visibleItems = navigationButtons.Count(x => x.Visible);
            var headerHeight = menuCollapsed ? 44 : 42;
            var itemHeight = 34;
            // The 42 covers the brand strip and the toggle, and the +2 per header is its top
            // margin. With four expanded-mode headers, this gives 42 + 4×44 = 218 pixels before
            // any items.
            var desired = 42 + (menuGroups.Count * (headerHeight + 2)) + (visibleItems * itemHeight);
            // Example: 6 visible items make desired 218 + 204 = 422. With a menu height of 440,
            // available is 398, the excess is 24, ceil(24/6) = 4, and items become 30 pixels tall.
            // Items never go below 28 pixels, however large the excess.
            if (desired > available && visibleItems > 0) itemHeight = Math.Max(28, itemHeight - (int)Math.Ceiling((desired - available) / (double)visibleItems));

            foreach (var group in menuGroups)
            {
                group.Header.Width = width;
                group.Header.Height = headerHeight;
                foreach (var item in group.Items) { item.Width = width; item.Height = itemHeight; }
            }
            menu.AutoScroll = false;
        }
        finally { adjustingMenu = false; }
    }

    private void SetActive(Button b)
    {
        // Resets the previous button to the normal item color used in Nav before the new one gets
        // the Blue highlight.
        if (activeButton is not null) { activeButton.BackColor = Color.FromArgb(25, 49, 88); activeButton.FlatAppearance.BorderSize = 0; }
        activeButton = b;
        b.BackColor = Ui.Blue;
        b.FlatAppearance.BorderSize = 0;
    }

    /// <summary>
    /// Performs no permission check itself; callers such as Nav clicks and OpenModule demand View
    /// first. The stored title and factory let F5 build a fresh instance of the current view.
    /// </summary>
    private void Open(string title, Func<Control> factory)
    {
        currentTitle = title;
        currentFactory = factory;
        pageTitle.Text = title;
        host.SuspendLayout();
        // The children are copied to a list before Clear, so they can still be disposed after they
        // leave the host.
        var previous = host.Controls.Cast<Control>().ToList();
        host.Controls.Clear();
        // Uklonjeni prikaz se oslobađa tek kada se završi događaj koji je otvorio novi (npr. klik u rezultatima pretrage).
        foreach (var old in previous) BeginInvoke(new Action(old.Dispose));
        var control = factory();
        control.Dock = DockStyle.Fill;
        host.Controls.Add(control);
        host.ResumeLayout(true);
        // Ui.PrepareView runs after the view is docked and layout has resumed, so it sees the
        // control in its final place.
        Ui.PrepareView(control);
        status.Text = "Otvoren modul: " + title;
    }

    private void OpenModule(string module, string title, Func<Control> factory)
    {
        if (!Services.PermissionService.Demand(this, module, "View")) return;
        Open(title, factory);
    }

    private void OpenGlobalSearch(string q)
    {
        globalSearch.Clear();
        Open("Globalna pretraga", () => new GlobalSearchView(q, OpenSearchResult));
    }

    /// <summary>
    /// Turns a search hit into the matching module. Units and persons both open the building center
    /// with the entity name and id. Suppliers, charge categories, charges and payments open their
    /// module without selecting the record. An entity string not listed here does nothing.
    /// </summary>
    private void OpenSearchResult(string entity, long id)
    {
        switch (entity)
        {
            case "building": OpenModule("Buildings", "Centar zgrada", () => new BuildingCenterView(id)); break;
            case "unit":
            case "person": OpenModule("Buildings", "Centar zgrada", () => new BuildingCenterView(null, entity, id)); break;
            case "document": OpenModule("Documents", "Dokument centar", () => new DocumentCenterView(id)); break;
            case "work": OpenModule("WorkOrders", "Radni nalozi", () => new WorkOrdersCenterView(id)); break;
            case "meeting": OpenModule("Meetings", "Skupštine i odluke", () => new MeetingsCenterView(id)); break;
            // This title differs from the menu title and is only shown in the header and status
            // bar; the permission check uses the explicit "Suppliers" module.
            case "supplier": OpenModule("Suppliers", "Dobavljači i ugovori", () => new SuppliersView()); break;
            case "charge_category": OpenModule("Finance", "Kategorije zaduženja", () => new ChargeCategoriesView()); break;
            case "charge":
            case "payment": OpenModule("Finance", "Finansijski centar", () => new FinanceCenterView()); break;
        }
    }

    /// <summary>
    /// Receives keys before the focused child control because the constructor sets KeyPreview.
    /// Ctrl+F behaves like Ctrl+K. F5 does nothing until some view has been opened.
    /// </summary>
    private void MainKeyDown(object? s, KeyEventArgs e)
    {
        if (e.Control && (e.KeyCode == Keys.K || e.KeyCode == Keys.F)) { globalSearch.Focus(); globalSearch.SelectAll(); e.SuppressKeyPress = true; return; }
        if (e.Control && e.KeyCode == Keys.P) { ShowPalette(); e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.F5 && currentFactory is not null) { Open(currentTitle, currentFactory); e.SuppressKeyPress = true; }
    }

    private void ShowPalette()
    {
        // Each entry holds a label, search keywords and an action. Entries that open dialogs call
        // Demand without an action name, and the building wizard must also pass the license check
        // before its dialog appears. The palette form is disposed after the modal dialog closes.
        using var p = new CommandPaletteForm(
        [
            ("Globalna pretraga", "pretraga traži", () => OpenGlobalSearch("")),
            ("Otvori kontrolnu tablu", "dashboard", () => OpenModule(ModuleKey("Kontrolna tabla"), "Kontrolna tabla", () => new DashboardView())),
            ("Otvori Centar zgrada", "zgrada objekat", () => OpenModule(ModuleKey("Centar zgrada"), "Centar zgrada", () => new BuildingCenterView())),
            ("Čarobnjak za novu zgradu", "nova zgrada ulazi stanovi vlasnici", () => { if (!Services.PermissionService.Demand(this, ModuleKey("Centar zgrada"))) return; if (!Licensing.LicensePolicy.CanAddBuilding(this)) return; using var f = new NewBuildingWizardForm(); Ui.ShowDialogCentered(f, this); }),
            ("Otvori finansijski centar", "finansije uplate zaduženja", () => OpenModule(ModuleKey("Finansijski centar"), "Finansijski centar", () => new FinanceCenterView())),
            ("Nova uplata", "uplata", () => { if (!Services.PermissionService.Demand(this, ModuleKey("Finansijski centar"))) return; using var f = new PaymentForm(); Ui.ShowDialogCentered(f, this); }),
            ("Novo zaduženje", "zaduženje", () => { if (!Services.PermissionService.Demand(this, ModuleKey("Finansijski centar"))) return; using var f = new ChargeForm(); Ui.ShowDialogCentered(f, this); }),
            ("Novi radni nalog", "kvar prijava", () => { if (!Services.PermissionService.Demand(this, ModuleKey("Radni nalozi"))) return; using var f = new ServiceRequestForm(); Ui.ShowDialogCentered(f, this); }),
            ("Nova skupština", "sednica odluka", () => { if (!Services.PermissionService.Demand(this, ModuleKey("Skupštine i odluke"))) return; using var f = new MeetingForm(); Ui.ShowDialogCentered(f, this); }),
            ("Dokument centar", "dokument fajl", () => OpenModule(ModuleKey("Dokument centar"), "Dokument centar", () => new DocumentCenterView())),
            ("Podešavanja", "konfiguracija", () => OpenModule(ModuleKey("Podešavanja"), "Podešavanja", () => new SettingsView())),
            ("Status licence", "aktivacija", () => OpenModule(ModuleKey("Licenca"), "Licenca", () => new LicenseStatusView())),
        ]);
        Ui.ShowDialogCentered(p, this);
    }

#region Nested Classes
    /// <summary>
    /// Key is the value stored in the ui_menu_group setting and in the header Tag. Items holds the
    /// group's buttons in the order Nav added them.
    /// </summary>
    private sealed class MenuGroup
    {
        public required string Key { get; init; }
        public required string Icon { get; init; }
        public required string Title { get; init; }
        public required Button Header { get; init; }
        public List<Button> Items { get; } = [];
    }
#endregion
}
