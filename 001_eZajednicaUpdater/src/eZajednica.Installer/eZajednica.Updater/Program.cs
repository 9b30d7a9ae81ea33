/*
 * Replaces the files of an installed program with the contents of a ZIP package and then restarts
 * that program. Main parses the arguments and waits for the process with the given id to exit. It
 * takes the package from a local path or downloads it over HTTPS, checks its SHA-256 against the
 * expected hash, and extracts every file entry over the target folder. Each overwritten file is
 * first moved into a per-run work folder. The list of touched paths is shared by the extraction
 * loop and the catch block, which puts the previous files back if any step throws.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace eZajednica.Updater;

internal static class Program
{
    [STAThread]
    internal static void Main(string[] args)
    {
        Arguments? a = null;
        // One entry per extracted file, in extraction order. Saved is the work-folder copy of the
        // file it overwrote, or null when the file is new, so rollback knows whether to restore or
        // only delete.
        var replaced = new List<(string Path, string? Saved)>();
        // The GUID in "N" format gives a fresh folder on every run, so copies saved by an earlier
        // failed run are not overwritten.
        var work = Path.Combine(Path.GetTempPath(), "TorraNex", "eZajednicaUpdater", "work_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            a = Arguments.Parse(args);
            // Program mora biti zatvoren pre zamene fajlova (HasExited, jer Mono WaitForExit ne čeka tuđi proces).
            try { using var running = Process.GetProcessById(a.Pid); while (!running.HasExited) Thread.Sleep(250); }
            catch (ArgumentException) { }

            var package = a.Source;
            // An empty Source means no local package was given, so the package is downloaded into
            // the work folder.
            if (package.Length == 0)
            {
                if (!a.PackageUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Adresa paketa mora biti HTTPS.");
                package = Path.Combine(work, "paket.zip");
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                File.WriteAllBytes(package, client.GetByteArrayAsync(a.PackageUrl).GetAwaiter().GetResult());
            }

            using (var stream = File.OpenRead(package))
            {
                // BitConverter.ToString yields uppercase hex pairs joined by hyphens. Removing the
                // hyphens and comparing case-insensitively accepts the expected hash in either
                // letter case.
                if (!BitConverter.ToString(SHA256.HashData(stream)).Replace("-", "").Equals(a.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHA-256 paketa se ne poklapa sa manifestom.");
            }

            using var zip = ZipFile.OpenRead(package);
            // Entries with an empty Name are directory entries; the folders are still created
            // below from each file's own path.
            foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
            {
                var path = Path.Combine(a.Target, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string? saved = null;
                // The saved copy is named after the running entry count (0, 1, 2, …), which keeps
                // the names unique within this run's folder.
                if (File.Exists(path)) File.Move(path, saved = Path.Combine(work, replaced.Count.ToString()));
                // The entry is recorded before extraction, so a failure inside ExtractToFile still
                // lets rollback remove the half-written file and restore the saved one.
                replaced.Add((path, saved));
                entry.ExtractToFile(path, true);
            }
        }
        catch (Exception ex)
        {
            // Vraćanje zamenjenih fajlova obrnutim redom; novi fajlovi iz paketa se brišu.
            var restored = true;
            // Going in reverse undoes the newest change first. File.Delete does not throw for a
            // missing file, so entries that were never written are handled too; restored turns
            // false if any step fails.
            foreach (var (path, saved) in Enumerable.Reverse(replaced))
            {
                try { File.Delete(path); if (saved != null) File.Move(saved, path); } catch { restored = false; }
            }
            // The work folder is named only when restoration was incomplete, because it then still
            // holds the saved files. The property pattern is also false when a is null because
            // parsing itself failed.
            MessageBox.Show("Ažuriranje nije uspelo:\n" + ex.Message + (restored ? "\n\nPrethodna verzija programa je zadržana."
                : "\n\nPrethodna verzija nije u potpunosti vraćena; sačuvani fajlovi su u: " + work) +
                (a is { DatabaseBackup.Length: > 0 } ? "\nRezervna kopija baze pre ažuriranja: " + a.DatabaseBackup : ""),
                "eZajednica ažuriranje", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Returning here keeps the work folder and skips restarting the program.
            return;
        }

        // A failed cleanup is ignored, since the files are already in place.
        try { Directory.Delete(work, true); } catch { }
        // The program is started from the target folder, with that folder as its working
        // directory.
        Process.Start(new ProcessStartInfo(Path.Combine(a.Target, a.ExeName)) { UseShellExecute = true, WorkingDirectory = a.Target });
    }
}
