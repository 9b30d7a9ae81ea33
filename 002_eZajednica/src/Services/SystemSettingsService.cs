/*
 * Stores settings as key/value rows in system_settings, with typed readers that fall back on
 * missing or unparsable values. Secret values are stored as base64 text: SetSecret writes
 * DPAPI-protected bytes. GetSecret tries DPAPI first, then an AES layout whose key is derived from
 * machine and user names.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using eZajednica.Data;

namespace eZajednica.Services;

public static class SystemSettingsService
{
    /// <summary>
    /// A missing row, NULL or empty string all yield the fallback, so an empty value cannot be
    /// stored as a distinct setting.
    /// </summary>
    public static string Get(string key, string fallback = "") => Convert.ToString(Database.Scalar("SELECT value FROM system_settings WHERE key=$k", new SqliteParameter("$k", key))) is { Length: > 0 } value ? value : fallback;
    public static int GetInt(string key, int fallback = 0) => int.TryParse(Get(key), out var value) ? value : fallback;
    /// <summary>
    /// Only "1", "true" and "True" are true; a non-empty value such as "yes" reads as false rather
    /// than as the fallback.
    /// </summary>
    public static bool GetBool(string key, bool fallback = false) => string.IsNullOrWhiteSpace(Get(key)) ? fallback : Get(key) is "1" or "true" or "True";
    /// <summary>
    /// This is an upsert: an existing key is overwritten, and a null value is stored as an empty
    /// string.
    /// </summary>
    public static void Set(string key, string value) => Database.Execute("INSERT INTO system_settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v",
        new SqliteParameter("$k", key), new SqliteParameter("$v", value ?? ""));

    public static string GetSecret(string key)
    {
        var value = Get(key);
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Bad base64 or a failed decryption returns an empty string instead of throwing.
        try { return Decrypt(value); }
        catch { return ""; }
    }

    public static void SetSecret(string key, string value)
        => Set(key, string.IsNullOrEmpty(value) ? "" : Encrypt(value));

    /// <summary>
    /// The key is a SHA-256 hash of the machine name, user name and a fixed suffix, so a different
    /// machine or account gets a different key.
    /// </summary>
    private static byte[] Key()
        => SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName + "|TorraNex-eZajednica"));

    // Tajne štiti zaštita podataka operativnog sistema (DPAPI, tekući korisnik); ranije upisane vrednosti i dalje se čitaju.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TorraNex-eZajednica");

    private static string Encrypt(string text)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser));

    private static string Decrypt(string text)
    {
        var full = Convert.FromBase64String(text);
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(full, Entropy, DataProtectionScope.CurrentUser)); }
        catch (CryptographicException) { }
        // When DPAPI rejects the data, the first 16 bytes are used as the IV and the remainder is
        // decrypted as AES ciphertext.
        using var aes = Aes.Create(); aes.Key = Key(); aes.IV = full.Take(16).ToArray();
        using var dec = aes.CreateDecryptor();
        return Encoding.UTF8.GetString(dec.TransformFinalBlock(full, 16, full.Length - 16));
    }
}
