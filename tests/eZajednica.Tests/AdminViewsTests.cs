/*
 * UI tests for the administration views: financial audit, email centre, backups and role
 * permissions. Each test drives a view through its controls, then checks the rows the action wrote
 * to the database. TestBase helpers find controls, press buttons and collect the texts of any
 * dialogs that appear.
 */
using System.IO.Compression;
using eZajednica.Data;
using eZajednica.Forms;
using eZajednica.Services;
using Xunit;

namespace eZajednica.Tests;

public class AdminViewsTests : TestBase
{
    /// <summary>
    /// Picks the third template (a debt reminder), types the recipients into the only single-line
    /// text box and presses send. It returns the texts of any dialogs shown.
    /// </summary>
    static List<string> Send(string to)
    {
        var view = new EmailCenterView();
        Find<ComboBox>(view).SelectedIndex = 2; // "Opomena za dugovanje"
        Find<TextBox>(view, t => !t.Multiline).Text = to;
        return WithDialogs(() => ButtonNamed(view, "Pošalji").PerformClick());
    }

    /// <summary>
    /// Builds "status|error|sent_by" from the newest email_history row. COALESCE turns a missing
    /// error into an empty part, so a success reads like "Poslato||admin".
    /// </summary>
    static string LastEmailStatus() => Convert.ToString(Database.Scalar("SELECT status||'|'||COALESCE(error,'')||'|'||sent_by FROM email_history ORDER BY id DESC LIMIT 1"))!;

    [Fact]
    public void FinancialAuditShowsWhatTheTriggersWroteNewestFirst()
    {
        // Reversing the oldest payment makes the newest audit row an UPDATE of that payment with
        // "reversed":1 among its new values. The grid lists newest first, so that row is at the
        // top.
        Database.Execute("UPDATE payments SET is_reversed=1 WHERE id=(SELECT MIN(id) FROM payments)");
        var first = Find<DataGridView>(Show(new FinancialAuditView())).Rows[0];
        Assert.Equal(("Payment", "UPDATE"), (first.Cells["Entitet"].Value, first.Cells["Operacija"].Value));
        Assert.Contains("\"reversed\":1", Convert.ToString(first.Cells["Nove vrednosti"].Value));
    }

    [Fact]
    public void EmailFromTemplateReachesLocalSmtpServerAndIsLogged()
    {
        var (server, port, output) = StartSmtp();
        using var _ = server;
        // Points the SMTP settings at the local test server on its port, without SSL.
        SystemSettingsService.Set("smtp_host", "127.0.0.1"); SystemSettingsService.Set("smtp_port", port.ToString());
        SystemSettingsService.Set("smtp_ssl", "0"); SystemSettingsService.Set("smtp_from", "uprava@example.rs");

        var shown = Send("marko@example.rs; jelena@example.rs");
        // The server is stopped and awaited before its captured output is read.
        server.Kill(); server.WaitForExit();
        Assert.DoesNotContain("Greška", string.Join("\n", shown));
        // Recipients typed with ';' appear comma-separated in the To header.
        Assert.Contains("To: marko@example.rs, jelena@example.rs", output.Result);
        Assert.Contains("Subject: Opomena za neizmirene obaveze", output.Result);
        Assert.Equal("Poslato||admin", LastEmailStatus());
    }

    [Fact]
    public void EmailWithoutSmtpHostIsShownAndLoggedAsError()
    {
        // With no SMTP host set, exactly one dialog is shown and it begins with "Greška:". The
        // failure is still logged, together with its reason.
        Assert.StartsWith("Greška:", Assert.Single(Send("marko@example.rs")));
        Assert.Equal("Greška|SMTP nije podešen.|admin", LastEmailStatus());
    }

    [Fact]
    public void BackupCentreMakesZipHoldingDatabase()
    {
        var view = new BackupCenterView();
        Assert.Single(WithDialogs(() => ButtonNamed(view, "Napravi backup").PerformClick()));
        var path = Convert.ToString(Database.Scalar("SELECT file_path FROM backup_history WHERE status='Uspešno' ORDER BY id DESC LIMIT 1"))!;
        using var zip = ZipFile.OpenRead(path);
        Assert.Contains(zip.Entries, e => e.FullName == "ezajednica.db");
        Assert.Equal(path, Find<DataGridView>(view).Rows[0].Cells["Fajl"].Value);
    }

    [Fact]
    public void ScheduledBackupIsMadeOnceADay()
    {
        // While backups are not enabled, nothing is written. Once they are enabled, two calls in a
        // row still give only one successful backup.
        BackupService.RunScheduledBackupIfDue();
        Assert.Equal(0L, Id("SELECT COUNT(*) FROM backup_history"));
        SystemSettingsService.Set("backup_enabled", "1");
        BackupService.RunScheduledBackupIfDue();
        BackupService.RunScheduledBackupIfDue();
        Assert.Equal(1L, Id("SELECT COUNT(*) FROM backup_history WHERE status='Uspešno'"));
    }

    [Fact]
    public void PermissionTakenFromRoleHidesItsMenuItem()
    {
        var view = Show(new PermissionsView());
        Find<ComboBox>(view).Text = "Asistent";
        var grid = Find<DataGridView>(view);
        // Takes the view right for the Email module away from the Asistent role before saving.
        grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Modul"].Value == "Email").Cells["Pregled"].Value = false;
        WithDialogs(() => ButtonNamed(view, "Sačuvaj").PerformClick());

        Session.Role = "Asistent";
        Assert.False(PermissionService.Can("Email"));
        Assert.True(PermissionService.Can("Suppliers"));
        Assert.False(PermissionService.Can("Suppliers", "Edit"));
        var main = new MainForm(); main.Show();
        // Opening the "records" group shows its menu buttons, so their visibility can be checked.
        Find<Button>(main, b => Equals(b.Tag, "records")).PerformClick();
        Assert.False(Find<Button>(main, b => Equals(b.Tag, "Email centar")).Visible);
        Assert.True(Find<Button>(main, b => Equals(b.Tag, "Dobavljači")).Visible);
    }
}
