/*
 * UI tests for the building centre and the units view. They cover opening on a given unit or
 * person, editing, deactivating and permanently deleting a building, and adding units and owner
 * links. Tests open dialogs by pressing buttons and fill them by control order or label. They then
 * compare the database and the selected grid row with the expected result.
 */
using eZajednica.Data;
using eZajednica.Forms;
using eZajednica.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class BuildingsTests : TestBase
{
    static long Building(string name) => Id("SELECT id FROM buildings WHERE name=$n", new SqliteParameter("$n", name));
    /// <summary>
    /// Reads the Naziv of the buildings grid's current row, or "" when no row is selected.
    /// </summary>
    static string SelectedName(BuildingCenterView view) => Convert.ToString(Find<DataGridView>(view).CurrentRow?.Cells["Naziv"].Value) ?? "";

    /// <summary>
    /// Opens the edit dialog for the selected building, runs the given edit in it and closes it
    /// afterwards.
    /// </summary>
    static void EditBuilding(BuildingCenterView view, Action<Form> edit) => WithDialogs(() => ButtonNamed(view, "Izmeni zgradu").PerformClick(), f => { edit(f); f.Close(); });
    /// <summary>Presses a button of an open dialog; the message box that follows is answered with <paramref name="answer"/>.</summary>
    static List<string> Press(Form f, string button, string answer = "Yes") => WithDialogs(() => ButtonNamed(f, button).PerformClick(), d => ButtonNamed(d, answer).PerformClick());

    [Fact]
    public void CentreOpensOnTheUnitsBuildingWithTheUnitSelected()
    {
        var unit = Id("SELECT u.id FROM units u JOIN buildings b ON b.id=u.building_id WHERE u.number='Stan 2' AND b.name='Milana Tepića 20'");
        // The view is opened with a kind and an id. Here the kind is a unit, so that unit's
        // building and the unit row itself should both be selected.
        var view = new BuildingCenterView(null, "unit", unit);
        var main = Show(view).Parent!;
        // The second grid of the view is the units grid.
        var units = All<DataGridView>(view).ElementAt(1);
        Assert.Equal("Milana Tepića 20", SelectedName(view));
        Assert.Equal(unit, Ui.SelectedId(units));
        Assert.Equal("Ana Jovanović", units.CurrentRow!.Cells["Vlasnik"].Value);
        // A person (a search result: MainForm swaps the view in its shown window) opens on the owners tab with that person selected.
        var person = new BuildingCenterView(null, "person", Id("SELECT id FROM persons WHERE full_name='Ivana Ilić'")) { Dock = DockStyle.Fill };
        // The new view replaces the old one inside the parent that is already shown. DoEvents lets
        // it load before its grids are read.
        main.Controls.Clear(); main.Controls.Add(person); Application.DoEvents();
        Assert.Equal("Ivana Ilić", All<DataGridView>(person).ElementAt(2).CurrentRow!.Cells["Ime i prezime"].Value);
        // Index 1 is the owners tab.
        Assert.Equal(1, Find<TabControl>(person).SelectedIndex);
    }

    [Fact]
    public void EditedBuildingKeepsItsNewFieldsAndNameIsRequired()
    {
        var id = Building("Bulevar oslobođenja 55");
        var view = Show(new BuildingCenterView(id));
        var texts = new List<string>();
        EditBuilding(view, f =>
        {
            var boxes = All<TextBox>(f).ToList();
            // A name made only of a space must be refused with a "Provera podataka" message, which
            // is answered with OK.
            boxes[0].Text = " ";
            texts = Press(f, "Sačuvaj", "OK");
            // Boxes 0, 2 and 8 are the name, city and manager fields, as the query below confirms.
            // The address in box 1 is left unchanged.
            boxes[0].Text = "Bulevar 55 - Jug"; boxes[2].Text = "Beograd"; boxes[8].Text = "Nova Upravnica";
            // Unchecking the last date picker clears contract_to, which COALESCE shows as "-".
            All<DateTimePicker>(f).Last().Checked = false;
            ButtonNamed(f, "Sačuvaj").PerformClick();
        });
        Assert.Contains(texts, t => t.StartsWith("Provera podataka"));
        Assert.Equal("Bulevar 55 - Jug|Bulevar oslobođenja 55|Beograd|Nova Upravnica|-", Database.Scalar("SELECT name||'|'||address||'|'||city||'|'||manager_name||'|'||COALESCE(contract_to,'-') FROM buildings WHERE id=$id", new SqliteParameter("$id", id)));
        Assert.Equal("Bulevar 55 - Jug", SelectedName(view));
    }

    [Fact]
    public void DeactivatedBuildingLeavesTheActiveLists()
    {
        var id = Building("Milana Tepića 20");
        var view = Show(new BuildingCenterView(id));
        // Deactivation confirmed with Yes hides the building from the grid and from the building
        // lookup, but keeps its four units.
        EditBuilding(view, f => Press(f, "Deaktiviraj"));
        Assert.DoesNotContain(Find<DataGridView>(view).Rows.Cast<DataGridViewRow>(), r => (long)r.Cells["id"].Value == id);
        Assert.DoesNotContain(SearchLookup.Buildings().Rows.Cast<System.Data.DataRow>(), r => (long)r["id"] == id);
        Assert.Equal(4L, Id("SELECT COUNT(*) FROM units WHERE building_id=$id", new SqliteParameter("$id", id)));
    }

    [Fact]
    public void DeletePermanentlyAsksThenRemovesUnitsChargesAndFilesAfterABackup()
    {
        var id = Building("Braće Ribnikar 8");
        var source = NewFile("polisa.pdf", "polisa");
        var stored = FileStorageService.CopyIntoStorage(source, "Documents", id);
        // A second stored copy, under a different folder id, is referenced only by a document
        // version. This shows that version files are removed as well.
        var older = FileStorageService.CopyIntoStorage(source, "Documents", id + 100);
        var doc = Database.Execute("INSERT INTO documents(building_id,title,file_path) VALUES($b,'Polisa',$p)", new SqliteParameter("$b", id), new SqliteParameter("$p", stored));
        Database.Execute("INSERT INTO document_versions(document_id,version_no,file_name,file_path) VALUES($d,1,'polisa.pdf',$p)", new SqliteParameter("$d", doc), new SqliteParameter("$p", older));
        var view = Show(new BuildingCenterView(id));
        string Counts() => Convert.ToString(Database.Scalar("SELECT (SELECT COUNT(*) FROM buildings WHERE id=$id)||'/'||(SELECT COUNT(*) FROM units WHERE building_id=$id)||'/'||(SELECT COUNT(*) FROM charges WHERE building_id=$id)", new SqliteParameter("$id", id)))!;
        // Answering No to the confirmation must leave the building, its 4 units and its 6 charges.
        EditBuilding(view, f => Press(f, "Trajno obriši", "No"));
        Assert.Equal("1/4/6", Counts());
        EditBuilding(view, f => Press(f, "Trajno obriši"));
        Assert.Equal("0/0/0", Counts());
        Assert.False(File.Exists(stored) || File.Exists(older));
        // A safety backup is made before deletion; its name contains pre_delete and the start of
        // the building name.
        Assert.Single(Directory.GetFiles(Path.Combine(Database.DataDirectory, "Backups", "Safety"), "*pre_delete_Bra*.zip"));
        // After deletion, the selection has moved off the deleted building.
        Assert.NotEqual("Braće Ribnikar 8", SelectedName(view));
    }

    [Fact]
    public void UnitAddedInUnitsViewShowsItsReferenceCodeAndADuplicateCodeIsRefused()
    {
        var view = Show(new UnitsView());
        var texts = new List<string>();
        // Adds a unit with a number and a reference code. texts collects any message shown on
        // save, so an empty list means the unit was accepted.
        void Add(string number, string code) => WithDialogs(() => ButtonNamed(view, "Novi poseban deo").PerformClick(), f =>
        {
            var boxes = All<TextBox>(f).ToList(); boxes[0].Text = number; boxes[1].Text = code;
            texts = Press(f, "Sačuvaj", "OK");
            f.Close();
        });
        Add("Stan 9", "9A");
        Assert.Empty(texts);
        Assert.Contains(Find<DataGridView>(view).Rows.Cast<DataGridViewRow>(), r => (string)r.Cells["Broj"].Value == "Stan 9" && (string)r.Cells["Poziv na broj"].Value == "9A");
        // "9a" differs from "9A" only in letter case and is still refused as a duplicate reference
        // code.
        Add("Stan 10", "9a");
        Assert.Contains(texts, t => t.StartsWith("Provera podataka"));
        Assert.Equal(0L, Id("SELECT COUNT(*) FROM units WHERE number='Stan 10'"));
    }

    [Fact]
    public void OwnerAddedWithoutAnEndDateStaysCurrent_AndEditingItsShareKeepsItOpenEnded()
    {
        var view = Show(new UnitsView()); var grid = Find<DataGridView>(view);
        long unit = Unit("Lokal 1"), petar = Id("SELECT id FROM persons WHERE full_name='Petar Petrović'");
        string Ownership() => Convert.ToString(Database.Scalar("SELECT share||'|'||COALESCE(valid_to,'-') FROM ownerships WHERE unit_id=$u AND person_id=$p", new SqliteParameter("$u", unit), new SqliteParameter("$p", petar)))!;
        Pick(grid, unit);
        WithDialogs(() => ButtonNamed(view, "Izmeni").PerformClick(), f =>
        {
            Tab(f, 1); var owners = All<DataGridView>(f).Last();
            // Links Petar with a share of 50 through the owner dialog, leaving the end date empty.
            WithDialogs(() => ButtonNamed(f, "Dodaj vlasnika").PerformClick(), o => { Find<SearchLookup>(o).SelectedId = petar; Find<NumericUpDown>(o).Value = 50; ButtonNamed(o, "Sačuvaj").PerformClick(); });
            // Reads back as "50.0|-": the stored share and no end date.
            Assert.Equal("50.0|-", Ownership());
            Pick(owners, r => (string)r.Cells[1].Value == "Petar Petrović");
            // Changing the share to 40 must keep valid_to empty rather than close the link.
            WithDialogs(() => ButtonNamed(f, "Izmeni vezu").PerformClick(), o => { Find<NumericUpDown>(o).Value = 40; ButtonNamed(o, "Sačuvaj").PerformClick(); });
            f.Close();
        });
        Assert.Equal("40.0|-", Ownership());
        // After a refresh, the units grid lists Petar among the owners of the unit.
        ButtonNamed(view, "Osveži").PerformClick();
        Assert.Contains("Petar Petrović", (string)grid.Rows.Cast<DataGridViewRow>().Single(r => (long)r.Cells["id"].Value == unit).Cells["Vlasnik"].Value);
    }
}
