/*
 * Checks a configured HTTPS address for a JSON update manifest and, if the manifest's version is
 * newer than the running assembly, asks the user whether to install it. On confirmation it takes a
 * database backup, copies the updater executable into a fresh temporary folder and starts it
 * elevated with command-line arguments describing the package. It then shuts this application
 * down. CheckAndPromptAsync drives the flow, calling CheckAsync and then StartUpdaterAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;
using System.IO.Compression;

namespace eZajednica.Services;

public static class UpdateService
{
    /// <summary>
    /// One shared client for every request; the five-minute timeout bounds how long the manifest
    /// download can block.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so any valid manifest version then
    /// counts as newer.
    /// </summary>
    public static Version CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    public static async Task<UpdateManifest?> CheckAsync(CancellationToken cancellationToken = default)
    {
        var url = SystemSettingsService.Get("update_url", "").Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException("URL za proveru ažuriranja nije podešen.");
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("URL za ažuriranje mora biti ispravna HTTPS adresa.");
        }

        // Matching is case-insensitive, so JSON keys like "version" or "packageUrl" bind to the
        // manifest's properties.
        var manifest = await Client.GetFromJsonAsync<UpdateManifest>(
            uri,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            cancellationToken);

        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.PackageUrl))
        {
            throw new InvalidDataException("Manifest ažuriranja nije ispravan.");
        }

        if (!Version.TryParse(manifest.Version, out var latest))
        {
            throw new InvalidDataException("Verzija u manifestu nije ispravna.");
        }

        return latest > CurrentVersion ? manifest : null;
    }

    public static Task StartUpdaterAsync(UpdateManifest manifest, IWin32Window owner)
    {
        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageUri) ||
            packageUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Adresa paketa mora biti HTTPS.");
        }

        // Only the length of 64 characters is checked here; the value is passed unchanged to the
        // updater.
        if (string.IsNullOrWhiteSpace(manifest.Sha256) || manifest.Sha256.Length != 64)
        {
            throw new InvalidDataException("Manifest mora sadržati SHA-256 hash paketa.");
        }

        // The backup is made before the updater starts so that its path can be handed over through
        // --db-backup.
        var preUpdateBackupPath = DatabaseSafetyService.CreatePreUpdateBackup(manifest.Version);

        var appDirectory = AppContext.BaseDirectory;
        var sourceUpdater = Path.Combine(appDirectory, "eZajednica.Updater.exe");
        if (!File.Exists(sourceUpdater))
        {
            throw new FileNotFoundException("eZajednica.Updater.exe nije pronađen uz aplikaciju.", sourceUpdater);
        }

        // A new GUID-named folder per run keeps the copied updater apart from earlier runs.
        var tempRoot = Path.Combine(
            Path.GetTempPath(),
            "TorraNex",
            "eZajednicaUpdater",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);

        var runnerPath = Path.Combine(tempRoot, "eZajednica.Updater.exe");
        // The updater runs from this copy, not from the application folder it will overwrite.
        File.Copy(sourceUpdater, runnerPath, true);

        var exePath = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Path.Combine(appDirectory, "eZajednica.exe");
        // The target folder has any trailing separator trimmed because a backslash directly before
        // the closing quote would escape that quote under Windows argument parsing.
        var arguments =
            $"--pid {Environment.ProcessId} --target {Quote(appDirectory.TrimEnd(Path.DirectorySeparatorChar))} " +
            $"--exe {Quote(Path.GetFileName(exePath))} --version {Quote(manifest.Version)} " +
            $"--db-backup {Quote(preUpdateBackupPath)} " +
            $"--package-url {Quote(manifest.PackageUrl)} --sha256 {Quote(manifest.Sha256)}";

        // ShellExecute with the "runas" verb asks Windows to start the updater elevated.
        var startInfo = new System.Diagnostics.ProcessStartInfo(runnerPath, arguments)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = tempRoot
        };

        System.Diagnostics.Process.Start(startInfo);

        if (owner is Form ownerForm)
        {
            ownerForm.Hide();
            // The form is hidden at once, but closing and exiting are queued on its message loop
            // rather than done inside this call.
            ownerForm.BeginInvoke(new Action(() =>
            {
                ownerForm.Close();
                Application.Exit();
            }));
        }
        else
        {
            Application.Exit();
        }

        return Task.CompletedTask;
    }

    public static async Task CheckAndPromptAsync(IWin32Window owner, bool silentWhenCurrent)
    {
        try
        {
            var manifest = await CheckAsync();
            if (manifest is null)
            {
                if (!silentWhenCurrent)
                {
                    MessageBox.Show(owner, "Koristite najnoviju verziju programa.", "Ažuriranje",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return;
            }

            var message = $"Dostupna je verzija {manifest.Version}.\n\n{manifest.Notes}\n\n" +
                          "Pre instalacije biće automatski napravljena sigurnosna kopija SQLite baze.";
            // Mandatory updates use OK/Cancel instead of Yes/No, so the check below must match the
            // button set that was shown.
            var buttons = manifest.Mandatory ? MessageBoxButtons.OKCancel : MessageBoxButtons.YesNo;
            var result = MessageBox.Show(
                owner,
                message,
                manifest.Mandatory ? "Obavezno ažuriranje" : "Dostupno ažuriranje",
                buttons,
                MessageBoxIcon.Information);

            var confirmed = manifest.Mandatory
                ? result == DialogResult.OK
                : result == DialogResult.Yes;

            if (!confirmed)
            {
                return;
            }

            await StartUpdaterAsync(manifest, owner);
        }
        catch (Exception ex)
        {
            // The same flag also silences errors, so background checks fail without any dialog.
            if (!silentWhenCurrent)
            {
                MessageBox.Show(owner, ex.Message, "Ažuriranje nije uspelo", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Wraps a value in double quotes and backslash-escapes embedded quotes so each argument stays
    /// a single token.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
