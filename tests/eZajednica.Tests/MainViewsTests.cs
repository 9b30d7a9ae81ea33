using eZajednica.Data;
using eZajednica.Forms;
using Xunit;

namespace eZajednica.Tests;

public class MainViewsTests : TestBase
{
    static void Press(Control c, Keys key) => typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(c, [new KeyEventArgs(key)]);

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
        Assert.Equal($"3 | 12 | {18189m:N2} | 1 | 1 | 2", Figures());
    }

    [Fact]
    public void SearchOpensBuildingUnitAndPerson()
    {
        var opened = new List<(string, long)>();
        foreach (var q in new[] { "Braće Ribnikar 8", "Stan 2 Milana", "Ana Jovanović" })
        {
            var grid = Find<DataGridView>(Show(new GlobalSearchView(q, (e, id) => opened.Add((e, id)))));
            Press(grid, Keys.Enter);
        }
        Assert.Equal([("building", Id("SELECT id FROM buildings WHERE name='Braće Ribnikar 8'")),
            ("unit", Id("SELECT u.id FROM units u JOIN buildings b ON b.id=u.building_id WHERE u.number='Stan 2' AND b.name='Milana Tepića 20'")),
            ("person", Id("SELECT id FROM persons WHERE full_name='Ana Jovanović'"))], opened);
    }

    [Fact]
    public void PaletteRunsTheFilteredCommand()
    {
        var ran = "";
        using var palette = new CommandPaletteForm([("Otvori kontrolnu tablu", "dashboard", () => ran = "tabla"), ("Novo zaduženje", "zaduženje", () => ran = "zaduženje")]);
        Find<TextBox>(palette).Text = "zad";
        Assert.Equal(["Novo zaduženje"], Find<ListBox>(palette).Items.Cast<string>());
        Press(palette, Keys.Enter);
        Assert.Equal("zaduženje", ran);
    }

    [Fact]
    public void SavedCategoryIsOfferedToBatchChargesAndDuplicateCodeIsRefused()
    {
        var view = Show(new ChargeCategoriesView());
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
        var batch = Find<TabControl>(new FinanceCenterView()).TabPages[1];
        var categories = All<ComboBox>(batch).Select(c => c.DataSource).OfType<System.Data.DataTable>().First(t => t.Columns.Contains("calculation_method"));
        Assert.Contains(categories.Rows.Cast<System.Data.DataRow>(), r => (string)r["name"] == "Grejanje zajedničkih prostorija" && (string)r["calculation_method"] == "Po površini");
        Assert.Equal(2, Add("grejanje", "Drugi naziv").Count); // the form and the refusal (Mono draws a message box's text, so only its window is seen)
        Assert.Equal(1L, Id("SELECT COUNT(*) FROM charge_categories WHERE code LIKE 'grejanje'"));
    }
}
