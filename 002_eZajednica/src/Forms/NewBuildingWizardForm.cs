/*
 * Runs a six-tab wizard that collects a new building, its entrances, units with owners, suppliers
 * and an optional first charge, then writes them all to the database in one transaction.
 * Entrances, units and suppliers are edited only through modal dialogs that add to or change rows
 * in in-memory DataTables bound to read-only grids. NavigateStep validates the current tab before
 * moving forward, and the tab-change handler keeps index, the preview and the buttons in step.
 * Finish checks every step again, then inserts the building first and reuses its id and the
 * entrance and unit ids it gets back for the dependent rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using Microsoft.Data.Sqlite;
using System.Windows.Forms;
using eZajednica.Data;
using eZajednica.Finance;

namespace eZajednica.Forms;

public sealed class NewBuildingWizardForm : Form
{
    /// <summary>
    /// Which buttons are enabled or visible is set only by UpdateButtons, which runs on every tab
    /// change.
    /// </summary>
    private readonly Button back, next, finish;
    /// <summary>
    /// Tabs are selected in order 0 to 5; ValidateStep, the tab-change handler and Finish all rely
    /// on these fixed positions, with 5 being the review tab.
    /// </summary>
    private readonly TabControl steps = new() { Dock = DockStyle.Fill, Appearance = TabAppearance.FlatButtons, ItemSize = new(135, 32), SizeMode = TabSizeMode.Fixed };
    private readonly TextBox name = Ui.TextBox(width: 260), address = Ui.TextBox(width: 260), city = Ui.TextBox(width: 260), manager = Ui.TextBox(width: 260), account = Ui.TextBox(width: 260);
    private readonly DateTimePicker contractTo = Ui.Date(true);
    /// <summary>
    /// The first three grids are bound to DataTables built in CreateSteps; the wizard reads its
    /// data from those tables, not from the grid cells.
    /// </summary>
    private readonly DataGridView entrances = Ui.Grid(), units = Ui.Grid(), suppliers = Ui.Grid(), preview = Ui.Grid();
    private readonly ComboBox firstCategory = Ui.Combo();
    /// <summary>
    /// The amount is a flat amount per unit, or a price per square metre when the category's method
    /// is area-based (see Finish).
    /// </summary>
    private readonly NumericUpDown firstAmount = Ui.Number(100000000, 2);
    private readonly DateTimePicker firstPeriod = Ui.Date();
    /// <summary>
    /// Mirrors steps.SelectedIndex and is updated only in the SelectedIndexChanged handler, so
    /// UpdateButtons reads the tab shown after the last change.
    /// </summary>
    private int index;

    public NewBuildingWizardForm()
    {
        Text = "Čarobnjak za novu stambenu zajednicu";
        Size = new(1080, 790);
        Ui.ApplyForm(this);
        CreateSteps();
        back = Ui.Button("← Nazad", (_, _) => NavigateStep(-1));
        next = Ui.Button("Dalje →", (_, _) => NavigateStep(1), primary: true);
        finish = Ui.Button("Završi", (_, _) => Finish(), width: 120, primary: true);
        var toolbar = Ui.Toolbar(back, next, finish, Ui.Button("Odustani", (_, _) => Close()));
        Controls.Add(steps); Controls.Add(toolbar);
        // Rebuilding the preview each time tab 5 is shown means it reflects edits made on earlier
        // tabs since the last visit.
        steps.SelectedIndexChanged += (_, _) => { index = steps.SelectedIndex; if (index == 5) BuildPreview(); UpdateButtons(); };
        // Called once here because SelectedIndexChanged does not fire for the first tab, so Back
        // would otherwise be enabled on step 1.
        UpdateButtons();
    }

    /// <summary>
    /// Builds the six tab pages in order; the order must match the index checks in ValidateStep,
    /// the handler above and Finish.
    /// </summary>
    private void CreateSteps()
    {
        var building = new TabPage("1. Zgrada");
        var form = Ui.FormTable();
        Ui.Row(form, "Naziv *", name); Ui.Row(form, "Adresa *", address); Ui.Row(form, "Grad *", city); Ui.Row(form, "Profesionalni upravnik", manager); Ui.Row(form, "Tekući račun", account); Ui.Row(form, "Ugovor važi do", contractTo);
        building.Controls.Add(form); steps.TabPages.Add(building);

        // Column order matters: EditEntrance and Finish read these columns by position (0 = label,
        // 1 = note).
        entrances.DataSource = CreateTable(("Oznaka ulaza", typeof(string)), ("Napomena", typeof(string)));
        PrepareWizardGrid(entrances);
        var entrancePage = new TabPage("2. Ulazi");
        BuildEditableStep(entrancePage, entrances, "Unesite najmanje jedan ulaz. Oznake ulaza moraju biti jedinstvene.", () => EditEntrance(null), () => EditEntrance(CurrentRow(entrances)), () => DeleteCurrent(entrances, "ulaz"));
        steps.TabPages.Add(entrancePage);

        // Unit columns are read by name in EditUnit, ValidateStep, BuildPreview and Finish, so
        // renaming a column here means changing those strings too.
        units.DataSource = CreateTable(("Broj", typeof(string)), ("Tip", typeof(string)), ("Ulaz", typeof(string)), ("Sprat", typeof(string)), ("Površina", typeof(decimal)), ("Vlasnik", typeof(string)), ("Telefon", typeof(string)), ("Email", typeof(string)));
        PrepareWizardGrid(units);
        var pageUnits = new TabPage("3. Delovi i vlasnici");
        BuildEditableStep(pageUnits, units, "Broj posebnog dela je obavezan. Postojeća osoba sa istim emailom/telefonom biće ponovo korišćena.", () => EditUnit(null), () => EditUnit(CurrentRow(units)), () => DeleteCurrent(units, "poseban deo"));
        steps.TabPages.Add(pageUnits);

        // Supplier columns are read by position: 0 name, 1 category, 2 phone, 3 email.
        suppliers.DataSource = CreateTable(("Naziv dobavljača", typeof(string)), ("Kategorija", typeof(string)), ("Telefon", typeof(string)), ("Email", typeof(string)));
        PrepareWizardGrid(suppliers);
        var pageSuppliers = new TabPage("4. Dobavljači");
        BuildEditableStep(pageSuppliers, suppliers, "Dobavljači će biti povezani sa novom zgradom. Ovaj korak nije obavezan.", () => EditSupplier(null), () => EditSupplier(CurrentRow(suppliers)), () => DeleteCurrent(suppliers, "dobavljača"));
        steps.TabPages.Add(pageSuppliers);
        var charge = new TabPage("5. Prvo zaduženje");
        firstPeriod.Format = DateTimePickerFormat.Custom; firstPeriod.CustomFormat = "MM/yyyy"; firstPeriod.ShowUpDown = true;
        var chargeForm = Ui.FormTable();
        // Only active categories are listed; the extra columns are read in Finish from the
        // selected DataRowView to compute due date, title and method.
        var categories = Database.Query("SELECT id,name,description,calculation_method,default_amount,due_day FROM charge_categories WHERE is_active=1 ORDER BY sort_order");
        firstCategory.DisplayMember = "name"; firstCategory.ValueMember = "id"; firstCategory.DataSource = categories;
        // Selecting a category preloads its default amount, capped at the control's Maximum so a
        // large default cannot make setting Value throw.
        firstCategory.SelectedIndexChanged += (_, _) => { if (firstCategory.SelectedItem is DataRowView row) firstAmount.Value = Math.Min(firstAmount.Maximum, Convert.ToDecimal(row["default_amount"])); };
        Ui.Row(chargeForm, "Kategorija", firstCategory); Ui.Row(chargeForm, "Period", firstPeriod); Ui.Row(chargeForm, "Iznos / stopa", firstAmount);
        // The postfix RowCount++ puts the note in column 1 of a new row at the current count and
        // then grows the table by one row.
        chargeForm.Controls.Add(new Label { Text = "Iznos 0 preskače prvo zaduženje. Obračun po površini koristi iznos kao cenu po m².", AutoSize = true, ForeColor = System.Drawing.Color.DimGray }, 1, chargeForm.RowCount++);
        charge.Controls.Add(chargeForm); steps.TabPages.Add(charge);

        var review = new TabPage("6. Pregled");
        review.Controls.Add(preview); review.Controls.Add(Info("Proverite podatke. Klikom na Završi sve se upisuje u jednoj transakciji; u slučaju greške ništa neće ostati delimično sačuvano."));
        steps.TabPages.Add(review);
    }

    /// <summary>
    /// Makes the grids display-only: every add, edit and delete goes through the dialogs, which
    /// keep labels, numbers and names unique.
    /// </summary>
    private static void PrepareWizardGrid(DataGridView grid)
    {
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.ReadOnly = true;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
    }

    /// <summary>
    /// Wires a page's toolbar buttons, double-click and the Insert, Enter and Delete keys to the
    /// same three actions, so each path runs the same validation.
    /// </summary>
    private void BuildEditableStep(TabPage page, DataGridView grid, string info, Action add, Action edit, Action delete)
    {
        var actions = Ui.Toolbar(Ui.Button("+ Dodaj", (_, _) => add(), width: 100, primary: true), Ui.Button("Izmeni", (_, _) => edit(), width: 100), Ui.Button("Obriši", (_, _) => delete(), width: 100));
        actions.Dock = DockStyle.Top; actions.Height = 54;
        var label = Info(info);
        grid.Dock = DockStyle.Fill;
        // Docked controls are laid out in reverse order of adding, so the label ends up at the
        // top, the toolbar below it, and the grid fills the rest.
        page.Controls.Add(grid); page.Controls.Add(actions); page.Controls.Add(label);
        // A RowIndex of -1 is the column header, so double-clicking a header does not open the
        // edit dialog.
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) edit(); };
        grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Insert) { add(); e.Handled = true; } else if (e.KeyCode == Keys.Enter && grid.CurrentRow != null) { edit(); e.Handled = true; } else if (e.KeyCode == Keys.Delete && grid.CurrentRow != null) { delete(); e.Handled = true; } };
    }

    /// <summary>
    /// Returns null when no row is current or the bound item is not a DataRowView; callers treat
    /// null as "create new".
    /// </summary>
    private static DataRow? CurrentRow(DataGridView grid) => (grid.CurrentRow?.DataBoundItem as DataRowView)?.Row;
    /// <summary>
    /// Removes the selected row from the bound DataTable after a Yes confirmation; nothing happens
    /// when there is no selection or the answer is not Yes.
    /// </summary>
    private static void DeleteCurrent(DataGridView grid, string item)
    {
        var row = CurrentRow(grid);
        if (row == null) { MessageBox.Show("Izaberite stavku."); return; }
        if (MessageBox.Show($"Da li želite da obrišete izabrani {item}?", "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        ((DataTable)grid.DataSource).Rows.Remove(row);
    }

    /// <summary>
    /// Edits the passed row in place, or creates a new one when row is null; the table changes only
    /// when Save passes validation.
    /// </summary>
    private void EditEntrance(DataRow? row)
    {
        using var form = new Form { Text = row == null ? "Novi ulaz" : "Izmena ulaza", Size = new(520, 260), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        Ui.ApplyForm(form); var label = Ui.TextBox(); var note = Ui.TextBox(width: 90, multiline: true);
        if (row != null) { label.Text = Convert.ToString(row[0]); note.Text = Convert.ToString(row[1]); }
        var t = Ui.FormTable(); Ui.Row(t, "Oznaka ulaza *", label); Ui.Row(t, "Napomena", note);
        var save = Ui.Button("Sačuvaj", (_, _) =>
        {
            if (label.Text.Trim().Length == 0) { MessageBox.Show("Oznaka ulaza je obavezna."); return; }
            var table = (DataTable)entrances.DataSource;
            // Excluding r == row lets an entrance keep its own label when edited; for a new entry
            // row is null, so every existing row is compared, ignoring case and surrounding
            // spaces.
            var duplicate = table.Rows.Cast<DataRow>().Any(r => r != row && string.Equals(Convert.ToString(r[0])?.Trim(), label.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (duplicate) { MessageBox.Show("Ulaz sa tom oznakom već postoji."); return; }
            // A new row is filled before it is added, so a half-filled row never shows in the
            // grid.
            var target = row ?? table.NewRow(); target[0] = label.Text.Trim(); target[1] = note.Text.Trim();
            if (row == null) table.Rows.Add(target);
            form.DialogResult = DialogResult.OK; form.Close();
        }, width: 110, primary: true);
        form.Controls.Add(t); form.Controls.Add(Ui.Toolbar(save, Ui.Button("Odustani", (_, _) => form.Close(), width: 100))); form.ShowDialog(this);
    }

    /// <summary>
    /// Same create-or-edit pattern as EditEntrance; the entrance list is taken from the entrance
    /// table when the dialog opens.
    /// </summary>
    private void EditUnit(DataRow? row)
    {
        using var form = new Form { Text = row == null ? "Novi poseban deo" : "Izmena posebnog dela", Size = new(650, 590), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        Ui.ApplyForm(form);
        var no = Ui.TextBox(); var type = Ui.Combo("Stan", "Lokal", "Garaža", "Ostava", "Drugo"); var entrance = Ui.Combo(); var floor = Ui.TextBox();
        // The area limit set here overrides the limit passed to Ui.Number for this dialog.
        var area = Ui.Number(100000000, 2); area.Maximum = 100000; var owner = Ui.TextBox(); var phone = Ui.TextBox(); var email = Ui.TextBox();
        var labels = ((DataTable)entrances.DataSource).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])?.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Cast<object>().ToArray();
        // The empty first item lets a unit have no entrance, and Finish then stores NULL for it.
        entrance.Items.Add(""); entrance.Items.AddRange(labels);
        // A DBNull area is shown as 0 rather than passed to Convert.ToDecimal.
        if (row != null) { no.Text = Convert.ToString(row["Broj"]); type.Text = Convert.ToString(row["Tip"]); entrance.Text = Convert.ToString(row["Ulaz"]); floor.Text = Convert.ToString(row["Sprat"]); area.Value = row["Površina"] == DBNull.Value ? 0 : Convert.ToDecimal(row["Površina"]); owner.Text = Convert.ToString(row["Vlasnik"]); phone.Text = Convert.ToString(row["Telefon"]); email.Text = Convert.ToString(row["Email"]); }
        // A new unit, or one with an empty type, defaults to the first type in the list.
        if (string.IsNullOrWhiteSpace(type.Text)) type.SelectedIndex = 0;
        var t = Ui.FormTable();
        Ui.Row(t, "Broj / oznaka *", no); Ui.Row(t, "Tip", type); Ui.Row(t, "Ulaz", entrance); Ui.Row(t, "Sprat", floor); Ui.Row(t, "Površina m²", area); Ui.Row(t, "Vlasnik", owner); Ui.Row(t, "Telefon", phone); Ui.Row(t, "Email", email);
        var save = Ui.Button("Sačuvaj", (_, _) =>
        {
            if (no.Text.Trim().Length == 0) { MessageBox.Show("Broj posebnog dela je obavezan."); return; }
            var table = (DataTable)units.DataSource;
            // Unit numbers must be unique ignoring case, so "1a" and "1A" count as the same unit.
            if (table.Rows.Cast<DataRow>().Any(r => r != row && string.Equals(Convert.ToString(r["Broj"])?.Trim(), no.Text.Trim(), StringComparison.OrdinalIgnoreCase))) { MessageBox.Show("Poseban deo sa tim brojem već postoji."); return; }
            // Email is optional, but a non-empty value must parse as a MailAddress; phone is
            // stored as typed.
            if (!string.IsNullOrWhiteSpace(email.Text) && !MailAddress.TryCreate(email.Text.Trim(), out _)) { MessageBox.Show("Email adresa nije ispravna."); return; }
            var target = row ?? table.NewRow();
            // An empty type is stored as "Stan", the same fallback Finish uses.
            target["Broj"] = no.Text.Trim(); target["Tip"] = string.IsNullOrWhiteSpace(type.Text) ? "Stan" : type.Text;
            target["Ulaz"] = entrance.Text.Trim(); target["Sprat"] = floor.Text.Trim(); target["Površina"] = area.Value;
            target["Vlasnik"] = owner.Text.Trim(); target["Telefon"] = phone.Text.Trim(); target["Email"] = email.Text.Trim();
            if (row == null) table.Rows.Add(target);
            form.DialogResult = DialogResult.OK; form.Close();
        }, width: 110, primary: true);
        form.Controls.Add(t); form.Controls.Add(Ui.Toolbar(save, Ui.Button("Odustani", (_, _) => form.Close(), width: 100))); form.ShowDialog(this);
    }

    /// <summary>
    /// Same create-or-edit pattern; name is required, email must parse when given, and names must
    /// be unique ignoring case.
    /// </summary>
    private void EditSupplier(DataRow? row)
    {
        using var form = new Form { Text = row == null ? "Novi dobavljač" : "Izmena dobavljača", Size = new(560, 380), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        Ui.ApplyForm(form);
        var nameBox = Ui.TextBox(); var email = Ui.TextBox(); var category = Ui.TextBox(); var phone = Ui.TextBox();
        if (row != null) { nameBox.Text = Convert.ToString(row[0]); category.Text = Convert.ToString(row[1]); phone.Text = Convert.ToString(row[2]); email.Text = Convert.ToString(row[3]); }
        var t = Ui.FormTable(); Ui.Row(t, "Naziv *", nameBox); Ui.Row(t, "Kategorija", category); Ui.Row(t, "Telefon", phone); Ui.Row(t, "Email", email);
        var save = Ui.Button("Sačuvaj", (_, _) => {
            if (nameBox.Text.Trim().Length == 0) { MessageBox.Show("Naziv dobavljača je obavezan."); return; }
            if (!string.IsNullOrWhiteSpace(email.Text) && !MailAddress.TryCreate(email.Text.Trim(), out _)) { MessageBox.Show("Email adresa nije ispravna."); return; }
            var table = (DataTable)suppliers.DataSource;
            if (table.Rows.Cast<DataRow>().Any(r => r != row && string.Equals(Convert.ToString(r[0])?.Trim(), nameBox.Text.Trim(), StringComparison.OrdinalIgnoreCase))) { MessageBox.Show("Dobavljač sa tim nazivom je već dodat."); return; }
            var target = row ?? table.NewRow(); target[0] = nameBox.Text.Trim(); target[1] = category.Text.Trim(); target[2] = phone.Text.Trim(); target[3] = email.Text.Trim();
            if (row == null) table.Rows.Add(target);
            form.DialogResult = DialogResult.OK; form.Close(); }, width: 110, primary: true);
        form.Controls.Add(t); form.Controls.Add(Ui.Toolbar(save, Ui.Button("Odustani", (_, _) => form.Close(), width: 100))); form.ShowDialog(this);
    }

    private static Label Info(string text) => new() { Dock = DockStyle.Top, Height = 52, Text = text, Padding = new(12), BackColor = System.Drawing.Color.White, ForeColor = Ui.Text };
    /// <summary>
    /// Builds a DataTable with the given columns in the given order, which the positional reads
    /// elsewhere depend on.
    /// </summary>
    private static DataTable CreateTable(params (string Name, Type Type)[] cols) { var t = new DataTable(); foreach (var c in cols) t.Columns.Add(c.Name, c.Type); return t; }
    /// <summary>
    /// Validates only when moving forward, so Back always works; the clamp keeps the index within
    /// 0..5 for either direction.
    /// </summary>
    private void NavigateStep(int delta)
    {
        if (delta > 0 && !ValidateStep()) return;
        steps.SelectedIndex = Math.Clamp(steps.SelectedIndex + delta, 0, steps.TabPages.Count - 1);
    }
    /// <summary>
    /// Checks the step currently selected; steps 3 to 5 (suppliers, first charge, review) have no
    /// rules and always pass.
    /// </summary>
    private bool ValidateStep()
    {
        if (steps.SelectedIndex == 0 && (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(address.Text) || string.IsNullOrWhiteSpace(city.Text))) { MessageBox.Show("Naziv, adresa i grad su obavezni."); return false; }
        if (steps.SelectedIndex == 1)
        {
            // Labels are trimmed and blanks are dropped before counting, so one entrance with only
            // spaces as its label still fails the "at least one" rule.
            var labels = ((DataTable)entrances.DataSource).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])?.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (labels.Count == 0) { MessageBox.Show("Unesite najmanje jedan ulaz."); return false; }
            if (labels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != labels.Count) { MessageBox.Show("Oznake ulaza moraju biti jedinstvene."); return false; }
        }
        if (steps.SelectedIndex == 2)
        {
            var existing = ((DataTable)units.DataSource).Rows.Cast<DataRow>().Where(r => !string.IsNullOrWhiteSpace(Convert.ToString(r["Broj"]))).ToList();
            if (existing.Count == 0) { MessageBox.Show("Unesite najmanje jedan poseban deo."); return false; }
            var numbers = existing.Select(r => Convert.ToString(r["Broj"])!.Trim()).ToList();
            // Distinct ignoring case counts fewer items than the list when two numbers differ only
            // in case, and that is reported as a duplicate.
            if (numbers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != numbers.Count) { MessageBox.Show("Brojevi posebnih delova moraju biti jedinstveni."); return false; }
        }
        return true;
    }
    /// <summary>
    /// Builds a summary table of section, field and value; the counts use the same non-blank
    /// filters Finish uses when it decides which rows to insert.
    /// </summary>
    private void BuildPreview()
    {
        var rows = new DataTable(); rows.Columns.Add("Sekcija"); rows.Columns.Add("Podatak"); rows.Columns.Add("Vrednost");
        rows.Rows.Add("Zgrada", "Naziv", name.Text); rows.Rows.Add("Zgrada", "Adresa", address.Text + ", " + city.Text);
        rows.Rows.Add("Ulazi", "Broj", ((DataTable)entrances.DataSource).Rows.Cast<DataRow>().Count(r => !string.IsNullOrWhiteSpace(Convert.ToString(r[0]))));
        rows.Rows.Add("Posebni delovi", "Broj", ((DataTable)units.DataSource).Rows.Cast<DataRow>().Count(r => !string.IsNullOrWhiteSpace(Convert.ToString(r["Broj"]))));
        rows.Rows.Add("Dobavljači", "Broj", ((DataTable)suppliers.DataSource).Rows.Cast<DataRow>().Count(r => !string.IsNullOrWhiteSpace(Convert.ToString(r[0]))));
        rows.Rows.Add("Prvo zaduženje", "Kategorija", firstCategory.Text); rows.Rows.Add("Prvo zaduženje", "Iznos/stopa", firstAmount.Value);
        preview.DataSource = rows;
    }
    /// <summary>
    /// Next shows on every tab but the last and Finish only on the last; Back is disabled only on
    /// the first tab.
    /// </summary>
    private void UpdateButtons() { back.Enabled = index > 0; next.Visible = index < steps.TabPages.Count - 1; finish.Visible = index == steps.TabPages.Count - 1; }
    private void Finish()
    {
        // Selects each of tabs 0 to 4 in turn and validates it, leaving the user on the first
        // failing tab; each selection also fires the tab-change handler.
        for (var i = 0; i < 5; i++) { steps.SelectedIndex = i; if (!ValidateStep()) return; }
        // Selecting tab 5 also rebuilds the preview through the tab-change handler.
        steps.SelectedIndex = 5;
        // When this returns false nothing has been written yet, so the wizard just stays open.
        if (!Licensing.LicensePolicy.CanAddBuilding(this, true)) return;

        try
        {
            // Every insert below goes through tx, and Commit is called only at the end; any return
            // or exception before that leaves Commit uncalled.
            using var tx = new DatabaseTransaction();
            // The value returned by Execute is used as the new building's id for all later rows;
            // an unchecked contract date is stored as NULL, otherwise as yyyy-MM-dd text.
            var buildingId = tx.Execute("INSERT INTO buildings(name,address,city,manager_name,bank_account,contract_to) VALUES($n,$a,$c,$m,$r,$t)",
                new("$n", name.Text.Trim()), new("$a", address.Text.Trim()), new("$c", city.Text.Trim()), new("$m", manager.Text.Trim()), new("$r", account.Text.Trim()), new("$t", contractTo.Checked ? contractTo.Value.ToString("yyyy-MM-dd") : DBNull.Value));

            // Maps each entrance label to its new id, ignoring case, so a unit with entrance "a"
            // links to entrance "A".
            var entranceIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in ((DataTable)entrances.DataSource).Rows)
            {
                var label = Convert.ToString(row[0])?.Trim();
                if (string.IsNullOrWhiteSpace(label)) continue;
                var id = tx.Execute("INSERT INTO entrances(building_id,label,address_note) VALUES($b,$l,$n)", new("$b", buildingId), new("$l", label), new("$n", Convert.ToString(row[1]) ?? ""));
                entranceIds[label] = id;
            }

            // Keeps the id, number and area of each inserted unit for the first-charge loop below.
            var createdUnits = new List<(long Id, string Number, decimal Area)>();
            foreach (DataRow row in ((DataTable)units.DataSource).Rows)
            {
                var number = Convert.ToString(row["Broj"])?.Trim();
                if (string.IsNullOrWhiteSpace(number)) continue;
                var entranceLabel = Convert.ToString(row["Ulaz"])?.Trim();
                // Catches a unit whose entrance was deleted or renamed after the unit was saved;
                // the method returns before Commit.
                if (!string.IsNullOrWhiteSpace(entranceLabel) && !entranceIds.ContainsKey(entranceLabel))
                {
                    MessageBox.Show($"Ulaz '{entranceLabel}' za poseban deo {number} nije definisan.");
                    return;
                }
                object? entranceId = !string.IsNullOrWhiteSpace(entranceLabel) ? entranceIds[entranceLabel] : DBNull.Value;
                var type = string.IsNullOrWhiteSpace(Convert.ToString(row["Tip"])) ? "Stan" : Convert.ToString(row["Tip"]);
                var area = row["Površina"] == DBNull.Value ? 0 : Convert.ToDecimal(row["Površina"]);
                // The unit number is used as both number and payment_reference_code, and every
                // unit starts with status 'Aktivan'.
                var unitId = tx.Execute("INSERT INTO units(building_id,entrance_id,number,payment_reference_code,floor,type,area,status) VALUES($b,$e,$n,$p,$f,$t,$a,'Aktivan')",
                    new("$b", buildingId), new("$e", entranceId ?? DBNull.Value), new("$n", number), new("$p", number), new("$f", Convert.ToString(row["Sprat"]) ?? ""), new("$t", type), new("$a", area));
                createdUnits.Add((unitId, number, area));

                var ownerName = Convert.ToString(row["Vlasnik"])?.Trim();
                // A unit without an owner name gets no person or ownership row; the phone and
                // email on that row are ignored.
                if (string.IsNullOrWhiteSpace(ownerName)) continue;
                var phone = Convert.ToString(row["Telefon"])?.Trim() ?? "";
                var email = Convert.ToString(row["Email"])?.Trim() ?? "";
                // Matches an existing person by email ignoring case or by exact phone; the <>''
                // guards stop two blank values from matching, and ORDER BY id picks the oldest
                // match.
                var existing = tx.Scalar("SELECT id FROM persons WHERE ($e<>'' AND lower(email)=lower($e)) OR ($p<>'' AND phone=$p) ORDER BY id LIMIT 1", new("$e", email), new("$p", phone));
                // A matched person keeps their stored name, so a different owner name typed here
                // is not saved for them.
                var personId = existing != null && existing != DBNull.Value ? Convert.ToInt64(existing) : tx.Execute("INSERT INTO persons(full_name,phone,email) VALUES($n,$p,$e)", new("$n", ownerName), new("$p", phone), new("$e", email));
                // Each owned unit gets one primary ownership with share 100, valid from today's
                // date as SQLite gives it.
                tx.Execute("INSERT INTO ownerships(unit_id,person_id,share,valid_from,is_primary) VALUES($u,$p,100,date('now'),1)", new("$u", unitId), new("$p", personId));
            }

            foreach (DataRow row in ((DataTable)suppliers.DataSource).Rows)
            {
                var sName = Convert.ToString(row[0])?.Trim(); if (string.IsNullOrWhiteSpace(sName)) continue;
                var sEmail = Convert.ToString(row[3])?.Trim() ?? "";
                // Reuses a supplier already in the database with the same name ignoring case, or
                // with the same non-empty email, instead of inserting a copy.
                var existing = tx.Scalar("SELECT id FROM suppliers WHERE lower(name)=lower($n) OR ($e<>'' AND lower(email)=lower($e)) LIMIT 1", new("$n", sName), new("$e", sEmail));
                var supplierId = existing != null && existing != DBNull.Value ? Convert.ToInt64(existing) : tx.Execute("INSERT INTO suppliers(name,category,phone,email) VALUES($n,$c,$p,$e)", new("$n", sName), new("$c", Convert.ToString(row[1]) ?? ""), new("$p", Convert.ToString(row[2]) ?? ""), new("$e", sEmail));
                // INSERT OR IGNORE lets a link that already exists be skipped without an error.
                tx.Execute("INSERT OR IGNORE INTO supplier_buildings(supplier_id,building_id,service_category) VALUES($s,$b,$c)", new("$s", supplierId), new("$b", buildingId), new("$c", Convert.ToString(row[1]) ?? ""));
            }

            // An amount of 0, no units, or no selected category skips the first charge entirely,
            // as the hint on step 5 says.
            if (firstAmount.Value > 0 && createdUnits.Count > 0 && firstCategory.SelectedItem is DataRowView category)
            {
                // Only the year and month of the picker are used; the charge date is always the
                // 1st of that month.
                var month = new DateTime(firstPeriod.Value.Year, firstPeriod.Value.Month, 1);
                var categoryName = Convert.ToString(category["name"]) ?? "Mesečno zaduženje";
                var titleBase = Convert.ToString(category["description"]);
                var method = Convert.ToString(category["calculation_method"]) ?? "Fiksno po delu";
                // Clamping the due day to 1..28 keeps it valid in every month, e.g. a stored
                // due_day of 31 becomes the 28th, and 0 becomes the 1st.
                var day = Math.Clamp(Convert.ToInt32(category["due_day"]), 1, 28);
                var dueDate = new DateTime(month.Year, month.Month, day);
                foreach (var unit in createdUnits)
                {
                    // For an area-based method the amount is a price per m²: 54.5 m² × 120.00 =
                    // 6540.00, rounded to 2 decimals; any other method charges firstAmount to each
                    // unit.
                    var amount = method.Contains("površ", StringComparison.OrdinalIgnoreCase) ? Math.Round(unit.Area * firstAmount.Value, 2) : firstAmount.Value;
                    var reference = PaymentReferenceService.Create(buildingId, unit.Number, unit.Id, month);
                    // The description is the category's description, or its name when the
                    // description is blank, followed by the month as MM/yyyy; every charge starts
                    // as 'Otvoreno'.
                    tx.Execute("INSERT INTO charges(building_id,unit_id,charge_date,due_date,category,description,amount,status,reference_no) VALUES($b,$u,$d,$du,$c,$o,$a,'Otvoreno',$r)",
                        new("$b", buildingId), new("$u", unit.Id), new("$d", month.ToString("yyyy-MM-dd")), new("$du", dueDate.ToString("yyyy-MM-dd")), new("$c", categoryName), new("$o", string.IsNullOrWhiteSpace(titleBase) ? $"{categoryName} {month:MM/yyyy}" : $"{titleBase} {month:MM/yyyy}"), new("$a", amount), new("$r", reference));
                }
            }

            tx.Commit();
            // The audit entry is written after Commit, outside the transaction, so it is recorded
            // only once the data is saved.
            Database.Audit("WIZARD_CREATE", "Building", buildingId, $"Kreirana zgrada {name.Text}; {createdUnits.Count} posebnih delova");
            MessageBox.Show("Stambena zajednica je uspešno kreirana. Svi podaci su upisani u jednoj transakciji."); DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex) { Ui.Error(ex); }
    }
}
