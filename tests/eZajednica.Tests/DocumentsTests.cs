/*
 * UI tests for the document centre. They cover storing a file as versions, restoring an older
 * version and opening the centre on a search result. They also check required fields, the search
 * and category filters, and opening a stored file with the system opener. CurrentFile reads the
 * file path a documents row points to now, which the tests compare with document_versions rows.
 */
using eZajednica.Data;
using eZajednica.Forms;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class DocumentsTests : TestBase
{
    static string CurrentFile(long id) => (string)Database.Scalar("SELECT file_path FROM documents WHERE id=$id", new SqliteParameter("$id", id))!;

    [Fact]
    public void Document_IsStoredAsVersionOne_GetsANewVersion_AndAnOldOneRestored()
    {
        string first = NewFile("ugovor.pdf", "prva"), second = NewFile("ugovor-aneks.pdf", "druga");
        var v = Show(new DocumentCenterView()); var grid = Find<DataGridView>(v);
        WithDialogs(() => ButtonNamed(v, "Novi dokument").PerformClick(), f =>
        {
            Field<TextBox>(f, "Naziv *").Text = "Ugovor o održavanju"; Field<ComboBox>(f, "Kategorija").Text = "Ugovor";
            WithDialogs(() => ButtonNamed(f, "Izaberi fajl").PerformClick(), d => PickFile(d, first));
            ButtonNamed(f, "Sačuvaj").PerformClick();
        });
        long id = Id("SELECT id FROM documents WHERE title='Ugovor o održavanju' AND category='Ugovor'");
        string stored = CurrentFile(id);
        // The first file is copied into Documents/<id> under the data directory and recorded as
        // version 1 with its original name.
        Assert.Equal(Path.Combine(Database.DataDirectory, "Documents", id.ToString()), Path.GetDirectoryName(stored));
        Assert.Equal("prva", File.ReadAllText(stored));
        Assert.Equal($"1|ugovor.pdf|{stored}", Database.Scalar("SELECT group_concat(version_no||'|'||file_name||'|'||file_path) FROM document_versions WHERE document_id=$id", new SqliteParameter("$id", id)));

        Pick(grid, id);
        // A new version changes the document's current file to the one recorded as version 2.
        WithDialogs(() => ButtonNamed(v, "Nova verzija").PerformClick(), d => PickFile(d, second));
        Assert.Equal("druga", File.ReadAllText(CurrentFile(id)));
        Assert.Equal(CurrentFile(id), Database.Scalar("SELECT file_path FROM document_versions WHERE document_id=$id AND version_no=2", new SqliteParameter("$id", id)));

        Pick(grid, id);
        WithDialogs(() => ButtonNamed(v, "Istorija verzija").PerformClick(), h =>
        {
            // Restoring version 1 from the history dialog points the document back at the first
            // stored file, and the grid's Putanja column shows it.
            Pick(Find<DataGridView>(h), Id("SELECT id FROM document_versions WHERE document_id=$id AND version_no=1", new SqliteParameter("$id", id)));
            WithDialogs(() => ButtonNamed(h, "Vrati kao aktuelnu").PerformClick());
            h.Close();
        });
        Assert.Equal(stored, CurrentFile(id));
        Assert.Equal(stored, grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToInt64(r.Cells["id"].Value) == id).Cells["Putanja"].Value);

        // Another file chosen while editing the document is a new version too.
        string third = NewFile("ugovor-2027.pdf", "treća");
        Pick(grid, id);
        // Choosing another file while editing also records a version, here number 3.
        WithDialogs(() => ButtonNamed(v, "Izmeni").PerformClick(), f => { WithDialogs(() => ButtonNamed(f, "Izaberi fajl").PerformClick(), d => PickFile(d, third)); ButtonNamed(f, "Sačuvaj").PerformClick(); });
        Assert.Equal("treća", File.ReadAllText(CurrentFile(id)));
        Assert.Equal($"3|ugovor-2027.pdf|{CurrentFile(id)}", Database.Scalar("SELECT version_no||'|'||file_name||'|'||file_path FROM document_versions WHERE document_id=$id AND version_no=3", new SqliteParameter("$id", id)));
    }

    /// <summary>
    /// Opening with id 3 selects that row.
    /// </summary>
    [Fact]
    public void CentreOpenedForASearchResult_SelectsThatDocument()
        => Assert.Equal(3L, Ui.SelectedId(Find<DataGridView>(Show(new DocumentCenterView(3)))));

    [Fact]
    public void NewDocument_NeedsATitleAndAnExistingFile()
    {
        // The form is shown modally, and save is pressed twice inside it. The first attempt is
        // blank; the second has a title and a path to a file that does not exist.
        using var form = new DocumentForm();
        var refusals = new List<string>();
        WithDialogs(() => form.ShowDialog(), f =>
        {
            refusals.AddRange(WithDialogs(() => ButtonNamed(f, "Sačuvaj").PerformClick()));
            Field<TextBox>(f, "Naziv *").Text = "Zapisnik"; Find<TextBox>(Field<FlowLayoutPanel>(f, "Fajl *")).Text = Path.Combine(DataHome, "nema.pdf");
            refusals.AddRange(WithDialogs(() => ButtonNamed(f, "Sačuvaj").PerformClick()));
            f.Close();
        });
        // Both attempts are refused with their own messages, and no document is added to the four
        // already there.
        Assert.Equal(2, refusals.Count);
        Assert.Contains("Naziv dokumenta je obavezan.", refusals[0]); Assert.Contains("Izaberite postojeći fajl.", refusals[1]);
        Assert.Equal(4L, Id("SELECT COUNT(*) FROM documents"));
    }

    [Fact]
    public void Search_AndCategory_FilterTheList()
    {
        // Adds an offer document for building 2, so that filters by title, building and category
        // can be told apart.
        Database.Execute("INSERT INTO documents(building_id,title,category,file_path) VALUES(2,'Ponuda za fasadu','Ponuda','x.pdf')");
        var v = Show(new DocumentCenterView()); var grid = Find<DataGridView>(v);
        string Titles() => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Naziv"].Value).OrderBy(x => x));
        Find<TextBox>(v).Text = "polisa";
        Assert.Equal("Polisa osiguranja", Titles());
        // "Milana" is in no title; it finds the documents of Milana Tepića 20, so the search also
        // covers the building name.
        Find<TextBox>(v).Text = "Milana";
        Assert.Equal("Kućni red,Ponuda za fasadu", Titles());
        Find<ComboBox>(v).Text = "Ponuda";
        Assert.Equal("Ponuda za fasadu", Titles());
        // The search and category filters apply together, so "polisa" within Ponuda gives nothing.
        Find<TextBox>(v).Text = "polisa";
        Assert.Equal("", Titles());
    }

    [Fact]
    public void OpenFile_HandsTheStoredFileToXdgOpen_AndAMissingFileIsReported()
    {
        var bin = Directory.CreateDirectory(Path.Combine(DataHome, "bin")).FullName; var log = Path.Combine(DataHome, "opened.log");
        // A script named xdg-open, placed first on PATH, appends its first argument to a log file
        // instead of opening anything.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open"))!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is put back in finally, so later tests see the original value.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var stored = eZajednica.Services.FileStorageService.CopyIntoStorage(NewFile("kucni red.pdf", "pravila"), "Documents", 1);
            Database.Execute("UPDATE documents SET file_path=$p WHERE id=1", new SqliteParameter("$p", stored));
            var v = Show(new DocumentCenterView()); var grid = Find<DataGridView>(v);
            Pick(grid, 1);
            // An empty dialog text means that opening the file showed no message.
            Assert.Equal("", Dialogs(() => ButtonNamed(v, "Otvori fajl").PerformClick()));
            // The opener runs separately, so the log is polled for up to 50 × 100 ms = 5 s.
            for (var i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
            Assert.Equal(stored, File.ReadAllText(log).Trim());
            Pick(grid, 2);
            // Document 2 points at a file that is not on disk, and this is reported instead of
            // opened.
            Assert.Equal("Dokument: Fajl nije pronađen na sačuvanoj lokaciji.", Dialogs(() => ButtonNamed(v, "Otvori fajl").PerformClick()));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
