/*
 * Startup sequence: a valid installed license or a successful activation is required, then the
 * database is initialized with safety backups, a due scheduled backup is attempted, and the login
 * form runs.
 */
using eZajednica.Forms;
using eZajednica.Licensing;
using eZajednica.Services;

namespace eZajednica;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        
        if (!LicenseManager.ValidateInstalled().IsValid)
        {
            using var activation = new ActivationForm();
            // Cancelling the dialog, or closing it without an activated license, ends the process
            // before the database is touched.
            if (activation.ShowDialog() != DialogResult.OK || !activation.LicenseActivated)
                return;
        }

        DatabaseSafetyService.InitializeSafely();
        
        try { BackupService.RunScheduledBackupIfDue(); }
        catch { /* pokušava se sledeći put; korisnik može ručno raditi backup */ }
        Application.Run(new LoginForm());
    }
}
