// SKELETON - to be replaced (issue 9)
namespace eZajednica.Licensing;
public sealed class LicenseValidationResult { public bool IsValid { get; init; } public string Message { get; init; } = ""; }
public static class LicenseManager { public static LicenseValidationResult ValidateInstalled() => new(); }
public static class LicensePolicy { public static bool CanAddBuilding(IWin32Window owner, bool finishing = false) => false; }
