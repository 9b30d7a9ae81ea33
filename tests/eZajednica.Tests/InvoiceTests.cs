/*
 * Drives the invoices view through its buttons and the dialogs they open, then checks the grid and
 * the database rows behind it. The constructor shows one view per test and keeps its grid. Row
 * finds a grid row by invoice number. Press selects that row, clicks a view button and passes only
 * an invoice or payment form to the callback. It closes every dialog afterwards and returns what
 * WithDialogs collected.
 */
using eZajednica.Data;
using eZajednica.Forms;
using eZajednica.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class InvoiceTests : TestBase
{
    readonly InvoicesView view;
    readonly DataGridView grid;

    public InvoiceTests() { view = Show(new InvoicesView()); grid = Find<DataGridView>(view); }

    /// <summary>
    /// First throws when no row has that number, so a save that did not happen fails here as a
    /// missing row.
    /// </summary>
    DataGridViewRow Row(string number) => grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Broj računa"].Value == number);
    /// <summary>
    /// An empty number keeps the current selection, as the new-invoice button needs. The callback
    /// runs before the form is closed, so a callback that does not save leaves the data unchanged.
    /// </summary>
    List<string> Press(string button, string number, Action<Form> fill)
    {
        if (number != "") grid.CurrentCell = Row(number).Cells[1];
        return WithDialogs(() => ButtonNamed(view, button).PerformClick(), f => { if (f is InvoiceForm or InvoicePaymentForm) fill(f); f.Close(); });
    }

    [Fact]
    public void NewInvoiceShowsItsCategoryAndIsBookedAsExpenseOnce()
    {
        Press("Novi račun", "", f =>
        {
            var boxes = All<TextBox>(f).Where(b => b.GetType() == typeof(TextBox)).ToList(); // not the amount's inner box
            // Index 2 is left alone; index 3 takes the path of a freshly created file that saving
            // copies into storage.
            boxes[0].Text = "RN-77"; boxes[1].Text = "Popravka interfona"; boxes[3].Text = NewFile("rn77.pdf", "rn77.pdf");
            Find<NumericUpDown>(f).Value = 12500.50m;
            var category = All<ComboBox>(f).ElementAt(3); category.SelectedIndex = category.FindStringExact("Održavanje");
            ButtonNamed(f, "Sačuvaj").PerformClick();
        });
        // The grid shows the category's name while the invoice row stores its code, as the next
        // query checks.
        Assert.Equal("Održavanje", Row("RN-77").Cells["Kategorija"].Value);
        var id = Id("SELECT id FROM invoices WHERE invoice_no='RN-77' AND category='ODRZAVANJE' AND status='Neplaćen' AND expense_category_id=(SELECT id FROM expense_categories WHERE code='ODRZAVANJE')");
        var file = Convert.ToString(Database.Scalar("SELECT file_path FROM invoices WHERE id=$id", new SqliteParameter("$id", id)))!;
        // The copy lies under the storage root in a folder named by the invoice id, and the same
        // path is recorded as an attachment.
        Assert.True(file.StartsWith(Path.Combine(FileStorageService.Root, "Invoices", id.ToString())) && File.Exists(file));
        Assert.Equal(file, Database.Scalar("SELECT file_path FROM invoice_attachments WHERE invoice_id=$id", new SqliteParameter("$id", id)));

        // The first booking shows no dialog; the second shows one message and adds nothing, so
        // exactly one expense row carries the invoice's category and amount.
        Assert.Empty(Press("Knjiži rashod", "RN-77", _ => { }));
        Assert.Single(Press("Knjiži rashod", "RN-77", _ => { }));
        Assert.Equal("1|ODRZAVANJE|12500.5", Database.Scalar("SELECT COUNT(*)||'|'||MAX(category)||'|'||MAX(amount) FROM expenses WHERE invoice_id=$id", new SqliteParameter("$id", id)));
    }

    [Fact]
    public void PaymentFormMarksTheInvoicePaidWithDateAndDocument()
    {
        Press("Označi plaćeno", "RN-2026-071", f =>
        {
            Find<DateTimePicker>(f).Value = new DateTime(2026, 3, 15);
            Find<ComboBox>(f).Text = "Gotovina";
            Find<TextBox>(f).Text = NewFile("izvod.pdf", "izvod.pdf");
            ButtonNamed(f, "Sačuvaj").PerformClick();
        });
        // The status is read from the grid after saving, so the view must reload once the payment
        // form closes.
        Assert.Equal("Plaćen", Row("RN-2026-071").Cells["Status"].Value);
        var paid = Database.Query("SELECT paid_date,payment_method,payment_document_path FROM invoices WHERE invoice_no='RN-2026-071'").Rows[0];
        Assert.Equal("2026-03-15|Gotovina", $"{paid[0]}|{paid[1]}");
        Assert.True(File.Exists(Convert.ToString(paid[2])));
    }

    [Fact]
    public void InvoiceWithoutNumberOrAmountIsRefused()
    {
        var category = "";
        var texts = new List<string>();
        Press("Izmeni", "RN-2026-071", f =>
        {
            // Reading the category before any change shows that the edit form loads the invoice's
            // stored category.
            category = All<ComboBox>(f).ElementAt(3).Text;
            var number = Find<TextBox>(f); var amount = Find<NumericUpDown>(f);
            // Each save attempt is wrapped so its validation message is captured; the same form is
            // reused for the second attempt and Press finally closes it without saving.
            number.Text = ""; texts.AddRange(WithDialogs(ButtonNamed(f, "Sačuvaj").PerformClick));
            number.Text = "RN-2026-071-B"; amount.Value = 0; texts.AddRange(WithDialogs(ButtonNamed(f, "Sačuvaj").PerformClick));
        });
        Assert.Equal("Lift", category);
        Assert.Equal(2, texts.Count(t => t.StartsWith("Provera podataka")));
        // The supplier's invoices still come out as one row with the original number and amount,
        // so neither refused save wrote anything.
        Assert.Equal("RN-2026-071|18000.0", Database.Scalar("SELECT group_concat(invoice_no||'|'||amount) FROM invoices WHERE supplier_id=(SELECT id FROM suppliers WHERE name='Lift Servis NS DOO')"));
    }
}
