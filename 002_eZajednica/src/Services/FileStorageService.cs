/*
 * Copies user documents into a per-category, per-entity folder under the data directory, and opens
 * stored files with the platform's default handler. BackupService archives this Storage root.
 */
using System.Diagnostics;
using eZajednica.Data;

namespace eZajednica.Services;

public static class FileStorageService
{
    public static string Root => Path.Combine(Database.DataDirectory, "Storage");
    public static string CopyIntoStorage(string sourcePath, string category, long entityId)
    {
        // Returns an empty string instead of throwing when the source is blank or missing.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return "";
        // Only letters, digits, '-' and '_' are kept, so "a b/c" becomes "abc" and cannot leave
        // the storage root.
        var safeCategory = string.Concat(category.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_'));
        var dir = Path.Combine(Root, safeCategory, entityId.ToString());
        Directory.CreateDirectory(dir);
        // The millisecond timestamp prefix keeps repeated copies of the same file distinct.
        // File.Copy without overwrite throws if the name still collides.
        var target = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + "_" + Path.GetFileName(sourcePath));
        File.Copy(sourcePath, target, false);
        return target;
    }
    public static void OpenFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { MessageBox.Show("Dokument nije pronađen.", "eZajednica", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Mono na Linuksu ne predaje fajl desktopu kroz UseShellExecute, pa se otvara preko xdg-open.
        Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false } : new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
