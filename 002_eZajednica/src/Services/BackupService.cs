/*
 * Builds full backups as zip archives holding a verified database snapshot and the document
 * storage folder. Each attempt is logged in backup_history. Retention pruning runs after every
 * successful backup. RunScheduledBackupIfDue reads the newest successful history row to decide
 * whether CreateBackup should run again, so the history status strings and the backup file name
 * pattern tie the methods together.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using eZajednica.Data;

namespace eZajednica.Services;

public static class BackupService
{
    /// <summary>
    /// The backup_directory setting wins when it is not blank; otherwise backups go under the data
    /// directory in Backups.
    /// </summary>
    public static string BackupDirectory => SystemSettingsService.Get("backup_directory", "") is var v && !string.IsNullOrWhiteSpace(v) ? v : Path.Combine(Database.DataDirectory, "Backups");

    public static string CreateBackup(string reason = "Ručno")
    {
        Directory.CreateDirectory(BackupDirectory);
        // The millisecond timestamp keeps names distinct between quick repeated backups. The
        // eZajednica_ prefix is the pattern ApplyRetention matches when it prunes.
        var zip = Path.Combine(BackupDirectory, $"eZajednica_{DateTime.Now:yyyyMMdd_HHmmss_fff}.zip");
        // A fresh GUID folder per call keeps concurrent or leftover snapshots apart; the finally
        // block deletes it.
        var tempDir = Path.Combine(Path.GetTempPath(), "TorraNex", "eZajednicaBackup", Guid.NewGuid().ToString("N"));
        var snapshotDb = Path.Combine(tempDir, "ezajednica.db");
        try
        {
            Directory.CreateDirectory(tempDir);
            // VACUUM INTO stvara logički ispravan snimak čak i kada je aktivan WAL režim.
            SqliteConnection.ClearAllPools();
            // Pooled connections are cleared and pooling is off, so this connection is really
            // closed when the using block ends.
            using (var source = new SqliteConnection("Data Source=" + Database.DbPath + ";Foreign Keys=True;Pooling=False;Default Timeout=30"))
            {
                source.Open();
                using (var busy = source.CreateCommand()) { busy.CommandText = "PRAGMA busy_timeout=30000;"; busy.ExecuteNonQuery(); }
                // A passive checkpoint copies what it can from the WAL without waiting on other
                // connections; VACUUM INTO still reads the full committed state.
                using (var checkpoint = source.CreateCommand()) { checkpoint.CommandText = "PRAGMA wal_checkpoint(PASSIVE);"; checkpoint.ExecuteNonQuery(); }
                using var vacuum = source.CreateCommand();
                vacuum.CommandText = "VACUUM INTO $backupPath;";
                vacuum.Parameters.AddWithValue("$backupPath", snapshotDb);
                vacuum.CommandTimeout = 60;
                vacuum.ExecuteNonQuery();
            }

            // A missing or zero-length snapshot counts as a failure and goes to the catch block,
            // which writes the history entry.
            if (!File.Exists(snapshotDb) || new FileInfo(snapshotDb).Length == 0)
                throw new IOException("SQLite nije kreirao privremenu rezervnu kopiju baze.");

            // Potpuna kopija mora proći istu logičku kontrolu kao primarna baza.
            using (var validation = new SqliteConnection("Data Source=" + snapshotDb + ";Mode=ReadOnly;Pooling=False"))
            {
                validation.Open();
                using var integrity = validation.CreateCommand();
                integrity.CommandText = "PRAGMA integrity_check;";
                // integrity_check returns the single row "ok" for a healthy file; otherwise the
                // first reported problem becomes part of the exception text.
                var state = Convert.ToString(integrity.ExecuteScalar());
                if (!string.Equals(state, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Provera integriteta backup baze nije uspela: " + state);
            }

            // The zip holds the database at its root and storage files under Storage/, the layout
            // produced by AddDirectory.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(snapshotDb, "ezajednica.db", CompressionLevel.Optimal);
                var storage = FileStorageService.Root;
                if (Directory.Exists(storage)) AddDirectory(archive, storage, "Storage");
            }
            var size = new FileInfo(zip).Length;
            // The status 'Uspešno' is the exact value RunScheduledBackupIfDue filters on when it
            // finds the last backup time.
            Database.Execute("INSERT INTO backup_history(file_path,created_at,user_name,size_bytes,status) VALUES($p,datetime('now','localtime'),$u,$s,'Uspešno')",
                new SqliteParameter("$p", zip), new SqliteParameter("$u", Session.UserName), new SqliteParameter("$s", size));
            Database.Audit("BACKUP", "Database", null, reason + ": " + zip);
            // Retention runs after the new archive exists, so the new archive is one of the files
            // kept.
            ApplyRetention();
            return zip;
        }
        catch (Exception ex)
        {
            // A partially written archive is removed so that it is not counted by retention or
            // offered as a usable backup.
            try { if (File.Exists(zip)) File.Delete(zip); } catch { }
            // The failure row has size 0 and a status that is not 'Uspešno', so the scheduler
            // still treats a backup as due.
            Database.Execute("INSERT INTO backup_history(file_path,created_at,user_name,size_bytes,status) VALUES($p,datetime('now','localtime'),$u,0,$s)",
                new SqliteParameter("$p", zip), new SqliteParameter("$u", Session.UserName), new SqliteParameter("$s", "Greška: " + ex.Message));
            // The exception is rethrown to the caller; at startup Program swallows it.
            throw;
        }
        finally
        {
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }

    public static void RunScheduledBackupIfDue()
    {
        // Anything other than the stored value "1", including a missing row, disables scheduled
        // backups.
        if (Convert.ToString(Database.Scalar("SELECT value FROM system_settings WHERE key='backup_enabled'")) != "1") return;
        var frequency = Convert.ToString(Database.Scalar("SELECT value FROM system_settings WHERE key='backup_frequency'")) ?? "Daily";
        var last = Convert.ToString(Database.Scalar("SELECT MAX(created_at) FROM backup_history WHERE status='Uspešno'"));
        // If there is no successful backup or the text does not parse, lastDate stays
        // DateTime.MinValue, so a backup is always due.
        DateTime lastDate = DateTime.MinValue; DateTime.TryParse(last, out lastDate);
        // Any frequency other than Weekly or Monthly is treated as daily, which compares calendar
        // days. For example, a last backup yesterday at 23:00 is due today, while a weekly one
        // made six days ago is not.
        var due = frequency == "Weekly" ? lastDate < DateTime.Now.AddDays(-7) : frequency == "Monthly" ? lastDate < DateTime.Now.AddMonths(-1) : lastDate.Date < DateTime.Today;
        if (due) CreateBackup("Automatski");
    }

    private static void ApplyRetention()
    {
        // At least one archive is always kept, even when the setting is 0 or negative.
        var keep = Math.Max(1, SystemSettingsService.GetInt("backup_retention", 30));
        if (!Directory.Exists(BackupDirectory)) return;
        // Only top-level files matching the name pattern are ranked, newest creation time first.
        // With keep 30 and 35 archives, the 5 oldest are deleted and delete errors are ignored.
        foreach (var file in new DirectoryInfo(BackupDirectory).GetFiles("eZajednica_*.zip").OrderByDescending(x => x.CreationTimeUtc).Skip(keep))
        {
            try { file.Delete(); } catch { }
        }
    }

    private static void AddDirectory(ZipArchive zip, string source, string prefix)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            try
            {
                // Entry names use forward slashes relative to the storage root, for example
                // Storage/category/12/file.pdf.
                var relative = Path.GetRelativePath(source, file).Replace('\\', '/');
                zip.CreateEntryFromFile(file, prefix + "/" + relative, CompressionLevel.Optimal);
            }
            catch (IOException)
            {
                // Povremeni fajl može biti tek iskopiran/zaključan; preskačemo ga da backup ne bi pao zbog jednog dokumenta.
            }
            catch (UnauthorizedAccessException)
            {
                // Nemamo pravo na individualni fajl; preostali backup i dalje mora biti isporučen korisniku.
            }
        }
    }
}
