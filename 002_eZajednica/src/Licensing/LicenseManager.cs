/*
 * Checks a license key against a remote server and uses the answer to decide whether buildings may
 * be added. The key is kept as text in license.key under the data directory. ValidateInstalled
 * posts the stored key to the validate endpoint. Activate posts a new key to the activate endpoint
 * and stores it only if the server accepts it. Failures come back as an invalid result with a
 * message rather than as exceptions, and LicensePolicy combines that result with the count of
 * active buildings.
 */
using System.Configuration;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using eZajednica.Data;

namespace eZajednica.Licensing;

/// <summary>Odgovor licencnog servera: {"valid":true|false,"message":"...","max_buildings":N}.</summary>
public sealed class LicenseValidationResult
{
    [JsonPropertyName("valid")] public bool IsValid { get; init; }
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("max_buildings")] public int MaxBuildings { get; init; }
}

/// <summary>Licenca važi samo kada je licencni server (adresa: license_server_url u .config) potvrdi; ključ se čuva u license.key.</summary>
public static class LicenseManager
{
    /// <summary>
    /// One shared client is used for all calls; the 20-second timeout caps how long a check can
    /// block.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static string KeyPath => Path.Combine(Database.DataDirectory, "license.key");

    public static LicenseValidationResult ValidateInstalled()
    {
        var key = File.Exists(KeyPath) ? File.ReadAllText(KeyPath).Trim() : "";
        // A missing or blank key file is reported as invalid without any network call.
        return key.Length == 0 ? new() { Message = "Licenca nije instalirana." } : Ask("validate", key);
    }

    public static LicenseValidationResult Activate(string key)
    {
        var result = Ask("activate", key.Trim());
        // The key is written only after the server accepts it, and the data directory is created
        // first if it does not exist.
        if (result.IsValid) { Directory.CreateDirectory(Database.DataDirectory); File.WriteAllText(KeyPath, key.Trim()); }
        return result;
    }

    private static LicenseValidationResult Ask(string action, string key)
    {
        // The URL is read from the exe config on every call, and a trailing slash is trimmed so
        // the URL plus "/" plus the action does not contain a double slash.
        var url = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["license_server_url"]?.Value.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(url)) return new() { Message = "Adresa licencnog servera (license_server_url) nije podešena." };
        try
        {
            // Running the async calls on the thread pool keeps their continuations off the UI
            // thread, so blocking with GetResult does not wait on the thread it blocks. The body
            // sends the key and the machine name, and a null JSON result falls back to a message.
            return Task.Run(async () => { using var response = await Client.PostAsJsonAsync(url + "/" + action, new { key, machine = Environment.MachineName }); return await response.Content.ReadFromJsonAsync<LicenseValidationResult>(); })
                .GetAwaiter().GetResult() ?? new() { Message = "Licencni server nije vratio odgovor." };
        }
        catch (Exception ex) { return new() { Message = "Licencni server nije dostupan: " + ex.Message }; }
    }
}

public static class LicensePolicy
{
    public static bool CanAddBuilding(IWin32Window owner, bool finishing = false)
    {
        var license = LicenseManager.ValidateInstalled();
        var active = Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM buildings WHERE is_active=1") ?? 0);
        // The comparison is strict: with MaxBuildings 5 and 5 active buildings the answer is
        // false. An invalid license also returns false.
        if (license.IsValid && active < license.MaxBuildings) return true;
        // finishing prefixes the message with a note that the building was not saved.
        MessageBox.Show(owner, (finishing ? "Zgrada nije sačuvana. " : "") + (license.IsValid ? $"Licenca dozvoljava najviše {license.MaxBuildings} aktivnih zgrada." : "Licenca nije važeća: " + license.Message), "Licenca", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }
}
