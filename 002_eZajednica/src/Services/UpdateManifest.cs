namespace eZajednica.Services;

/// <summary>
/// Javni informacioni manifest nove verzije. Ne sadrži admin ili licencni tajni materijal.
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// Strings default to empty, so unset manifest fields read as "", not null.
    /// </summary>
    public string Version { get; set; } = "";
    public string PackageUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Mandatory { get; set; }
}
