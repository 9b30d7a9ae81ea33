/*
 * Dialogs for entering an incoming invoice and for recording its payment. InvoiceForm fills its
 * combos from active buildings, suppliers and expense categories and loads the row when given a
 * nonzero id. On save it inserts or updates the invoices row, copies a newly chosen document into
 * storage, attaches it and writes an audit entry. InvoicePaymentForm marks an existing invoice
 * paid and can copy and attach a proof-of-payment file. Both share the payment-method list, the
 * file picker row and Attach, and both close with DialogResult.OK on save.
 */
using eZajednica.Data;
using eZajednica.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace eZajednica.Forms;

public sealed class InvoiceForm : Form
{
    /// <summary>
    /// Shared by both forms so that the same method names are stored.
    /// </summary>
    internal static readonly string[] PaymentMethods = ["Prenos", "Gotovina", "Kartica", "Kompenzacija"];
    private readonly long id;
    private readonly ComboBox building = Ui.Combo([]), supplier = Ui.Combo([]), category = Ui.Combo([]);
    private readonly ComboBox status = Ui.Combo("Neplaćen", "Plaćen"), method = Ui.Combo(PaymentMethods);
    private readonly TextBox number = Ui.TextBox(260), reference = Ui.TextBox(260), description = Ui.TextBox(180, true), file = Ui.TextBox(260);
    private readonly DateTimePicker date = Ui.Date(), due = Ui.Date(true);
    private readonly NumericUpDown amount = Ui.Number(100000000, 2);

    public InvoiceForm(long id)
    {
        this.id = id; Text = id == 0 ? "Novi ulazni račun" : "Izmena ulaznog računa";
        Size = new Size(760, 720); Ui.ApplyForm(this);
        var form = Ui.FormTable();
        Ui.Row(form, "Zgrada *", building); Ui.Row(form, "Dobavljač", supplier); Ui.Row(form, "Broj računa *", number); Ui.Row(form, "Datum računa", date); Ui.Row(form, "Rok plaćanja", due);
        Ui.Row(form, "Opis", description); Ui.Row(form, "Iznos *", amount); Ui.Row(form, "Poziv na broj", reference); Ui.Row(form, "Status", status);
        Ui.Row(form, "Kategorija rashoda", category); Ui.Row(form, "Način plaćanja", method); Ui.Row(form, "Dokument", FileLine(file));
        Controls.Add(form);
        Controls.Add(Ui.Toolbar(Ui.Button("Sačuvaj", (_, _) => Save(), 120, true), Ui.Button("Odustani", (_, _) => Close(), 110)));
        building.DisplayMember = "name"; building.ValueMember = "id"; building.DataSource = Database.Query("SELECT id,name FROM buildings WHERE is_active=1 ORDER BY name");
        // The "(bez dobavljača)" row has id 0, so ORDER BY id over the whole union puts it first.
        // Save turns 0 back into NULL.
        supplier.DisplayMember = "name"; supplier.ValueMember = "id"; supplier.DataSource = Database.Query("SELECT 0 id,'(bez dobavljača)' name UNION ALL SELECT id,name FROM suppliers WHERE is_active=1 ORDER BY id");
        // code is selected alongside id so Save can store the category's code as well as its id.
        category.DisplayMember = "name"; category.ValueMember = "id"; category.DataSource = Database.Query("SELECT id,code,name FROM expense_categories WHERE is_active=1 ORDER BY sort_order");
        // The record is loaded only after the combos have data sources, so the SelectedValue
        // assignments can find their rows.
        if (id > 0) LoadRecord();
    }

    /// <summary>
    /// Builds the picker row: "Izaberi..." puts the chosen path into the box, and "Otvori" opens
    /// whatever path is currently typed there.
    /// </summary>
    internal static FlowLayoutPanel FileLine(TextBox file)
    {
        var line = new FlowLayoutPanel { AutoSize = true };
        line.Controls.Add(file);
        line.Controls.Add(Ui.Button("Izaberi...", (_, _) => { using var d = new OpenFileDialog { Filter = "Dokumenti|*.pdf;*.doc;*.docx;*.jpg;*.png|Svi fajlovi|*.*" }; if (d.ShowDialog() == DialogResult.OK) file.Text = d.FileName; }, 90));
        line.Controls.Add(Ui.Button("Otvori", (_, _) => FileStorageService.OpenFile(file.Text), 80));
        return line;
    }

    /// <summary>
    /// file_name is the last path segment, for example "...\racun.pdf" gives "racun.pdf", while
    /// file_path keeps the full path.
    /// </summary>
    internal static void Attach(long invoiceId, string path, string type) =>
        Database.Execute("INSERT INTO invoice_attachments(invoice_id,file_name,file_path,attachment_type) VALUES($id,$n,$p,$t)", new("$id", invoiceId), new("$n", Path.GetFileName(path)), new("$p", path), new("$t", type));

    private void LoadRecord()
    {
        // When expense_category_id is NULL, ec falls back to the expense_categories row whose code
        // equals the text column category.
        var dt = Database.Query("SELECT i.*,COALESCE(i.expense_category_id,(SELECT id FROM expense_categories WHERE code=i.category)) ec FROM invoices i WHERE i.id=$id", new SqliteParameter("$id", id));
        // If the row is not found, the fields keep their defaults.
        if (dt.Rows.Count == 0) return;
        var r = dt.Rows[0];
        building.SelectedValue = r["building_id"];
        // A NULL supplier selects the id 0 placeholder row.
        supplier.SelectedValue = r["supplier_id"] == DBNull.Value ? 0L : r["supplier_id"];
        if (r["ec"] != DBNull.Value) category.SelectedValue = r["ec"];
        number.Text = Convert.ToString(r["invoice_no"]); reference.Text = Convert.ToString(r["reference_no"]); description.Text = Convert.ToString(r["description"]);
        if (DateTime.TryParse(Convert.ToString(r["invoice_date"]), out var d)) date.Value = d;
        // Without a parsable due date the picker is unchecked, and Save writes that as NULL.
        if (DateTime.TryParse(Convert.ToString(r["due_date"]), out var u)) due.Value = u; else due.Checked = false;
        amount.Value = Convert.ToDecimal(r["amount"]); status.Text = Convert.ToString(r["status"]); method.Text = Convert.ToString(r["payment_method"]); file.Text = Convert.ToString(r["file_path"]);
    }

    private void Save()
    {
        // All three checks share one warning; an amount of 0 fails just like an empty number.
        if (building.SelectedValue == null || string.IsNullOrWhiteSpace(number.Text) || amount.Value <= 0) { MessageBox.Show("Zgrada, broj računa i iznos veći od nule su obavezni.", "Provera podataka", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // One parameter array serves both INSERT and UPDATE. $c is taken from the selected
        // category row, so the stored code stays in step with expense_category_id.
        var p = new SqliteParameter[]
        {
            new("$b", building.SelectedValue!), new("$s", Convert.ToInt64(supplier.SelectedValue ?? 0) == 0 ? DBNull.Value : supplier.SelectedValue), new("$n", number.Text.Trim()),
            new("$d", date.Value.ToString("yyyy-MM-dd")), new("$du", due.Checked ? due.Value.ToString("yyyy-MM-dd") : DBNull.Value), new("$o", description.Text.Trim()), new("$a", amount.Value),
            new("$r", reference.Text.Trim()), new("$st", status.Text), new("$ec", category.SelectedValue ?? DBNull.Value), new("$c", category.SelectedItem is DataRowView c ? c["code"] : DBNull.Value),
            new("$m", method.Text), new("$id", id)
        };
        var savedId = id;
        // For a new invoice, the value returned by Execute is used as the new id for the file
        // copy, the attachment and the audit entry.
        if (id == 0) savedId = Database.Execute("INSERT INTO invoices(building_id,supplier_id,invoice_no,invoice_date,due_date,description,amount,reference_no,status,expense_category_id,category,payment_method) VALUES($b,$s,$n,$d,$du,$o,$a,$r,$st,$ec,$c,$m)", p);
        else Database.Execute("UPDATE invoices SET building_id=$b,supplier_id=$s,invoice_no=$n,invoice_date=$d,due_date=$du,description=$o,amount=$a,reference_no=$r,status=$st,expense_category_id=$ec,category=$c,payment_method=$m WHERE id=$id", p);
        var path = file.Text;
        // Only an existing file outside the storage root is copied and attached as "Račun". Saving
        // again with a path already under the root copies nothing and adds no second attachment.
        if (File.Exists(path) && !path.StartsWith(FileStorageService.Root, StringComparison.OrdinalIgnoreCase)) { path = FileStorageService.CopyIntoStorage(path, "Invoices", savedId); Attach(savedId, path, "Račun"); }
        // file_path is always written, so clearing the box clears the stored path. A typed path
        // that does not exist is stored as typed.
        Database.Execute("UPDATE invoices SET file_path=$p WHERE id=$id", new SqliteParameter("$p", path), new SqliteParameter("$id", savedId));
        // The original id decides the operation: 0 is logged as INSERT, anything else as UPDATE.
        Database.Audit(id == 0 ? "INSERT" : "UPDATE", "Invoice", savedId, number.Text.Trim());
        DialogResult = DialogResult.OK; Close();
    }
}

public sealed class InvoicePaymentForm : Form
{
    private readonly long id;
    private readonly DateTimePicker date = Ui.Date();
    private readonly ComboBox method = Ui.Combo(InvoiceForm.PaymentMethods);
    private readonly TextBox file = Ui.TextBox(260);

    public InvoicePaymentForm(long id)
    {
        this.id = id; Text = "Plaćanje ulaznog računa"; Size = new Size(760, 330); Ui.ApplyForm(this);
        var form = Ui.FormTable();
        Ui.Row(form, "Datum plaćanja", date); Ui.Row(form, "Način plaćanja", method); Ui.Row(form, "Dokaz o plaćanju", InvoiceForm.FileLine(file));
        Controls.Add(form);
        Controls.Add(Ui.Toolbar(Ui.Button("Sačuvaj", (_, _) => Save(), 120, true), Ui.Button("Odustani", (_, _) => Close(), 110)));
        // Preselects the method already stored on the invoice, if there is one.
        var current = Convert.ToString(Database.Scalar("SELECT payment_method FROM invoices WHERE id=$id", new SqliteParameter("$id", id)));
        if (!string.IsNullOrEmpty(current)) method.Text = current;
    }

    private void Save()
    {
        // A non-empty result is the stored copy's path; an empty result skips the attachment.
        var path = FileStorageService.CopyIntoStorage(file.Text, "Invoices", id);
        if (path != "") InvoiceForm.Attach(id, path, "Dokaz o plaćanju");
        // The status is set to Plaćen on every save. NULLIF turns an empty path into NULL, so
        // COALESCE keeps the previous payment document when no new file was given.
        Database.Execute("UPDATE invoices SET status='Plaćen',paid_date=$d,payment_method=$m,payment_document_path=COALESCE(NULLIF($p,''),payment_document_path) WHERE id=$id",
            new("$d", date.Value.ToString("yyyy-MM-dd")), new("$m", method.Text), new("$p", path), new("$id", id));
        // The audit detail records the payment date as dd.MM.yyyy together with the method.
        Database.Audit("PAID", "Invoice", id, $"Plaćen {date.Value:dd.MM.yyyy}, {method.Text}");
        DialogResult = DialogResult.OK; Close();
    }
}
