/*
 * Guards database startup and risky operations with database-only safety backups kept under
 * Backups/Safety. InitializeSafely compares the file's SQLite user_version with
 * CurrentSchemaVersion. When an existing file is older, it snapshots the file before
 * Database.Initialize runs and restores that snapshot if initialization, version stamping or the
 * integrity check throws. Every snapshot is made with VACUUM INTO into a unique temp folder and
 * passes integrity_check before it is zipped.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using eZajednica.Data;

namespace eZajednica.Services;

/// <summary>
/// Bezbedna inicijalizacija baze uz zaštitne rezervne kopije pre migracije, ažuriranja i brisanja.
/// </summary>
public static class DatabaseSafetyService
{
    public const int CurrentSchemaVersion = 1;

    public static void InitializeSafely()
    {
        Directory.CreateDirectory(Database.DataDirectory);
        // A zero-length file counts as a new database, so no migration backup is attempted for it.
        var existed = File.Exists(Database.DbPath) && new FileInfo(Database.DbPath).Length > 0;
        // For a new database, before equals the current version, so the migration branch is
        // skipped.
        var before = existed ? ReadUserVersion() : CurrentSchemaVersion;
        string? preMigrationBackup = null;

        try
        {
            // Migracija koja povišava verziju šeme prvo pravi nezavisnu rezervnu kopiju; obnova se izvodi iz zaštićene putanje.
            if (existed && before < CurrentSchemaVersion)
                preMigrationBackup = CreatePreMigrationBackup(before, CurrentSchemaVersion);

            // Initialize and the version stamp run inside the try, so a failure in either one
            // leads to a restore when a backup was made.
            Database.Initialize();
            SetUserVersion(CurrentSchemaVersion);
            // The primary file must also pass integrity_check, or startup fails through the same
            // restore path.
            VerifyIntegrity(Database.DbPath);
        }
        catch
        {
            // Without a pre-migration backup, the original exception simply propagates.
            if (!string.IsNullOrWhiteSpace(preMigrationBackup) && File.Exists(preMigrationBackup))
            {
                try { RestoreDatabaseFromBackup(preMigrationBackup); }
                catch { /* operator mora ručno obnoviti sačuvani backup; ne brišemo ga automatski */ }
            }
            throw;
        }
    }

    /// <summary>
    /// The label is sanitized because it becomes part of the backup file name.
    /// </summary>
    public static string CreatePreUpdateBackup(string targetVersion) =>
        CreateDatabaseOnlyBackup("pre_update_" + Sanitize(targetVersion));

    public static string CreatePreDeleteBackup(string entityName) =>
        CreateDatabaseOnlyBackup("pre_delete_" + Sanitize(entityName));

    private static int ReadUserVersion()
    {
        try
        {
            using var connection = new SqliteConnection("Data Source=" + Database.DbPath + ";Mode=ReadOnly;Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA user_version;";
            // Any failure to open or read the file yields 0. With CurrentSchemaVersion at 1, an
            // unreadable existing file is therefore treated as needing migration.
            return Convert.ToInt32(command.ExecuteScalar() ?? 0);
        }
        catch { return 0; }
    }

    private static void SetUserVersion(int version)
    {
        using var connection = new SqliteConnection("Data Source=" + Database.DbPath + ";Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA user_version={version};"; // version je sopstveno računat integer, bez upisa od korisnika.
        command.ExecuteNonQuery();
    }

    private static string CreatePreMigrationBackup(int oldVersion, int newVersion) =>
        CreateDatabaseOnlyBackup($"pre_migration_schema_{oldVersion}_to_{newVersion}");

    private static string CreateDatabaseOnlyBackup(string label)
    {
        // This location is fixed under the data directory and does not follow the backup_directory
        // setting used by BackupService.
        var safetyDir = Path.Combine(Database.DataDirectory, "Backups", "Safety");
        Directory.CreateDirectory(safetyDir);
        var target = Path.Combine(safetyDir, $"eZajednica_{label}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.zip");
        // Each snapshot gets its own GUID folder, which the finally block deletes together with
        // the temp database.
        var tempDb = Path.Combine(Path.GetTempPath(), "TorraNex", "eZajednica", Guid.NewGuid().ToString("N"), "ezajednica.db");
        Directory.CreateDirectory(Path.GetDirectoryName(tempDb)!);
        try
        {
            // Primarni fajl se ne pomera i ne briše: potvrđen VACUUM INTO snimak ide u zaštićeni backup.
            SqliteConnection.ClearAllPools();
            using (var source = new SqliteConnection("Data Source=" + Database.DbPath + ";Pooling=False;Default Timeout=30"))
            {
                source.Open();
                using (var busy = source.CreateCommand()) { busy.CommandText = "PRAGMA busy_timeout=30000;"; busy.ExecuteNonQuery(); }
                using var command = source.CreateCommand();
                command.CommandText = "VACUUM INTO $path;";
                command.Parameters.AddWithValue("$path", tempDb);
                command.CommandTimeout = 60;
                command.ExecuteNonQuery();
            }
            // A snapshot that fails integrity_check throws before the zip is created, so no safety
            // archive is written for it.
            VerifyIntegrity(tempDb);
            using var archive = ZipFile.Open(target, ZipArchiveMode.Create);
            archive.CreateEntryFromFile(tempDb, "ezajednica.db", CompressionLevel.Optimal);
            return target;
        }
        finally
        {
            try { Directory.Delete(Path.GetDirectoryName(tempDb)!, true); } catch { }
        }
    }

    private static void VerifyIntegrity(string path)
    {
        using var connection = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        var result = Convert.ToString(command.ExecuteScalar());
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SQLite integrity_check nije uspeo: " + result);
    }

    private static void RestoreDatabaseFromBackup(string zipPath)
    {
        var temp = Path.Combine(Path.GetTempPath(), "TorraNex", "eZajednicaRestore", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            // The archive is extracted into a fresh empty folder, so the candidate path can only
            // come from this archive.
            ZipFile.ExtractToDirectory(zipPath, temp);
            var candidate = Path.Combine(temp, "ezajednica.db");
            if (!File.Exists(candidate)) throw new InvalidDataException("Backup ne sadrži ezajednica.db.");
            VerifyIntegrity(candidate);
            // Pools are cleared before the overwrite so that pooled handles do not keep the
            // primary file open.
            SqliteConnection.ClearAllPools();
            File.Copy(candidate, Database.DbPath, true);
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// Characters other than letters, digits, '-', '.' and '_' become '_'. For example, "2.1
    /// beta/x" becomes "2.1_beta_x".
    /// </summary>
    private static string Sanitize(string value) => string.Concat(value.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_'));
}
