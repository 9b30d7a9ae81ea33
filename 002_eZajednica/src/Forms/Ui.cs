/*
 * Shared WinForms styling and layout helpers: a colour palette, factories for buttons, inputs,
 * grids, titles and two-column form tables, and routines that size, centre and normalise forms,
 * dialogs and views. Forms go through ApplyForm or ShowDialogCentered, which hook
 * FitFormToWorkingArea on Shown so the window is clamped and centred on its monitor's working
 * area. Grids built by Grid and views passed to PrepareView post deferred layout passes through
 * BeginInvoke, which only work once a window handle exists. Grid cell text and alignment come from
 * exact, trimmed header names listed in DateColumns and DecimalColumns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace eZajednica.Forms;

public static class Ui
{
    public static readonly Color Navy = Color.FromArgb(8, 37, 83);
    public static readonly Color Navy2 = Color.FromArgb(13, 58, 119);
    public static readonly Color Blue = Color.FromArgb(8, 105, 230);
    public static readonly Color Blue2 = Color.FromArgb(24, 126, 245);
    public static readonly Color Green = Color.FromArgb(33, 176, 105);
    public static readonly Color Red = Color.FromArgb(211, 47, 47);
    public static readonly Color Light = Color.FromArgb(243, 247, 252);
    public static readonly Color Border = Color.FromArgb(210, 220, 234);
    public static readonly Color Text = Color.FromArgb(36, 48, 66);
    public static readonly Color Muted = Color.FromArgb(101, 116, 139);

    public static Image? LoadLogo()
    {
        // The logo is optional: a missing file returns null and callers must handle having no
        // image.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "torranex-logo.png");
        if (!File.Exists(path)) return null;

        // Učita se kao kopija, a beli pozadinski deo pretvara se u transparentan.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var original = Image.FromStream(fs);
        // Copying into a new Bitmap lets both the stream and the decoded image be disposed at the
        // end of the method while pixels are still read.
        using var source = new Bitmap(original);
        var transparent = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        for (int y = 0; y < source.Height; y++)
        {
            for (int x = 0; x < source.Width; x++)
            {
                var c = source.GetPixel(x, y);
                // Only near-white pixels are cleared: (250, 250, 248) becomes fully transparent,
                // but (244, 255, 255) keeps its alpha because one channel is below 245.
                bool near = c.R >= 245 && c.G >= 245 && c.B >= 245;
                int alpha = near ? 0 : c.A;
                transparent.SetPixel(x, y, Color.FromArgb(alpha, c.R, c.G, c.B));
            }
        }

        // A new bitmap is built on every call and nothing caches it, so the caller owns it.
        return transparent;
    }

    /// <summary>
    /// Holds the one icon loaded by LoadAppIcon, shared by every form that receives it.
    /// </summary>
    private static Icon? appIcon;
    public static Icon? LoadAppIcon()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "torranex.ico");
        // If the file is missing, null is returned but not cached, because ??= leaves the field
        // null; each later call checks the disk again until the icon appears.
        return appIcon ??= File.Exists(path) ? new Icon(path) : null;
    }

    public static void ApplyForm(Form f)
    {
        f.Font = new Font("Segoe UI", 9F);
        f.BackColor = Light;
        f.StartPosition = FormStartPosition.CenterParent;
        f.Icon = LoadAppIcon();
        f.AutoScaleMode = AutoScaleMode.Dpi;
        // Keeps the minimum size between 480×360 and 900×700: an unset 0×0 becomes 480×360, and
        // 1200×800 becomes 900×700.
        f.MinimumSize = new Size(Math.Min(Math.Max(f.MinimumSize.Width, 480), 900), Math.Min(Math.Max(f.MinimumSize.Height, 360), 700));
        // Removing the handler before adding it keeps a form that is styled twice from resizing
        // twice on Shown.
        f.Shown -= FitFormToWorkingArea;
        f.Shown += FitFormToWorkingArea;
    }

    /// <summary>
    /// Popup okna se otvaraju centrirano na radnom prostoru monitora vlasnika
    /// i ne mogu izaći van vidljivog radnog prostora.
    /// </summary>
    public static DialogResult ShowDialogCentered(Form form, IWin32Window? owner = null)
    {
        // With no explicit owner, the active form is used, then the first visible, non-minimized
        // open form; if neither exists, the dialog is shown without an owner.
        owner ??= Form.ActiveForm ?? Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.WindowState != FormWindowState.Minimized);
        PrepareDialog(form, owner);
        return owner != null ? form.ShowDialog(owner) : form.ShowDialog();
    }

    private static void PrepareDialog(Form form, IWin32Window? owner)
    {
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.Icon ??= LoadAppIcon();
        // With no owner, the dialog starts centred on the screen; in either case
        // FitFormToWorkingArea repositions it once it is shown.
        form.StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        form.Shown -= FitFormToWorkingArea;
        form.Shown += FitFormToWorkingArea;
        // Runs before the dialog is shown and again in the Shown handler, so field sizing also
        // covers controls added meanwhile.
        EnsureVisibleFields(form);
    }

    private static void FitFormToWorkingArea(object? sender, EventArgs e)
    {
        if (sender is not Form form) return;
        var owner = form.Owner;
        // The owner's monitor is preferred, so a dialog opens on the same screen as the window
        // that launched it.
        var workingArea = (owner != null ? Screen.FromControl(owner) : Screen.FromControl(form)).WorkingArea;

        // A 40-pixel margin is kept, but the limit never drops below 480×360. On a 1366×728
        // working area the caps are 1326×688, so a 1400-wide form shrinks to 1326.
        int maxWidth = Math.Max(480, workingArea.Width - 40);
        int maxHeight = Math.Max(360, workingArea.Height - 40);
        if (form.Width > maxWidth) form.Width = maxWidth;
        if (form.Height > maxHeight) form.Height = maxHeight;
        // Raises undersized forms to 480×360, or to the cap when the working area is smaller than
        // that.
        if (form.Width < Math.Min(480, maxWidth)) form.Width = Math.Min(480, maxWidth);
        if (form.Height < Math.Min(360, maxHeight)) form.Height = Math.Min(360, maxHeight);

        // Centres inside the working area; Math.Max stops the offset going negative, so the
        // top-left corner stays on screen.
        form.Location = new Point(workingArea.Left + Math.Max(0, (workingArea.Width - form.Width) / 2),
            workingArea.Top + Math.Max(0, (workingArea.Height - form.Height) / 2));
        EnsureVisibleFields(form);
    }

    /// <summary>
    /// Walks every descendant. Two-column tables without column styles get the 34/66 split used by
    /// FormTable, and multiline text boxes are kept at least 180×72.
    /// </summary>
    private static void EnsureVisibleFields(Control root)
    {
        foreach (Control child in root.Controls)
        {
            if (child is TableLayoutPanel table && table.ColumnCount == 2)
            {
                if (table.ColumnStyles.Count == 0)
                {
                    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
                    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66F));
                }
                // AddRows lets Row-style code add controls past the declared row count without an
                // exception.
                table.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
            }

            if (child is TextBox text && text.Multiline)
                text.MinimumSize = new Size(Math.Max(text.MinimumSize.Width, 180), Math.Max(text.MinimumSize.Height, 72));

            EnsureVisibleFields(child);
        }
    }

    /// <summary>
    /// Primary buttons are filled blue with white text; others are white with a border; every
    /// button is 32 pixels tall.
    /// </summary>
    public static Button Button(string text, EventHandler click, int width = 110, bool primary = false)
    {
        var b = new Button { Text = text, Width = width, Height = 32, Margin = new Padding(3) };
        b.FlatStyle = FlatStyle.Flat;
        b.Cursor = Cursors.Hand;
        b.BackColor = primary ? Blue : Color.White;
        b.ForeColor = primary ? Color.White : Text;
        b.FlatAppearance.BorderColor = primary ? Blue : Border;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseOverBackColor = primary ? Blue2 : Color.FromArgb(247, 249, 252);
        b.Click += click;
        return b;
    }

    public static TextBox TextBox(int width = 260, bool multiline = false)
    {
        // Višeredna polja su fiksne visine i imaju scrollbar, pa forme ostanu kompaktne.
        return new TextBox
        {
            Width = width,
            Multiline = multiline,
            Height = multiline ? 76 : 27,
            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
            BorderStyle = BorderStyle.FixedSingle
        };
    }
    /// <summary>
    /// DropDownList prevents free text; the first item is preselected when items are given, and an
    /// empty list leaves nothing selected.
    /// </summary>
    public static ComboBox Combo(params string[] items)
    {
        var c = new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        c.Items.AddRange(items);
        if (c.Items.Count > 0) c.SelectedIndex = 0;
        return c;
    }
    /// <summary>
    /// Minimum is fixed at 0, so negative amounts cannot be entered.
    /// </summary>
    public static NumericUpDown Number(decimal max = 100000000, int decimals = 2) => new() { Width = 180, Maximum = max, Minimum = 0, DecimalPlaces = decimals, ThousandsSeparator = true };
    public static DateTimePicker Date(bool showCheck = false) => new() { Width = 190, Format = DateTimePickerFormat.Short, ShowCheckBox = showCheck };
    /// <summary>
    /// Read-only, single full-row selection grid; columns fill the width and are refitted after
    /// data binding, resizing or added columns.
    /// </summary>
    public static DataGridView Grid()
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            GridColor = Color.FromArgb(226, 233, 243),
            EnableHeadersVisualStyles = false,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ScrollBars = ScrollBars.Vertical
        };
        g.ColumnHeadersDefaultCellStyle.BackColor = Navy2;
        g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        g.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        g.ColumnHeadersHeight = 34;
        g.RowTemplate.Height = 29;
        g.DefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        g.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        g.DefaultCellStyle.NullValue = "";
        g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 253);
        g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 237, 255);
        g.DefaultCellStyle.SelectionForeColor = Navy;
        g.CellFormatting += FormatGridCell;
        // Alignment is applied after binding because the columns, and so their headers, exist only
        // once the data source has produced them.
        g.DataBindingComplete += (_, _) => { ApplyGridColumnAlignment(g); QueueFitGridColumns(g); };
        g.SizeChanged += (_, _) => QueueFitGridColumns(g);
        g.ColumnAdded += (_, _) => QueueFitGridColumns(g);
        // Cell value errors are suppressed, so a bad value never raises the grid's default error
        // dialog.
        g.DataError += (s, e) => { e.ThrowException = false; };
        _ = g.Handle; // Mono gradi kolone ponovo pri kreiranju handle-a i time poništi HideId i skrivene kolone.
        return g;
    }

    /// <summary>
    /// Fitting is posted rather than run inline so it happens after the current layout or binding
    /// message. It needs a window handle; without one the request is dropped.
    /// </summary>
    private static void QueueFitGridColumns(DataGridView grid)
    {
        if (grid.IsDisposed || !grid.IsHandleCreated) return;
        try { grid.BeginInvoke(new Action(() => FitGridColumns(grid))); }
        catch (InvalidOperationException) { /* Forma je zatvorena tokom layout poruke */ }
    }

    /// <summary>
    /// Kolone popunjavaju širinu mreže; njihov odnos određuje sadržaj, ograničen
    /// minimalnom i maksimalnom širinom prema vrsti kolone.
    /// </summary>
    public static void FitGridColumns(DataGridView grid)
    {
        // Grids narrower than 120 pixels are skipped, since they are usually not laid out yet and
        // their widths would be meaningless.
        if (grid.IsDisposed || grid.Columns.Count == 0 || grid.ClientSize.Width < 120) return;
        var visibleColumns = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToList();
        if (visibleColumns.Count == 0) return;

        // Widths are set as relative FillWeight values, so visible columns always span the whole
        // grid.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var c in visibleColumns)
        {
            int contentWidth;
            // 10 pixels of padding are added to the measured content. If measuring fails, the
            // width falls back to the current width, but at least 70.
            try { contentWidth = c.GetPreferredWidth(DataGridViewAutoSizeColumnMode.DisplayedCells, true) + 10; }
            catch { contentWidth = Math.Max(70, c.Width); }

            // Matching here is by substring on the lowercased header, unlike the exact-name sets
            // used for formatting; date words are tested first, so a header with both kinds of
            // words gets 82.
            var name = (c.HeaderText ?? c.Name).ToLowerInvariant();
            int minWidth = name.Contains("datum") || name.Contains("rok") || name.Contains("vreme") ? 82 :
                name.Contains("status") || name.Contains("šifra") || name.Contains("sifra") || name.Contains("broj") ? 70 : 64;
            int maxWidth = name.Contains("opis") || name.Contains("detalj") || name.Contains("adresa") || name.Contains("naziv") ? 360 : 240;
            // "Datum prijave" measuring 60 is raised to 82; "Opis" measuring 500 is cut to 360.
            // Those clamped values become the weights.
            contentWidth = Math.Clamp(contentWidth, minWidth, maxWidth);

            c.MinimumWidth = minWidth;
            c.FillWeight = Math.Max(20, contentWidth);
            c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }
    }

    /// <summary>
    /// Exact header names whose cells are shown as short dates and centred; comparison ignores case
    /// under the current culture.
    /// </summary>
    private static readonly HashSet<string> DateColumns = new(StringComparer.CurrentCultureIgnoreCase)
    {
        "Datum", "Dospelo", "Od", "Do", "Važi do", "Rok", "Naredni rok", "Ugovor od", "Ugovor do", "Datum početka", "Datum isteka", "Datum prijave", "Datum završetka", "Kreirano", "Poslato"
    };

    /// <summary>
    /// Exact header names whose cells are shown with two decimals and right-aligned.
    /// </summary>
    private static readonly HashSet<string> DecimalColumns = new(StringComparer.CurrentCultureIgnoreCase)
    {
        "Iznos", "Trošak", "Procena troška", "Zaduženo", "Uplaćeno", "Saldo", "Dugovanje", "Površina m²", "Udeo %", "Kvorum %", "Cena", "Iznos duga"
    };

    private static void FormatGridCell(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Header cells, row-header cells and null or DBNull values keep the grid's default
        // rendering.
        if (sender is not DataGridView grid || e.RowIndex < 0 || e.ColumnIndex < 0 || e.Value is null || e.Value == DBNull.Value) return;
        var header = grid.Columns[e.ColumnIndex].HeaderText?.Trim() ?? grid.Columns[e.ColumnIndex].Name;
        var culture = System.Globalization.CultureInfo.CurrentCulture;

        if (DateColumns.Contains(header))
        {
            DateTime date;
            // A DateTime value is assigned as is, and the comparison always succeeds. Other values
            // are parsed as text, first in the current culture and then in the invariant culture.
            bool ok = e.Value is DateTime dt ? (date = dt) == dt
                : DateTime.TryParse(Convert.ToString(e.Value, culture), culture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out date)
                  || DateTime.TryParse(Convert.ToString(e.Value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out date);
            if (ok)
            {
                e.Value = date.ToString("d", culture);
                e.FormattingApplied = true;
            }
            // Date columns always stop here, so an unparseable date is shown raw and is never
            // tried as a number.
            return;
        }

        if (DecimalColumns.Contains(header))
        {
            decimal amount;
            if (e.Value is decimal d) amount = d;
            else if (!decimal.TryParse(Convert.ToString(e.Value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out amount)
                   && !decimal.TryParse(Convert.ToString(e.Value, culture), System.Globalization.NumberStyles.Any, culture, out amount)) return;

            // In en-US, 1234.5 displays as "1,234.50"; the display follows the current culture.
            e.Value = amount.ToString("N2", culture);
            e.FormattingApplied = true;
        }
    }

    /// <summary>
    /// Uses the same exact-name sets as FormatGridCell, so a column is aligned just when its cells
    /// are formatted.
    /// </summary>
    private static void ApplyGridColumnAlignment(DataGridView grid)
    {
        foreach (DataGridViewColumn c in grid.Columns)
        {
            var header = c.HeaderText?.Trim() ?? c.Name;
            if (DateColumns.Contains(header))
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            else if (DecimalColumns.Contains(header))
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
    }

    /// <summary>
    /// Label column 34%, field column 66%; AutoScroll lets long forms scroll instead of being
    /// clipped.
    /// </summary>
    public static TableLayoutPanel FormTable()
    {
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(12), BackColor = Color.White, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66F));
        return t;
    }

    public static void Row(TableLayoutPanel t, string label, Control c)
    {
        // RowCount is read and then incremented, so the new label and control land in the row it
        // just added.
        int r = t.RowCount++;
        t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var lb = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(0, 8, 12, 8), ForeColor = Text };
        c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        c.Margin = new Padding(3, 4, 3, 8);
        // Multiline boxes added here get 180×80, which EnsureVisibleFields keeps because it only
        // raises minimums.
        if (c is TextBox txt && txt.Multiline) txt.MinimumSize = new Size(180, 80);
        t.Controls.Add(lb, 0, r); t.Controls.Add(c, 1, r);
    }

    public static Panel Toolbar(params Control[] controls)
    {
        var panel = new ResponsiveToolbarPanel();
        foreach (var c in controls)
        {
            // Controls with an empty margin get 3 pixels on each side; margins already set are
            // kept.
            c.Margin = c.Margin == Padding.Empty ? new Padding(3) : c.Margin;
            panel.Controls.Add(c);
        }
        return panel;
    }

    /// <summary>
    /// Ujednačava toolbar-ove i mreže u prikazu, odmah, pri promeni veličine
    /// i nakon kreiranja handle-a.
    /// </summary>
    public static void PrepareView(Control root)
    {
        // Runs at once for the current layout, then again on each resize and once more after the
        // handle exists, when docking has settled.
        NormalizeView(root);
        root.SizeChanged += (_, _) => NormalizeView(root);
        if (root.IsHandleCreated) QueueNormalizeView(root);
        else root.HandleCreated += (_, _) => QueueNormalizeView(root);
    }

    private static void QueueNormalizeView(Control root)
    {
        if (root.IsDisposed || !root.IsHandleCreated) return;
        try { root.BeginInvoke(new Action(() => NormalizeView(root))); }
        catch (InvalidOperationException) { /* Forma je zatvorena tokom Shown */ }
    }

    /// <summary>
    /// Recursively restyles every top-docked FlowLayoutPanel in the tree and queues column fitting
    /// for every grid it finds.
    /// </summary>
    private static void NormalizeView(Control root)
    {
        if (root.IsDisposed) return;
        foreach (Control child in root.Controls)
        {
            if (child is FlowLayoutPanel toolbar && toolbar.Dock == DockStyle.Top)
            {
                toolbar.SuspendLayout();
                toolbar.AutoScroll = false;
                toolbar.WrapContents = true;
                // Turning off auto-size and scrolling, with wrapping on, lets buttons move to a
                // new line instead of widening the toolbar or scrolling it off screen.
                toolbar.AutoSize = false;
                toolbar.MinimumSize = new Size(0, 46);
                toolbar.Padding = new Padding(Math.Max(6, toolbar.Padding.Left), 5, Math.Max(6, toolbar.Padding.Right), 5);
                foreach (Control item in toolbar.Controls)
                {
                    if (item is Button b)
                    {
                        b.Height = Math.Max(32, b.Height);
                        b.Margin = new Padding(3);
                    }
                    else if (item is ComboBox or System.Windows.Forms.TextBox or DateTimePicker or NumericUpDown)
                    {
                        // Ulazna polja dobijaju veći gornji razmak, pa su poravnata sa dugmadima.
                        item.Margin = new Padding(3, 5, 3, 3);
                    }
                }
                toolbar.ResumeLayout(true);
                // ResponsiveToolbarPanel gets an extra layout pass after ResumeLayout.
                if (toolbar is ResponsiveToolbarPanel) toolbar.PerformLayout();
            }

            if (child is DataGridView grid) QueueFitGridColumns(grid);
            // Recursion also continues into toolbars, so nested panels and grids are handled.
            NormalizeView(child);
        }
    }

    public static Label Title(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Top,
        Height = 46,
        Padding = new Padding(14, 10, 0, 0),
        Font = new Font("Segoe UI", 14F, FontStyle.Bold),
        ForeColor = Navy,
        BackColor = Color.White
    };
    /// <summary>
    /// Returns true only when the user picks Yes; closing the box counts as No.
    /// </summary>
    public static bool ConfirmDelete() => MessageBox.Show("Da li ste sigurni da želite da obrišete izabrani zapis?", "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    /// <summary>
    /// Returns 0 when no row is current. The id column can be hidden by HideId and still be read
    /// here.
    /// </summary>
    public static long SelectedId(DataGridView g) => g.CurrentRow == null ? 0 : Convert.ToInt64(g.CurrentRow.Cells["id"].Value);
    /// <summary>
    /// Does nothing when the grid has no "id" column.
    /// </summary>
    public static void HideId(DataGridView g) { if (g.Columns.Contains("id")) g.Columns["id"]!.Visible = false; }
    public static void Error(Exception ex) => MessageBox.Show(ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);

    // TextBox.PlaceholderText ne postoji u .NET Framework 4.8: cue banner se postavlja kao u SearchLookup.
    extension(System.Windows.Forms.TextBox box)
    {
        // Set-only: with no handle yet, the hint is sent on HandleCreated, because the native
        // message needs a live window.
        public string PlaceholderText
        {
            set { if (box.IsHandleCreated) SetCueBanner(box, value); else box.HandleCreated += (_, _) => SetCueBanner(box, value); }
        }
    }

    // MailAddress.TryCreate ne postoji u .NET Framework 4.8.
    extension(System.Net.Mail.MailAddress)
    {
        // Gives the same try-style result by catching only FormatException from the constructor;
        // other exceptions still propagate.
        public static bool TryCreate(string address, out System.Net.Mail.MailAddress? result)
        {
            try { result = new System.Net.Mail.MailAddress(address); return true; }
            catch (FormatException) { result = null; return false; }
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    /// <summary>
    /// Any failure of the native call is swallowed, leaving the box without a hint.
    /// </summary>
    private static void SetCueBanner(System.Windows.Forms.TextBox box, string text) { try { SendMessage(box.Handle, 0x1501, (IntPtr)1, text); } catch { } }
}
