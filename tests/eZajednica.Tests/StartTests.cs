/*
 * Tests what DatabaseSafetyService.InitializeSafely does at startup on the data folder TestBase
 * prepared. A fresh folder gets the schema, the demo data and user_version 1, and a second start
 * changes nothing and makes no safety backup. A database without the demo setting keeps its own
 * data. A lower user_version is first copied into a zip under Backups/Safety, and the migration
 * runs after that.
 */
using System.IO.Compression;
using eZajednica.Data;
using eZajednica.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class StartTests : TestBase
{
    /// <summary>
    /// Returns an empty array when the Safety folder does not exist.
    /// </summary>
    static string[] SafetyBackups() => Directory.Exists(Path.Combine(Database.DataDirectory, "Backups", "Safety")) ? Directory.GetFiles(Path.Combine(Database.DataDirectory, "Backups", "Safety")) : [];

    [Fact]
    public void EmptyFolderGetsSchemaDemoDataOnceAndUserVersion1()
    {
        // TestBase started the program's database on an empty data folder.
        Assert.Equal(1L, Id("PRAGMA user_version"));
        Assert.Equal(3L, Id("SELECT COUNT(*) FROM buildings"));
        Assert.True(Id("SELECT COUNT(*) FROM charges") > 0);
        var charges = Id("SELECT COUNT(*) FROM charges");

        DatabaseSafetyService.InitializeSafely(); // the next start
        // New demo buildings would get ids above 3, so the maximum id staying at 3 shows none were
        // added.
        Assert.Equal(3L, Id("SELECT MAX(id) FROM buildings")); // demo data not written again
        Assert.Equal(charges, Id("SELECT COUNT(*) FROM charges"));
        Assert.Empty(SafetyBackups());
    }

    [Fact]
    public void ASmallRealDatasetIsNotReplacedByDemoData()
    {
        // With Pooling=False, disposing the connection really closes the database file before
        // InitializeSafely opens it again.
        using (var cn = new SqliteConnection("Data Source=" + Database.DbPath + ";Pooling=False"))
        {
            cn.Open(); // a database of an earlier version: no demo flag, one building with two units of its own
            using var cmd = new SqliteCommand("DELETE FROM system_settings WHERE key='demo_pack_v629'; DELETE FROM units WHERE id NOT IN (1,2); DELETE FROM buildings WHERE id<>1; UPDATE buildings SET name='Moja zgrada' WHERE id=1", cn);
            cmd.ExecuteNonQuery();
        }
        DatabaseSafetyService.InitializeSafely();
        // The building keeps its own name and the unit count stays at 2, so no demo data was
        // added.
        Assert.Equal("Moja zgrada|2", Database.Scalar("SELECT group_concat(name)||'|'||(SELECT COUNT(*) FROM units) FROM buildings"));
    }

    [Fact]
    public void OlderUserVersionGetsPreMigrationBackupFirst()
    {
        // Setting user_version to 0 makes the database look like an older schema. The added person
        // marks the data that the backup must hold.
        Database.Execute("PRAGMA user_version=0");
        Database.Execute("INSERT INTO persons(full_name) VALUES('Pre migracije')");

        DatabaseSafetyService.InitializeSafely();

        Assert.Equal(1L, Id("PRAGMA user_version"));
        // Exactly one backup is made, and its file name carries both the old and the new schema
        // version.
        var zip = Assert.Single(SafetyBackups());
        Assert.Contains("pre_migration_schema_0_to_1", zip);
        var copy = Path.Combine(DataHome, "copy.db");
        // The database is stored in the zip under the entry name ezajednica.db, and it is
        // extracted there to be opened.
        using (var archive = ZipFile.OpenRead(zip)) archive.GetEntry("ezajednica.db")!.ExtractToFile(copy);
        using var cn = new SqliteConnection("Data Source=" + copy + ";Pooling=False"); cn.Open();
        using var cmd = new SqliteCommand("SELECT (SELECT COUNT(*) FROM persons WHERE full_name='Pre migracije')||'/'||user_version FROM pragma_user_version", cn);
        Assert.Equal("1/0", cmd.ExecuteScalar()); // the copy holds the data as it was, before the version moved on
    }
}
