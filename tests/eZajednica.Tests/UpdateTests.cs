/*
 * Drives the updater's Main against an install folder built for each test. It checks that a
 * package with a matching hash replaces and adds files and then launches the program. It also
 * checks that a bad hash or a failed write leaves the old files in place and reports the database
 * backup path. The constructor seeds the folder with app.txt holding "old" and an executable shell
 * script that creates a file named ran beside itself, so a test can tell whether the program was
 * started. Package builds zips, Sha hashes them, and Update runs Main with fixed flags inside
 * WithDialogs, which collects the messages shown. The last test runs a Python stub server to
 * exercise UpdateService.CheckAsync.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using eZajednica.Services;
using eZajednica.Updater;
using Xunit;

namespace eZajednica.Tests;

public class UpdateTests : TestBase
{
    /// <summary>
    /// Install folder that every Update call passes as --target.
    /// </summary>
    private readonly string target;

    public UpdateTests()
    {
        // Program "pre ažuriranja": app.txt i bezopasan run.sh koji se pokreće umesto eZajednica.exe.
        target = Path.Combine(DataHome, "app");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "app.txt"), "old");
        File.WriteAllText(Path.Combine(target, "run.sh"), "#!/bin/sh\ntouch \"$(dirname \"$0\")/ran\"\n");
        // chmod is needed because File.WriteAllText creates the script without the execute bit,
        // and WaitForExit ensures the bit is set before any test runs the updater.
        Process.Start("chmod", "+x \"" + Path.Combine(target, "run.sh") + "\"")!.WaitForExit();
    }

    private string Package(params (string Name, string Text)[] files)
    {
        // A GUID file name per call lets one test build several packages without one zip
        // overwriting another.
        var zip = Path.Combine(DataHome, Guid.NewGuid().ToString("N") + ".zip");
        // The using declaration disposes the archive when the method returns, which finishes
        // writing the zip before its path is handed back.
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        // Each writer is disposed at the end of the loop body, flushing the text into its entry
        // before the next entry is created.
        foreach (var (name, text) in files) { using var w = new StreamWriter(archive.CreateEntry(name).Open()); w.Write(text); }
        return zip;
    }

    /// <summary>
    /// Uppercase hex with the dashes removed, e.g. bytes 0xAB 0x01 become "AB01", the same form
    /// passed as --sha256.
    /// </summary>
    private static string Sha(string file) => BitConverter.ToString(SHA256.HashData(File.ReadAllBytes(file))).Replace("-", "");

    /// <summary>
    /// run.sh is named as the program to restart and no --pid is given, so an empty returned list
    /// means the update raised no message at all.
    /// </summary>
    private List<string> Update(string zip, string sha) => WithDialogs(() => Updater.Program.Main(new[]
        { "--target", target, "--exe", "run.sh", "--source", zip, "--sha256", sha, "--db-backup", "/bekap/pre_update.zip" }));

    [Fact]
    public void ArgumentsReadEveryFlagAndNeedTarget()
    {
        var a = Arguments.Parse(new[] { "--pid", "42", "--source", "p.zip", "--target", "app", "--exe", "x.exe", "--version", "2.0",
            "--db-backup", "b.zip", "--package-url", "https://u/p.zip", "--sha256", "ab" });
        // Target is compared with Path.GetFullPath("app"), so Parse makes the relative target
        // absolute, while Pid comes back as an int and the other values come back as given.
        Assert.Equal((42, "p.zip", Path.GetFullPath("app"), "x.exe", "2.0", "b.zip", "https://u/p.zip", "ab"),
            (a.Pid, a.Source, a.Target, a.ExeName, a.Version, a.DatabaseBackup, a.PackageUrl, a.Sha256));
        // Other flags present but no --target still makes Parse throw.
        Assert.Throws<ArgumentException>(() => Arguments.Parse(new[] { "--pid", "42", "--exe", "x.exe" }));
    }

    [Fact]
    public void UpdaterReplacesFilesAndStartsTheProgram()
    {
        var zip = Package(("app.txt", "new"), ("lib/novo.dll", "dll"));
        Assert.Empty(Update(zip, Sha(zip)));
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "app.txt")));
        Assert.True(File.Exists(Path.Combine(target, "lib", "novo.dll")));
        // The program starts asynchronously, so the test polls for up to ten seconds for the
        // marker file the script writes.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(target, "ran")), 10000));
    }

    [Fact]
    public void UpdaterRefusesWrongHashAndPutsFilesBackOnFailure()
    {
        var zip = Package(("app.txt", "new"));
        // Exactly one message is expected, naming SHA-256 and the --db-backup path, and app.txt
        // must still read "old".
        var shown = Assert.Single(Update(zip, new string('0', 64)));
        Assert.Contains("SHA-256", shown);
        Assert.Contains("/bekap/pre_update.zip", shown);
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "app.txt")));

        Directory.CreateDirectory(Path.Combine(target, "lib")); // fajl "lib" iz paketa ne može da se upiše: greška posle zamene app.txt
        zip = Package(("app.txt", "new"), ("lib", "x"));
        // This hash matches, so the failure comes from writing files. The message must report it,
        // app.txt must be restored to "old", and run.sh must not have run.
        Assert.Contains("nije uspelo", Assert.Single(Update(zip, Sha(zip))));
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "app.txt")));
        Assert.False(File.Exists(Path.Combine(target, "ran")));
    }

    [Fact]
    public async Task CheckAsyncReadsTheServerManifest()
    {
        var www = Path.Combine(DataHome, "www");
        Directory.CreateDirectory(www);
        File.Copy(Package(("app.txt", "old")), Path.Combine(www, "eZajednica-1.0.0.zip"));
        var port = FreePort();
        var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/update-server/server.py"));
        // Standard output is redirected so the test can wait for the server's "ready" line before
        // sending any request.
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port} \"{www}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        try
        {
            Assert.Equal("ready", server.StandardOutput.ReadLine());
            SystemSettingsService.Set("update_url", $"https://localhost:{port}/manifest.json");
            // With only the 1.0.0 package served, CheckAsync gives null, so no update is offered.
            Assert.Null(await UpdateService.CheckAsync());

            File.Copy(Package(("app.txt", "new")), Path.Combine(www, "eZajednica-1.1.0.zip"));
            File.WriteAllText(Path.Combine(www, "eZajednica-1.1.0.txt"), "Nove mogućnosti");
            // After a 1.1.0 zip and a matching .txt are added, the manifest reports that version
            // and the .txt content as its notes.
            var manifest = await UpdateService.CheckAsync();
            Assert.Equal(("1.1.0", "Nove mogućnosti"), (manifest!.Version, manifest.Notes));

            SystemSettingsService.Set("update_url", $"http://localhost:{port}/manifest.json");
            // The same server reached through an http URL must make CheckAsync throw
            // InvalidOperationException instead of returning a result.
            await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.CheckAsync());
        }
        finally { server.Kill(); }
    }
}
