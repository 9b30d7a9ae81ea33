/*
 * Exercises the users and settings views by clicking their buttons and filling their dialogs, then
 * checks the effects in the database and on disk. User renders a user's row as password|full
 * name|active flag, with the stored hash swapped for a fixed label when it verifies against the
 * test password, so one string comparison covers all three. The tests cover required fields and
 * keeping the password on edit, settings that load again with the SMTP password stored encrypted,
 * an immediate backup into a chosen folder, and a test mail sent to a local SMTP server started by
 * StartSmtp.
 */
using System.IO.Compression;
using eZajednica.Data;
using eZajednica.Forms;
using eZajednica.Services;
using Xunit;

namespace eZajednica.Tests;

public class UsersAndSettingsTests : TestBase
{
    static string User(string name)
    {
        // Rows[0] throws for an unknown username, so callers must pass a user that already exists.
        var r = Database.Query("SELECT password_hash,full_name,is_active FROM users WHERE username=$u", new Microsoft.Data.Sqlite.SqliteParameter("$u", name)).Rows[0];
        return $"{(Database.VerifyPassword("tajna123", (string)r[0]) ? "heš(tajna123)" : r[0])}|{r[1]}|{r[2]}"; // stored as a hash, never as typed
    }

    [Fact]
    public void NewUserNeedsAllFieldsEditKeepsPasswordAndToggleDeactivates()
    {
        var view = Show(new UsersView()); var grid = Find<DataGridView>(view);
        // Opens the user form with the given button, types a fixed username plus the given name
        // and password, saves, and returns the messages the save raised.
        List<string> Fill(string button, string name, string password)
        {
            var messages = new List<string>();
            WithDialogs(ButtonNamed(view, button).PerformClick, f =>
            {
                var boxes = All<TextBox>(f).ToList(); // korisničko ime, ime i prezime, lozinka
                boxes[0].Text = "pera"; boxes[1].Text = name; boxes[2].Text = password;
                messages = WithDialogs(ButtonNamed(f, "Sačuvaj").PerformClick); // a refusal keeps the form open
                // Without this close, a refused form would stay modal and the dialog handler would
                // never return.
                if (messages.Count > 0) f.Close();
            });
            return messages;
        }
        Assert.Contains("Popunite obavezna polja.", Assert.Single(Fill("Novi korisnik", "Pera Perić", "")));
        // A full name of only a space is treated as missing.
        Assert.Contains("Popunite obavezna polja.", Assert.Single(Fill("Novi korisnik", " ", "tajna123")));
        Assert.Empty(Fill("Novi korisnik", "Pera Perić", "tajna123"));
        Assert.Equal("heš(tajna123)|Pera Perić|1", User("pera"));

        bool Pera(DataGridViewRow r) => (string)r.Cells["Korisničko ime"].Value == "pera";
        Pick(grid, Pera);
        // Saving an edit with an empty password keeps the existing hash, as the next assertion
        // shows.
        Assert.Empty(Fill("Izmeni", "Petar Perić", ""));
        Assert.Equal("heš(tajna123)|Petar Perić|1", User("pera"));
        // The toggle must both store is_active as 0 and show the row as Ne in the grid.
        Pick(grid, Pera); ButtonNamed(view, "Aktivan/Neaktivan").PerformClick();
        Assert.Equal("heš(tajna123)|Petar Perić|0", User("pera"));
        Assert.Equal("Ne", grid.Rows.Cast<DataGridViewRow>().First(Pera).Cells["Aktivan"].Value);
    }

    [Fact]
    public void SavedSettingsLoadAgainWithSmtpPasswordEncrypted()
    {
        var view = Show(new SettingsView());
        Field<TextBox>(view, "Naziv firme").Text = "TorraNex DOO"; Field<TextBox>(view, "SMTP host *").Text = "smtp.example.rs";
        Field<NumericUpDown>(view, "Port").Value = 465; Field<TextBox>(view, "Korisničko ime").Text = "uprava"; Field<TextBox>(view, "Lozinka").Text = "s3cret!";
        Assert.Equal(": Podešavanja su sačuvana.", Dialogs(ButtonNamed(view, "Sačuvaj sva podešavanja").PerformClick));
        // Only the stored setting is checked, and only that it no longer contains the plain
        // password.
        Assert.DoesNotContain("s3cret", SystemSettingsService.Get("smtp_password"));

        // This second view is never shown, so its constructor must already load the saved values
        // into these fields.
        var again = new SettingsView();
        Assert.Equal(["TorraNex DOO", "smtp.example.rs", "uprava", "s3cret!"], new[] { "Naziv firme", "SMTP host *", "Korisničko ime", "Lozinka" }.Select(l => Field<TextBox>(again, l).Text));
        Assert.Equal(465, Field<NumericUpDown>(again, "Port").Value);
    }

    [Fact]
    public void BackupNowWritesZipIntoTheChosenFolder()
    {
        // Tab index 2 is selected first. The expected text shows that the button saves settings
        // before it reports the backup path inside the folder.
        var view = Show(new SettingsView()); Find<TabControl>(view).SelectedIndex = 2;
        var folder = Path.Combine(DataHome, "kopije");
        Field<FlowLayoutPanel>(view, "Backup folder").Controls[0].Text = folder; // the path field that 'Izaberi...' fills
        Assert.StartsWith(": Podešavanja su sačuvana.\n: Backup je kreiran:\n" + folder, Dialogs(ButtonNamed(view, "Napravi backup odmah").PerformClick));
        // Exactly one zip may exist in the folder, and it must contain the database file.
        using var zip = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(folder, "*.zip")));
        Assert.Contains(zip.Entries, e => e.FullName == "ezajednica.db");
    }

    [Fact]
    public void TestMailReachesLocalSmtpServer()
    {
        var (server, port, output) = StartSmtp();
        using var _ = server;
        var view = Show(new SettingsView()); Find<TabControl>(view).SelectedIndex = 1;
        // Host and port point at the local server, and Zaštita is cleared before sending.
        Field<TextBox>(view, "SMTP host *").Text = "127.0.0.1"; Field<NumericUpDown>(view, "Port").Value = port; Field<CheckBox>(view, "Zaštita").Checked = false;
        Field<TextBox>(view, "Pošiljalac email *").Text = "uprava@example.rs"; Field<FlowLayoutPanel>(view, "Test primalac").Controls[0].Text = "stanar@example.rs";
        string shown;
        try { shown = Dialogs(ButtonNamed(view, "Testiraj slanje").PerformClick); }
        finally { server.Kill(); server.WaitForExit(); }
        Assert.Equal(": Podešavanja su sačuvana.\n: Test poruka je poslata.", shown);
        // The From header carries a fixed display name alongside the configured sender.
        Assert.Contains("From: \"eZajednica\" <uprava@example.rs>", output.Result);
        Assert.Contains("To: stanar@example.rs", output.Result);
    }
}
