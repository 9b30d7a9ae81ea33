/*
 * Drives the work order centre, the work order form and the service request form, then checks
 * service_requests, service_request_history and service_request_attachments through SQL. The tests
 * rely on seeded data: building 1, one request in status U radu, one in Završeno, two requests in
 * total, and a current user named admin. Status changes set closed_at to today's date when an
 * order is finished and clear it when it is reopened, and each change or note adds a history row.
 * New attachments are copied into the data directory. Each form is opened modally through
 * WithDialogs, whose handler fills the fields and presses the buttons.
 */
using eZajednica.Data;
using eZajednica.Forms;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class WorkOrdersTests : TestBase
{
    /// <summary>
    /// Returns object?, so assertions compare with boxed SQLite values such as 1L for COUNT or
    /// DBNull.Value for NULL.
    /// </summary>
    static object? Value(string sql, long id) => Database.Scalar(sql, new SqliteParameter("$id", id));

    [Fact]
    public void WorkOrder_IsCreatedGivenAQuickStatusAndDeletedInTheCentre()
    {
        var v = Show(new WorkOrdersCenterView()); var grid = Find<DataGridView>(v);
        // Only a building and a title are set, which the next test shows are the required fields.
        WithDialogs(() => ButtonNamed(v, "Novi radni nalog").PerformClick(), f =>
        {
            Field<SearchLookup>(f, "Stambena zajednica *").SelectedId = 1; Field<TextBox>(f, "Naslov *").Text = "Curenje vode u podrumu";
            ButtonNamed(f, "Sačuvaj").PerformClick();
        });
        long id = Id("SELECT id FROM service_requests WHERE title='Curenje vode u podrumu' AND building_id=1");
        // group_concat over all history rows equals a single comment, so creating an order adds
        // exactly one history row.
        Assert.Equal("Kreiran radni nalog", Value("SELECT group_concat(comment) FROM service_request_history WHERE service_request_id=$id", id));

        // The new row must be selected, because the quick status button acts on the selected
        // order.
        Pick(grid, id);
        WithDialogs(() => ButtonNamed(v, "Brza promena statusa").PerformClick(), f =>
        {
            Field<ComboBox>(f, "Novi status").Text = "Završeno"; Field<TextBox>(f, "Beleška").Text = "Zamenjen ventil";
            ButtonNamed(f, "Sačuvaj").PerformClick();
        });
        // Završeno sets closed_at to the date SQLite's date('now') returns, which is the current
        // UTC date.
        Assert.Equal(Database.Scalar("SELECT date('now')"), Value("SELECT closed_at FROM service_requests WHERE id=$id", id));
        Assert.Equal(1L, Value("SELECT COUNT(*) FROM service_request_history WHERE service_request_id=$id AND status='Završeno' AND comment='Zamenjen ventil'", id));

        Pick(grid, id);
        Dialogs(() => ButtonNamed(v, "Obriši").PerformClick());
        // The sum of both counts is zero only when the order and every history row for it were
        // deleted.
        Assert.Equal(0L, Value("SELECT (SELECT COUNT(*) FROM service_requests WHERE id=$id)+(SELECT COUNT(*) FROM service_request_history WHERE service_request_id=$id)", id));
    }

    [Fact]
    public void WorkOrder_NeedsBuildingAndTitle()
    {
        using var form = new WorkOrderForm();
        var refusals = new List<string>();
        WithDialogs(() => form.ShowDialog(), f =>
        {
            Field<TextBox>(f, "Naslov *").Text = "Bez zgrade";
            refusals.AddRange(WithDialogs(() => ButtonNamed(f, "Sačuvaj").PerformClick()));
            // The second attempt has a building but a title of only a space, which must be refused
            // just like a missing title.
            Field<TextBox>(f, "Naslov *").Text = " "; Field<SearchLookup>(f, "Stambena zajednica *").SelectedId = 1;
            refusals.AddRange(WithDialogs(() => ButtonNamed(f, "Sačuvaj").PerformClick()));
            f.Close();
        });
        // Each save shows a list of messages, and both lists must include the refusal text.
        Assert.Equal(2, refusals.Count(r => r.Contains("Zgrada i naslov su obavezni.")));
        // The seeded count of two is unchanged, so neither refused save inserted a row.
        Assert.Equal(2L, Id("SELECT COUNT(*) FROM service_requests"));
    }

    [Fact]
    public void StatusChange_SetsClosedAtForFinishedAndClearsItOnReopening()
    {
        long id = Id("SELECT id FROM service_requests WHERE status='U radu'");
        var closed = new List<object?>();
        using var form = new WorkOrderForm(id);
        WithDialogs(() => form.ShowDialog(), f =>
        {
            Tab(f, 1);
            foreach (var status in new[] { "Zatvoreno", "Na čekanju" })
            {
                // Each status change opens its own prompt, where the new status is chosen and
                // saved.
                WithDialogs(() => ButtonNamed(f, "Promeni status").PerformClick(), q => { Field<ComboBox>(q, "Novi status").Text = status; ButtonNamed(q, "Sačuvaj").PerformClick(); });
                // closed_at is read after each change, giving one value per status in order.
                closed.Add(Value("SELECT closed_at FROM service_requests WHERE id=$id", id));
            }
            // The form's own Status combo shows the last status chosen.
            Assert.Equal("Na čekanju", Field<ComboBox>(f, "Status").Text);
            f.Close();
        });
        // Zatvoreno counts as finished and stamps today's date, while Na čekanju reopens the order
        // and sets closed_at back to NULL.
        Assert.Equal(new[] { Database.Scalar("SELECT date('now')"), DBNull.Value }, closed);
        // ORDER BY id in the subquery feeds the statuses to group_concat in the order they were
        // recorded.
        Assert.Equal("Zatvoreno,Na čekanju", Value("SELECT group_concat(status) FROM (SELECT status FROM service_request_history WHERE service_request_id=$id ORDER BY id)", id));
    }

    [Fact]
    public void NewWorkOrder_StaysOpenForAnAttachment_AndAClosedOneKeepsItsClosingDate()
    {
        var source = NewFile("kvar.pdf", "zapisnik");
        bool open = false;
        using var form = new WorkOrderForm();
        WithDialogs(() => form.ShowDialog(), f =>
        {
            Field<SearchLookup>(f, "Stambena zajednica *").SelectedId = 1; Field<TextBox>(f, "Naslov *").Text = "Pukla cev";
            Tab(f, 2); WithDialogs(() => ButtonNamed(f, "Dodaj prilog").PerformClick(), d => PickFile(d, source));
            // An order that is not yet saved must be stored when an attachment is added, while the
            // form stays open, because the attachment row needs the order's id.
            open = f.DialogResult == DialogResult.None; f.Close(); // a result ends the modal window
        });
        Assert.True(open);
        // The join by title confirms that both the order and its attachment now exist.
        Assert.Equal(1L, Id("SELECT COUNT(*) FROM service_request_attachments a JOIN service_requests s ON s.id=a.service_request_id WHERE s.title='Pukla cev'"));

        long closed = Id("SELECT id FROM service_requests WHERE status='Završeno'");
        // A closing date that differs from today lets the test see whether the edit rewrites it.
        Database.Execute("UPDATE service_requests SET closed_at='2026-01-05' WHERE id=$id", new SqliteParameter("$id", closed));
        using var edit = new WorkOrderForm(closed);
        WithDialogs(() => edit.ShowDialog(), f => { Field<TextBox>(f, "Naslov *").Text = "Ne radi svetlo u holu"; ButtonNamed(f, "Sačuvaj").PerformClick(); });
        // Editing only the title of a finished order keeps its existing closed_at.
        Assert.Equal("Ne radi svetlo u holu|2026-01-05", Value("SELECT title||'|'||closed_at FROM service_requests WHERE id=$id", closed));
    }

    [Fact]
    public void Note_TypedIntoThePrompt_LandsInHistory_ACancelledPromptAddsNone()
    {
        long id = Id("SELECT id FROM service_requests WHERE status='U radu'");
        using var form = new WorkOrderForm(id);
        WithDialogs(() => form.ShowDialog(), f =>
        {
            Tab(f, 1);
            // Pressing OK stores the note, and pressing Cancel in the second prompt must store
            // nothing.
            WithDialogs(() => ButtonNamed(f, "Dodaj belešku").PerformClick(), p => { Find<TextBox>(p).Text = "Serviser dolazi u petak"; ButtonNamed(p, "OK").PerformClick(); });
            WithDialogs(() => ButtonNamed(f, "Dodaj belešku").PerformClick(), p => { Find<TextBox>(p).Text = "Ne beleži"; ButtonNamed(p, "Cancel").PerformClick(); });
            f.Close();
        });
        // The note is saved with the order's current status and the user admin, and group_concat
        // yields a single entry, so the cancelled prompt wrote no row.
        Assert.Equal("U radu|Serviser dolazi u petak|admin", Value("SELECT group_concat(status||'|'||comment||'|'||user_name) FROM service_request_history WHERE service_request_id=$id", id));
    }

    [Fact]
    public void Attachment_IsCopiedIntoTheDataFolder()
    {
        var source = NewFile("kvar.jpg", "slika");
        using var form = new WorkOrderForm(1);
        // Order 1 is opened for editing, and the file is chosen in the open-file dialog on the
        // attachments tab.
        WithDialogs(() => form.ShowDialog(), f => { Tab(f, 2); WithDialogs(() => ButtonNamed(f, "Dodaj prilog").PerformClick(), d => PickFile(d, source)); f.Close(); });
        var row = Database.Query("SELECT file_name,file_path,category FROM service_request_attachments WHERE service_request_id=1").Rows.Cast<System.Data.DataRow>().Single();
        // A .jpg file is stored under its original name with the category Fotografija.
        Assert.Equal("kvar.jpg Fotografija", $"{row["file_name"]} {row["category"]}");
        // The copy is stored under attachments/<order id> in the data directory, and its content
        // matches the source file.
        Assert.Equal(Path.Combine(Database.DataDirectory, "attachments", "1"), Path.GetDirectoryName((string)row["file_path"]));
        Assert.Equal("slika", File.ReadAllText((string)row["file_path"]));
    }

    [Fact]
    public void Palette_NewWorkOrder_Saves()
    {
        using var form = new ServiceRequestForm();
        // Only a title is typed, yet the saved row has a building and the status Novo, so the form
        // supplies both.
        WithDialogs(() => Ui.ShowDialogCentered(form), f => { Field<TextBox>(f, "Naslov *").Text = "Zamena sijalice"; ButtonNamed(f, "Sačuvaj").PerformClick(); });
        Assert.Equal("Braće Ribnikar 8|Novo", Database.Scalar("SELECT b.name||'|'||s.status FROM service_requests s JOIN buildings b ON b.id=s.building_id WHERE s.title='Zamena sijalice'"));
    }
}
