/*
 * Turns the updater's command line into a read-only set of settings. Arguments are read as
 * flag/value pairs, only the target is required, and every other setting falls back to a default.
 */
using System;
using System.Collections.Generic;

namespace eZajednica.Updater;

internal sealed class Arguments
{
    public int Pid { get; init; }
    public string Source { get; init; } = "";
    public string Target { get; init; } = "";
    public string ExeName { get; init; } = "eZajednica.exe";
    public string Version { get; init; } = "";
    public string DatabaseBackup { get; init; } = "";
    public string PackageUrl { get; init; } = "";
    public string Sha256 { get; init; } = "";

    public static Arguments Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Steps two at a time, so a trailing flag with no value is dropped. A repeated flag keeps
        // its last value, and flag case is ignored.
        for (var i = 0; i < args.Length - 1; i += 2)
        {
            values[args[i]] = args[i + 1];
        }

        // A missing --target aborts with ArgumentException before any object is built.
        if (!values.TryGetValue("--target", out var target))
        {
            throw new ArgumentException("Nedostaju updater parametri.");
        }

        // Pid becomes 0 when --pid is absent or not an integer, as with "--pid abc". Target is
        // resolved against the current directory, so "app" becomes an absolute path.
        return new Arguments
        {
            Pid = values.TryGetValue("--pid", out var pid) && int.TryParse(pid, out var parsed) ? parsed : 0,
            Source = values.GetValueOrDefault("--source", ""),
            Target = System.IO.Path.GetFullPath(target),
            ExeName = values.GetValueOrDefault("--exe", "eZajednica.exe"),
            Version = values.GetValueOrDefault("--version", ""),
            DatabaseBackup = values.GetValueOrDefault("--db-backup", ""),
            PackageUrl = values.GetValueOrDefault("--package-url", ""),
            Sha256 = values.GetValueOrDefault("--sha256", "")
        };
    }
}
