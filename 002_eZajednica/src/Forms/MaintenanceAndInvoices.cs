/*
 * Manages building maintenance plans and supplier invoices through WinForms screens backed by
 * SQLite queries. MaintenanceForm inserts or updates one maintenance_plans row.
 * MaintenanceExecutionForm appends a maintenance_history row and then moves the plan's last and
 * next dates forward. InvoicesView lists invoices and drives editing, payment, expense posting and
 * deletion on the selected row. Both forms set DialogResult.OK only after a successful save, and
 * callers reload their data on that result. Dates are stored as yyyy-MM-dd text, and a combo value
 * of 0 means "none" and is written as NULL.
 */
using eZajednica.Data;
using eZajednica.Services;
using Microsoft.Data.Sqlite;

namespace eZajednica.Forms;

public class MaintenanceForm : Form
{
    /// <summary>
    /// Zero means a new plan is being created; any other value is the key of the row that is loaded
    /// and later updated.
    /// </summary>
    private readonly long id;
    private readonly ComboBox building = Ui.Combo(), supplier = Ui.Combo(), contract = Ui.Combo();
    private readonly TextBox title = Ui.TextBox(), notes = Ui.TextBox(180, multiline: true);
    private readonly ComboBox category = Ui.Combo("Lift", "Protivpožarna zaštita", "Električne instalacije", "Vodovod", "Krov i fasada", "Higijena", "Ostalo"),
        frequency = Ui.Combo("Mesečno", "Kvartalno", "Polugodišnje", "Godišnje", "Jednokratno"),
        status = Ui.Combo("Planirano", "U toku", "Izvršeno", "Odloženo");
    private readonly DateTimePicker last = Ui.Date(true), next = Ui.Date(true);
    private readonly NumericUpDown cost = Ui.Number();
    private readonly CheckBox auto = new() { Text = "Automatski kreiraj radni nalog kada rok dospe", AutoSize = true };

    public MaintenanceForm(long id)
    {
        this.id = id;
        Text = id == 0 ? "Novi plan održavanja" : "Izmena plana održavanja";
        Size = new(720, 700); Ui.ApplyForm(this);
        var t = Ui.FormTable(); Ui.Row(t, "Zgrada *", building); Ui.Row(t, "Naziv aktivnosti *", title); Ui.Row(t, "Kategorija", category);
        Ui.Row(t, "Učestalost", frequency); Ui.Row(t, "Poslednje izvršenje", last); Ui.Row(t, "Naredni rok", next); Ui.Row(t, "Dobavljač", supplier);
        Ui.Row(t, "Povezani ugovor", contract); Ui.Row(t, "Procena troška", cost); Ui.Row(t, "Status", status); Ui.Row(t, "Automatizacija", auto); Ui.Row(t, "Napomena", notes);
        Controls.Add(t);
        Controls.Add(Ui.Toolbar(Ui.Button("Sačuvaj", (_, _) => Save(), 120, true), Ui.Button("Odustani", (_, _) => Close(), 110)));
        // The building handler is attached after LoadLists, so the first binding does not fire it;
        // LoadLists fills contracts itself.
        LoadLists(); building.SelectedIndexChanged += (_, _) => LoadContracts(); if (id > 0) LoadRecord();
    }
    private void LoadLists()
    {
        building.DataSource = Database.Query("SELECT id,name FROM buildings WHERE is_active=1 ORDER BY name"); building.DisplayMember = "name"; building.ValueMember = "id";
        // The placeholder row with id 0 is the "no supplier" choice. ORDER BY sorts the whole
        // union, so it lands ahead of positive ids.
        var sup = Database.Query("SELECT 0 id,'(bez dobavljača)' name UNION ALL SELECT id,name FROM suppliers WHERE is_active=1 ORDER BY id");
        supplier.DisplayMember = "name"; supplier.ValueMember = "id"; supplier.DataSource = sup; LoadContracts();
    }
    private void LoadContracts()
    {
        // With no building selected the filter uses 0, so the list is reduced to the placeholder
        // plus any contracts whose building_id is 0.
        var b = Convert.ToInt64(building.SelectedValue ?? 0);
        var dt = Database.Query("SELECT 0 id,'(bez ugovora)' title UNION ALL SELECT id,title FROM contracts WHERE building_id=$b ORDER BY id", new SqliteParameter("$b", b));
        contract.DisplayMember = "title"; contract.ValueMember = "id"; contract.DataSource = dt;
    }
    private void LoadRecord()
    {
        // If no row matches, the form keeps its blank defaults.
        var dt = Database.Query("SELECT * FROM maintenance_plans WHERE id=$id", new SqliteParameter("$id", id)); if (dt.Rows.Count == 0) return;
        var r = dt.Rows[0];
        building.SelectedValue = r["building_id"]; title.Text = Convert.ToString(r["title"])!; category.Text = Convert.ToString(r["category"])!;
        // A picker is checked only when the stored text parses; NULL converts to an empty string,
        // fails to parse and leaves the picker unchecked.
        frequency.Text = Convert.ToString(r["frequency"])!; if (DateTime.TryParse(Convert.ToString(r["last_done_date"]), out var d1)) { last.Checked = true; last.Value = d1; }
        if (DateTime.TryParse(Convert.ToString(r["next_due_date"]), out var d2)) { next.Checked = true; next.Value = d2; }
        // Contracts are reloaded after the stored building is selected, so the stored contract id
        // can be found in the list. NULL foreign keys map to the 0 placeholder.
        supplier.SelectedValue = r["supplier_id"] == DBNull.Value ? 0 : r["supplier_id"]; LoadContracts(); contract.SelectedValue = r["contract_id"] == DBNull.Value ? 0 : r["contract_id"];
        cost.Value = Convert.ToDecimal(r["estimated_cost"] == DBNull.Value ? 0 : r["estimated_cost"]); status.Text = Convert.ToString(r["status"])!; notes.Text = Convert.ToString(r["notes"])!;
        auto.Checked = Convert.ToInt32(r["auto_create_work_order"] == DBNull.Value ? 0 : r["auto_create_work_order"]) == 1;
    }
    /// <summary>
    /// Unlisted frequencies such as "Jednokratno" give null. AddMonths clamps to month end, so
    /// monthly from 31 January gives the last day of February.
    /// </summary>
    private DateTime? CalculateNext(DateTime from) => frequency.Text switch { "Mesečno" => from.AddMonths(1), "Kvartalno" => from.AddMonths(3), "Polugodišnje" => from.AddMonths(6), "Godišnje" => from.AddYears(1), _ => null };
    private void Save()
    {
        // Building and activity name are the only required fields.
        if (building.SelectedValue is null || string.IsNullOrWhiteSpace(title.Text)) { MessageBox.Show("Zgrada i naziv aktivnosti su obavezni."); return; }
        // When only the last execution date is set, the next due date is derived from it. One-time
        // or unknown frequencies leave it unset.
        if (last.Checked && !next.Checked) { if (CalculateNext(last.Value) is { } x) { next.Checked = true; next.Value = x; } }
        // Unchecked dates and the 0 supplier or contract placeholders are stored as NULL.
        var p = new[] { new SqliteParameter("$b", building.SelectedValue), new SqliteParameter("$t", title.Text.Trim()), new("$c", category.Text), new("$f", frequency.Text),
            new("$l", last.Checked ? last.Value.ToString("yyyy-MM-dd") : DBNull.Value), new("$n", next.Checked ? next.Value.ToString("yyyy-MM-dd") : DBNull.Value),
            new("$s", Convert.ToInt64(supplier.SelectedValue ?? 0) == 0 ? DBNull.Value : supplier.SelectedValue), new("$ct", Convert.ToInt64(contract.SelectedValue ?? 0) == 0 ? DBNull.Value : contract.SelectedValue),
            new("$a", cost.Value), new("$st", status.Text), new("$o", notes.Text.Trim()), new("$auto", auto.Checked ? 1 : 0) };
        if (id == 0) Database.Execute("""
INSERT INTO maintenance_plans(building_id,title,category,frequency,last_done_date,next_due_date,supplier_id,contract_id,estimated_cost,status,notes,auto_create_work_order)
VALUES($b,$t,$c,$f,$l,$n,$s,$ct,$a,$st,$o,$auto)
""", p);
        else { var all = p.ToList(); all.Add(new("$id", id)); Database.Execute("""
UPDATE maintenance_plans SET building_id=$b,title=$t,category=$c,frequency=$f,last_done_date=$l,next_due_date=$n,supplier_id=$s,contract_id=$ct,estimated_cost=$a,status=$st,notes=$o,auto_create_work_order=$auto WHERE id=$id
""", all.ToArray()); }
        DialogResult = DialogResult.OK; Close();
    }
}

/// <summary>
/// Records one execution of the plan given by planId. The plan itself is changed only through Save.
/// </summary>
public sealed class MaintenanceExecutionForm : Form
{
    private readonly long planId;
    private readonly DateTimePicker date = Ui.Date();
    private readonly ComboBox status = Ui.Combo("Izvršeno", "Delimično izvršeno", "Odloženo"), supplier = Ui.Combo();
    private readonly TextBox description = Ui.TextBox(150, multiline: true), document = Ui.TextBox();
    private readonly NumericUpDown cost = Ui.Number();
    public MaintenanceExecutionForm(long planId)
    {
        this.planId = planId; Text = "Evidentiranje izvršenja"; Size = new(680, 520); Ui.ApplyForm(this);
        var t = Ui.FormTable(); Ui.Row(t, "Datum", date); Ui.Row(t, "Status", status); Ui.Row(t, "Dobavljač", supplier); Ui.Row(t, "Trošak", cost); Ui.Row(t, "Opis", description);
        var doc = new FlowLayoutPanel { AutoSize = true }; doc.Controls.Add(document); doc.Controls.Add(Ui.Button("Izaberi...", (_, _) => Choose(), 90)); Ui.Row(t, "Dokument", doc);
        Controls.Add(t); Controls.Add(Ui.Toolbar(Ui.Button("Sačuvaj", (_, _) => Save(), 120, true), Ui.Button("Odustani", (_, _) => Close(), 110)));
        var sup = Database.Query("SELECT 0 id,'(bez dobavljača)' name UNION ALL SELECT id,name FROM suppliers WHERE is_active=1 ORDER BY id"); supplier.DisplayMember = "name"; supplier.ValueMember = "id"; supplier.DataSource = sup;
    }
    private void Choose() { using var d = new OpenFileDialog { Filter = "Dokumenti|*.pdf;*.jpg;*.png;*.docx|Svi fajlovi|*.*" }; if (d.ShowDialog() == DialogResult.OK) document.Text = d.FileName; }
    private void Save()
    {
        // The chosen file is copied into storage under the "Maintenance" area keyed by the plan.
        // The returned value is what is saved as document_path.
        var saved = FileStorageService.CopyIntoStorage(document.Text, "Maintenance", planId);
        var sup = Convert.ToInt64(supplier.SelectedValue ?? 0) == 0 ? DBNull.Value : supplier.SelectedValue;
        Database.Execute("""
INSERT INTO maintenance_history(maintenance_plan_id,performed_date,status,description,cost,supplier_id,document_path,user_name)
VALUES($m,$d,$s,$o,$c,$sp,$p,$u)
""", new("$m", planId), new("$d", date.Value.ToString("yyyy-MM-dd")), new("$s", status.Text), new("$o", description.Text.Trim()), new("$c", cost.Value), new("$sp", sup), new("$p", saved), new("$u", Session.UserName));
        // Frequency is read from the stored plan rather than from any form, so the new due date
        // follows the plan's saved schedule.
        var frequency = Convert.ToString(Database.Scalar("SELECT frequency FROM maintenance_plans WHERE id=$id", new SqliteParameter("$id", planId)));
        // Mirrors MaintenanceForm.CalculateNext but starts from the execution date. For example,
        // "Kvartalno" done on the 10th gives a due date three months later on the 10th; other
        // frequencies leave next_due_date NULL.
        DateTime? nextDate = frequency switch { "Mesečno" => date.Value.AddMonths(1), "Kvartalno" => date.Value.AddMonths(3), "Polugodišnje" => date.Value.AddMonths(6), "Godišnje" => date.Value.AddYears(1), _ => null };
        // "Izvršeno" resets the plan to "Planirano" for its next cycle; any other chosen status is
        // copied to the plan as is. This update runs as a separate statement after the history
        // insert.
        Database.Execute("UPDATE maintenance_plans SET last_done_date=$d,next_due_date=$n,status=$s WHERE id=$id", new("$d", date.Value.ToString("yyyy-MM-dd")),
            new("$n", nextDate is { } n ? n.ToString("yyyy-MM-dd") : DBNull.Value), new("$s", status.Text == "Izvršeno" ? "Planirano" : status.Text), new("$id", planId));
        DialogResult = DialogResult.OK; Close();
    }
}

/// <summary>
/// Lists invoices with building, supplier and category names. Its actions operate on the grid's
/// selected invoice id.
/// </summary>
public class InvoicesView : UserControl
{
    private readonly DataGridView grid = Ui.Grid();
    public InvoicesView()
    {
        Controls.Add(grid);
        // Each action except "Novi račun" and "Osveži" reads the selected id; Edit(0) opens an
        // empty form for a new invoice.
        Controls.Add(Ui.Toolbar(Ui.Button("Novi račun", (_, _) => Edit(0), 120, true), Ui.Button("Izmeni", (_, _) => Edit(Ui.SelectedId(grid)), 110),
            Ui.Button("Otvori dokument", (_, _) => OpenDoc(), 135), Ui.Button("Knjiži rashod", (_, _) => PostExpense(), 125), Ui.Button("Označi plaćeno", (_, _) => Paid(), 140),
            Ui.Button("Obriši", (_, _) => Delete(), 110), Ui.Button("Osveži", (_, _) => RefreshData(), 110)));
        Controls.Add(Ui.Title("Ulazni računi i obaveze prema dobavljačima"));
        grid.DoubleClick += (_, _) => Edit(Ui.SelectedId(grid)); RefreshData();
    }
    private void RefreshData()
    {
        // Supplier and category use left joins, so invoices without them still appear. The
        // category shows the expense_categories name when linked and falls back to the invoice's
        // own text otherwise. "Knjižen rashod" shows Da/Ne from whether posted_charge_id is set.
        grid.DataSource = Database.Query("""
SELECT i.id,b.name Zgrada,s.name Dobavljač,i.invoice_no 'Broj računa',i.invoice_date Datum,i.due_date 'Rok plaćanja',COALESCE(ec.name,i.category) Kategorija,i.description Opis,i.amount Iznos,i.status Status,
CASE WHEN i.posted_charge_id IS NULL THEN 'Ne' ELSE 'Da' END 'Knjižen rashod',i.file_path Dokument
FROM invoices i JOIN buildings b ON b.id=i.building_id LEFT JOIN suppliers s ON s.id=i.supplier_id LEFT JOIN expense_categories ec ON ec.id=i.expense_category_id ORDER BY i.due_date DESC
"""); Ui.HideId(grid);
    }
    /// <summary>
    /// The grid is reloaded only when the dialog reports OK.
    /// </summary>
    private void Edit(long id) { using var f = new InvoiceForm(id); if (Ui.ShowDialogCentered(f, FindForm()) == DialogResult.OK) RefreshData(); }
    private void OpenDoc() { FileStorageService.OpenFile(Convert.ToString(Database.Scalar("SELECT file_path FROM invoices WHERE id=$id", new SqliteParameter("$id", Ui.SelectedId(grid))))); }

    private void PostExpense()
    {
        // An id of 0 means nothing is selected.
        var id = Ui.SelectedId(grid); if (id == 0) return;
        var rows = Database.Query("SELECT * FROM invoices WHERE id=$id", new SqliteParameter("$id", id)); if (rows.Rows.Count == 0) return;
        var invoice = rows.Rows[0];
        // A non-null posted_charge_id marks the invoice as already posted, which blocks a second
        // expense for the same invoice.
        if (invoice["posted_charge_id"] != DBNull.Value) { MessageBox.Show("Račun je već knjižen u rashode."); return; }
        // The expense insert and the invoice link run in one transaction and are committed only
        // after both statements succeed. The value returned by the insert is used as the new
        // expense id.
        using var tx = new DatabaseTransaction();
        var expenseId = tx.Execute("INSERT INTO expenses(building_id,invoice_id,expense_date,category,description,amount,created_by) VALUES($b,$i,$d,$c,$o,$a,$u)",
            new("$b", invoice["building_id"]), new("$i", id), new("$d", invoice["invoice_date"]), new("$c", invoice["category"]), new("$o", invoice["description"]), new("$a", invoice["amount"]), new("$u", Session.UserName));
        tx.Execute("UPDATE invoices SET posted_charge_id=$e WHERE id=$id", new("$e", expenseId), new("$id", id)); tx.Commit();
        // The audit entry is written after commit and references the new expense id.
        Database.Audit("POST_EXPENSE", "Invoice", id, $"Knjižen rashod #{expenseId}"); RefreshData();
    }
    /// <summary>
    /// The grid is refreshed only if the payment dialog returns OK.
    /// </summary>
    private void Paid() { var id = Ui.SelectedId(grid); if (id > 0) { using var f = new InvoicePaymentForm(id); if (Ui.ShowDialogCentered(f, FindForm()) == DialogResult.OK) RefreshData(); } }
    /// <summary>
    /// Deletion needs a selection and a confirmed prompt. Only the invoices row is deleted here.
    /// </summary>
    private void Delete() { var id = Ui.SelectedId(grid); if (id > 0 && Ui.ConfirmDelete()) { Database.Execute("DELETE FROM invoices WHERE id=$id", new SqliteParameter("$id", id)); RefreshData(); } }
}
