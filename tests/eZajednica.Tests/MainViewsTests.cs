/*
 * Exercises the main window's views. It checks the dashboard's figures over the demo data, global
 * search and its jump into the building center, and culture-aware amounts in the shared grid. It
 * also checks the command palette's filter and new charge categories reaching batch charging.
 * Press calls the protected OnKeyDown by reflection, so a key reaches a control without a message
 * loop. Figures builds a new dashboard on each call, so it reflects the current database.
 */
using eZajednica.Data;
using eZajednica.Forms;
using Xunit;

namespace eZajednica.Tests;

public class MainViewsTests : TestBase
{
    static void Press(Control c, Keys key) => typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(c, [new KeyEventArgs(key)]);

    /// <summary>
    /// Joins the second cell of each dashboard row in grid order.
    /// </summary>
    static string Figures() => string.Join(" | ", Find<DataGridView>(Show(new DashboardView())).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value));

    [Fact]
    public void DashboardShowsTheDemoFigures()
    {
        // 3 buildings × 4 units; 12 × 1500 + 3 × (54.5 + 62) × 22 charged, 6 × 1500 paid; the lift order open; a meeting in 12 days; both contracts run 6+ months.
        Assert.Equal($"3 | 12 | {16689m:N2} | 1 | 1 | 0", Figures());
        // A reversed payment is debt again; a contract within its reminder days and an expired one count, as ContractsRegistryView marks them.
        Database.Execute("UPDATE payments SET is_reversed=1 WHERE id=(SELECT MIN(id) FROM payments)");
        Database.Execute("UPDATE contracts SET end_date=date('now','+10 day') WHERE id=(SELECT MIN(id) FROM contracts)");
        Database.Execute("UPDATE contracts SET end_date=date('now','-1 day') WHERE id=(SELECT MAX(id) FROM contracts)");
        // Charged is 12 × 1500 + 3 × 116.5 × 22 = 18000 + 7689 = 25689 and paid is 6 × 1500 =
        // 9000, giving 16689; reversing one 1500 payment raises the debt to 18189.
        Assert.Equal($"3 | 12 | {18189m:N2} | 1 | 1 | 2", Figures());
    }

    [Fact]
    public void SearchWithoutHitsLeavesTheViewWorking_AndResultsOpenCentarZgradaOnTheirRows()
    {
        var main = new MainForm(); main.Show();
        // The header search box is a private field, reached by reflection.
        var header = (TextBox)Private(main, "globalSearch")!;
        // DoEvents lets the main window swap in the search view before its grid is looked up.
        DataGridView Search(string q) { header.Text = q; Press(header, Keys.Enter); Application.DoEvents(); return Find<DataGridView>(Find<GlobalSearchView>(main)); }
        var results = Search("nemaovoga123"); var searchView = Find<GlobalSearchView>(main);
        Assert.Equal(0, results.Rows.Count);
        // Searching again from the view's own box and button fills the same grid, so the reference
        // taken from the first search now holds five hits.
        Find<TextBox>(Find<GlobalSearchView>(main)).Text = "Ribnikar"; ButtonNamed(main, "Pretraži").PerformClick();
        Assert.Equal(5, results.Rows.Count); Assert.False(results.Columns["entity"]!.Visible);
        // Records in middle rows of Centar zgrada's grids; the new owner comes between Ivana and Marko in Bulevar oslobođenja 55.
        var person = Database.Execute("INSERT INTO persons(full_name) VALUES('Jovan Jovanović')");
        // Gives the new person an ownership of Stan 1 in the building searched first, so searching
        // the name leads to that building's owner grid.
        Database.Execute("INSERT INTO ownerships(unit_id,person_id,share,valid_from) SELECT u.id,$p,100,date('now') FROM units u JOIN buildings b ON b.id=u.building_id WHERE b.name='Bulevar oslobođenja 55' AND u.number='Stan 1'", new Microsoft.Data.Sqlite.SqliteParameter("$p", person));
        foreach (var (q, building, grid, column, current) in new[] { ("Bulevar oslobođenja 55", "Bulevar oslobođenja 55", 0, "Naziv", "Bulevar oslobođenja 55"),
            ("Lokal 1 Braće", "Braće Ribnikar 8", 1, "Broj", "Lokal 1"), ("Jovan Jovanović", "Bulevar oslobođenja 55", 2, "Ime i prezime", "Jovan Jovanović") })
        {
            // Enter on the results grid opens the current hit in the building center.
            Press(Search(q), Keys.Enter); Application.DoEvents();
            var grids = All<DataGridView>(Find<BuildingCenterView>(main)).ToList();
            Assert.Equal(building, grids[0].CurrentRow!.Cells["Naziv"].Value);
            // The target grid's current row is the hit and is scrolled into view, also when it is
            // a middle row.
            Assert.Equal(current, grids[grid].CurrentRow!.Cells[column].Value);
            Assert.True(grids[grid].CurrentRow!.Displayed);
        }
        Assert.True(searchView.IsDisposed); // a view that was left is released
    }

    [Fact]
    public void GridShowsAnAmountWrittenInTheLocalCultureAtItsValue()
    {
        // The amount sits in a string column, so the grid itself must read it as a number in the
        // current culture.
        var table = new System.Data.DataTable(); table.Columns.Add("Iznos"); table.Rows.Add("1234,50");
        var grid = Show(Ui.Grid()); grid.DataSource = table;
        // The culture changes after binding and before the value is read, so formatting follows
        // the culture at display time; finally restores it for other tests.
        var culture = Thread.CurrentThread.CurrentCulture; Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("sr-Latn-RS");
        try { Assert.Equal("1.234,50", grid.Rows[0].Cells["Iznos"].FormattedValue); }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void PaletteRunsTheFilteredCommand()
    {
        var ran = "";
        using var palette = new CommandPaletteForm([("Otvori kontrolnu tablu", "dashboard", () => ran = "tabla"), ("Novo zaduženje", "zaduženje", () => ran = "zaduženje")]);
        Find<TextBox>(palette).Text = "zad";
        // Only the command matching the typed text remains listed.
        Assert.Equal(["Novo zaduženje"], Find<ListBox>(palette).Items.Cast<string>());
        // Enter on the palette runs the single listed command.
        Press(palette, Keys.Enter);
        Assert.Equal("zaduženje", ran);
    }

    [Fact]
    public void SavedCategoryIsOfferedToBatchChargesAndDuplicateCodeIsRefused()
    {
        var view = Show(new ChargeCategoriesView());
        // Dialogs other than the category form are closed untouched; the category form is filled,
        // then saved and closed from a posted call.
        List<string> Add(string code, string name) => WithDialogs(() => ButtonNamed(view, "Nova kategorija").PerformClick(), f =>
        {
            if (f is not ChargeCategoryForm) { f.Close(); return; }
            var boxes = All<TextBox>(f).ToList();
            boxes[0].Text = code; boxes[1].Text = name;
            Find<ComboBox>(f).Text = "Po površini";
            f.BeginInvoke(() => { ButtonNamed(f, "Sačuvaj").PerformClick(); f.Close(); }); // saving may show a message: not inside the timer's tick
        });
        Add("GREJANJE", "Grejanje zajedničkih prostorija");
        Assert.Contains("Grejanje zajedničkih prostorija", Find<DataGridView>(view).Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Naziv"].Value));
        // A new finance center is built after saving, so its second tab loads the category list
        // afresh.
        var batch = Find<TabControl>(new FinanceCenterView()).TabPages[1];
        // The category combo is the one whose data table has a calculation_method column.
        var categories = All<ComboBox>(batch).Select(c => c.DataSource).OfType<System.Data.DataTable>().First(t => t.Columns.Contains("calculation_method"));
        Assert.Contains(categories.Rows.Cast<System.Data.DataRow>(), r => (string)r["name"] == "Grejanje zajedničkih prostorija" && (string)r["calculation_method"] == "Po površini");
        Assert.Equal(2, Add("grejanje", "Drugi naziv").Count); // the form and the refusal (Mono draws a message box's text, so only its window is seen)
        // SQLite's LIKE ignores ASCII case, so this counts both spellings and shows only the first
        // code was stored.
        Assert.Equal(1L, Id("SELECT COUNT(*) FROM charge_categories WHERE code LIKE 'grejanje'"));
    }
}
