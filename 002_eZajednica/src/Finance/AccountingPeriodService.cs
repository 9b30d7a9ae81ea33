/*
 * Checks whether a building's monthly accounting period is locked before an edit, and builds
 * payment reference strings for units. Periods are stored as year-month text per building. A
 * period counts as locked only when its stored status matches the locked label. The reference
 * helpers reduce free-form unit labels to upper-case letters and digits before joining building,
 * unit and month.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using eZajednica.Data;

namespace eZajednica.Finance;

public static class AccountingPeriodService
{
    public static string PeriodFromDate(DateTime date) => date.ToString("yyyy-MM");

    /// <summary>
    /// A missing row or NULL status converts to an empty string, so a period with no row is treated
    /// as open. The label comparison ignores case.
    /// </summary>
    public static bool IsLocked(long buildingId, DateTime date)
        => string.Equals(Convert.ToString(Database.Scalar(
                "SELECT status FROM accounting_periods WHERE building_id=$b AND period=$p",
                new SqliteParameter("$b", buildingId),
                new SqliteParameter("$p", PeriodFromDate(date)))),
            "Zaključan", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true when the edit may go ahead. When the period is locked, it warns the user, names
    /// the blocked action and returns false, so callers must stop on false.
    /// </summary>
    public static bool EnsureOpen(IWin32Window? owner, long buildingId, DateTime date, string action)
    {
        if (!IsLocked(buildingId, date))
            return true;

        MessageBox.Show(owner,
            $"Obračunski period {date:MM/yyyy} je zaključan.\nNije dozvoljeno: {action}.",
            "Zaključan period", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }
}

public static class PaymentReferenceService
{
    /// <summary>
    /// Falls back to the numeric unit id when the code has no letters or digits. For example,
    /// building 12 with code " 3/a " gives "12-3A-" followed by the period's year and month as six
    /// digits.
    /// </summary>
    public static string Create(long buildingId, string unitReferenceCode, long unitId, DateTime period)
    {
        var unit = NormalizeUnitNumber(unitReferenceCode);
        if (string.IsNullOrWhiteSpace(unit))
            unit = unitId.ToString(CultureInfo.InvariantCulture);

        return $"{buildingId.ToString(CultureInfo.InvariantCulture)}-{unit}-{period:yyyyMM}";
    }

    public static string SuggestUnitCode(string unitNumber)
    {
        var text = (unitNumber ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Strips one leading unit-type word and an optional -, : or / separator, so "Stan 12"
        // becomes "12".
        text = Regex.Replace(text,
            @"^(stan|lokal|garaža|garaza|garažno\s+mesto|garazno\s+mesto|ostava|poseban\s+deo)\s*[-:/]?\s*",
            string.Empty,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // When the input is only the type word, such as "Stan", stripping leaves nothing, so the
        // trimmed original is returned instead.
        return string.IsNullOrWhiteSpace(text)
            ? (unitNumber ?? string.Empty).Trim()
            : text.Trim();
    }

    public static string Normalize(string? value)
        => new([.. (value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);

    private static string NormalizeUnitNumber(string? value)
        => new([.. (value ?? string.Empty).Trim().Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);
}
