/*
 * Covers the licence checks and the login window. Without an installed licence, validation fails,
 * adding a building is refused with a message, and the licence view reports the missing licence
 * and opens activation. One test starts a local Python licence server on a free port and points
 * the test assembly's config at it; a refused key must leave the activation form open. The login
 * test checks that passwords are kept only as hashes and that only an active user with the right
 * password reaches the main window.
 */
using System.Configuration;
using System.Diagnostics;
using eZajednica.Data;
using eZajednica.Forms;
using eZajednica.Licensing;
using eZajednica.Services;
using Xunit;

namespace eZajednica.Tests;

public class LicenseAndLoginTests : TestBase
{
    [Fact]
    public void WithoutLicenceNothingIsValidAndNoBuildingCanBeAdded()
    {
        Assert.False(LicenseManager.ValidateInstalled().IsValid);
        using var owner = new Form();
        // The refusal comes back as false and is explained in a dialog, which WithDialogs
        // collects.
        var texts = WithDialogs(() => Assert.False(LicensePolicy.CanAddBuilding(owner, true)));
        Assert.Contains(texts, t => t.Contains("Licenca nije važeća"));
    }

    [Fact]
    public void LicenceViewShowsTheStateAndStartsActivation()
    {
        var view = Show(new LicenseStatusView());
        Assert.Contains("Nije važeća", AllText(view)); Assert.Contains("Licenca nije instalirana.", AllText(view));
        Assert.Contains(WithDialogs(() => ButtonNamed(view, "Aktiviraj licencu").PerformClick()), t => t.StartsWith("Aktivacija licence"));
    }

    [Fact]
    public void ActivationIsRefusedByTheStandInServerAndTheDialogStays()
    {
        var port = FreePort();
        var script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/license-server/license_server.py"));
        // The process is started before the try so the finally kills it even when the config step
        // fails.
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port}") { UseShellExecute = false })!;
        try
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None); // the test dll's .config
            // The URL is saved to the config file before the activation form is created, so
            // activation reads the local server's address.
            config.AppSettings.Settings.Remove("license_server_url"); config.AppSettings.Settings.Add("license_server_url", $"http://127.0.0.1:{port}"); config.Save();
            // Waits until the server accepts connections, since the new process needs time to
            // start listening.
            AwaitPort(port);

            using var form = new ActivationForm(); form.Show(); Find<TextBox>(form).Text = "ABCD-1234";
            var texts = WithDialogs(() => ButtonNamed(form, "Aktiviraj").PerformClick());
            Assert.Contains(texts, t => t.Contains("nije prihvaćen"));
            // A refused key must keep the form visible for another try and must not install a
            // licence.
            Assert.False(form.LicenseActivated); Assert.True(form.Visible); Assert.False(LicenseManager.ValidateInstalled().IsValid);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void LoginAcceptsAnActiveUserWithItsPasswordOnly()
    {
        // The user is inactive and its password is plain text; both matter to the checks that
        // follow.
        Database.Execute("INSERT INTO users(username,password_hash,full_name,role,is_active) VALUES('pera','pera123','Pera Perić','Asistent',0)");
        DatabaseSafetyService.InitializeSafely(); // the next start keeps only hashes, the built-in admin's too
        Assert.Equal(0L, Id("SELECT COUNT(*) FROM users WHERE password_hash IN ('admin123','pera123')"));
        Session.UserName = Session.FullName = Session.Role = "";
        var login = new LoginForm(); login.Show();
        List<string> LogIn(string user, string password) { var boxes = All<TextBox>(login).ToList(); boxes[0].Text = user; boxes[1].Text = password; return WithDialogs(() => ButtonNamed(login, "Prijava").PerformClick()); }
        // A wrong password and an inactive account give the same single message, so the reply does
        // not tell which one failed.
        Assert.All(new[] { LogIn("admin", "pogresna"), LogIn("pera", "pera123") }, m => Assert.Contains("Pogrešno korisničko ime ili lozinka", Assert.Single(m)));
        Assert.True(login.Visible); Assert.Equal("", Session.UserName);

        Assert.Empty(LogIn("admin", "admin123"));
        var main = Application.OpenForms.OfType<MainForm>().Single();
        Assert.Equal(("admin", "Administrator", "Administrator"), (Session.UserName, Session.FullName, Session.Role));
        Assert.False(login.Visible);
        // Closing the main window also disposes the hidden login form.
        main.Close(); Assert.True(login.IsDisposed);
    }
}
