/*
 * Tests the person and supplier registers through their views and edit forms, as a user would.
 * Each test adds a record through a modal form, finds it by its id in the database, edits it, and
 * deactivates it. Deactivating sets is_active to 0 and drops the record from the grid. Other tests
 * check that both forms refuse to save without a name and that the audit view lists a new person
 * ahead of the demo-data entry.
 */
using eZajednica.Data;
using eZajednica.Forms;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class RegistersTests : TestBase
{
    /// <summary>
    /// Joins one column of every row with commas, so a whole column compares as one string.
    /// </summary>
    static string Names(DataGridView g, string column) => string.Join(",", g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[column].Value));

    /// <summary>
    /// Selects the row by its id, then presses Deaktiviraj. Dialogs answers any confirmation with
    /// Yes.
    /// </summary>
    static void Deactivate(Control view, long id)
    {
        Pick(Find<DataGridView>(view), id);
        Dialogs(() => ButtonNamed(view, "Deaktiviraj").PerformClick());
    }

    [Fact]
    public void Person_IsAddedFoundEditedAndDeactivated()
    {
        var v = Show(new PersonsView()); var grid = Find<DataGridView>(v);
        // Field finds each text box by the label beside it in the form's table.
        WithDialogs(() => ButtonNamed(v, "Novi vlasnik").PerformClick(), f => { Field<TextBox>(f, "Ime i prezime *").Text = "Jovan Jović"; Field<TextBox>(f, "Telefon").Text = "064/200-2000"; ButtonNamed(f, "Sačuvaj").PerformClick(); });
        long id = Id("SELECT id FROM persons WHERE full_name='Jovan Jović' AND phone='064/200-2000'");

        // Searching by part of the phone number must leave only this person in the grid.
        Find<TextBox>(v).Text = "200-2000"; ButtonNamed(v, "Pretraži").PerformClick();
        Assert.Equal("Jovan Jović", Names(grid, "Ime i prezime"));

        Pick(grid, id);
        WithDialogs(() => ButtonNamed(v, "Otvori / izmeni").PerformClick(), f => { Field<TextBox>(f, "Email").Text = "jovan@example.rs"; ButtonNamed(f, "Sačuvaj").PerformClick(); });
        // The search is still applied, so the grid holds one row, and it shows the edited email.
        Assert.Equal("jovan@example.rs", Names(grid, "Email"));

        Deactivate(v, id);
        Assert.Equal(0L, Id("SELECT is_active FROM persons WHERE id=$id", new SqliteParameter("$id", id)));
        // With the search still in place, the deactivated person drops out and the grid is empty.
        Assert.Equal(0, grid.Rows.Count);
    }

    [Fact]
    public void Supplier_IsAddedEditedAndDeactivated()
    {
        var v = Show(new SuppliersView()); var grid = Find<DataGridView>(v);
        WithDialogs(() => ButtonNamed(v, "Novi dobavljač").PerformClick(), f => { Field<TextBox>(f, "Naziv *").Text = "Krovopokrivač DOO"; Field<TextBox>(f, "PIB").Text = "104040404"; ButtonNamed(f, "Sačuvaj").PerformClick(); });
        long id = Id("SELECT id FROM suppliers WHERE name='Krovopokrivač DOO' AND tax_id='104040404'");

        Pick(grid, id);
        WithDialogs(() => ButtonNamed(v, "Otvori / izmeni").PerformClick(), f => { Field<TextBox>(f, "Kategorija").Text = "Krov"; ButtonNamed(f, "Sačuvaj").PerformClick(); });
        Assert.Equal("Krov", Database.Scalar("SELECT category FROM suppliers WHERE id=$id", new SqliteParameter("$id", id)));

        Deactivate(v, id);
        Assert.Equal(0L, Id("SELECT is_active FROM suppliers WHERE id=$id", new SqliteParameter("$id", id)));
        Assert.DoesNotContain("Krovopokrivač DOO", Names(grid, "Naziv"));
    }

    [Fact]
    public void PersonAndSupplier_NeedAName()
    {
        var refusals = new List<string>();
        foreach (Form form in new Form[] { new PersonForm(), new SupplierForm() })
            WithDialogs(() => form.ShowDialog(), f => { refusals.AddRange(WithDialogs(() => ButtonNamed(f, "Sačuvaj").PerformClick())); f.Close(); });
        // Exactly one refusal comes from each form, the person form's first.
        Assert.Equal(2, refusals.Count);
        Assert.Contains("Ime je obavezno.", refusals[0]); Assert.Contains("Naziv je obavezan.", refusals[1]);
        // The combined count of persons and suppliers stays at its demo value, so nothing was
        // saved.
        Assert.Equal(7L, Id("SELECT (SELECT COUNT(*) FROM persons)+(SELECT COUNT(*) FROM suppliers)"));
    }

    [Fact]
    public void AuditLog_ShowsTheAuditedActions()
    {
        WithDialogs(() => new PersonForm().ShowDialog(), f => { Field<TextBox>(f, "Ime i prezime *").Text = "Mila Milić"; ButtonNamed(f, "Sačuvaj").PerformClick(); });
        var grid = Find<DataGridView>(Show(new AuditView()));
        // Row 0 is the newest entry and row 1 is the entry written with the demo data, so the log
        // is listed newest first.
        var first = grid.Rows[0].Cells;
        Assert.Equal("admin INSERT Person Mila Milić", $"{first["Korisnik"].Value} {first["Akcija"].Value} {first["Entitet"].Value} {first["Detalji"].Value}");
        Assert.Equal("DEMO_DATA", grid.Rows[1].Cells["Akcija"].Value);
    }
}
