/*
 * Gathers the company's branding details and renders them as an HTML header block or as plain text
 * lines for reports. Most fields come from the first row of app_settings with id 1, and the rest
 * come from SystemSettingsService. HtmlHeader and CsvMetadata each call Load themselves, so every
 * rendering re-reads the current settings. The logo is embedded as a base64 data URI, so the
 * generated HTML does not depend on the image file being kept beside it.
 */
using eZajednica.Data;
using eZajednica.Services;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;

namespace eZajednica.Reports
{
    /// <summary>
    /// Load fills every field with an empty string rather than null when a value is missing, so the
    /// derived lines below treat blank values as absent.
    /// </summary>
    public sealed record ReportProfile(
        string CompanyName,
        string TaxId,
        string RegistrationNo,
        string Address,
        string Phone,
        string Mobile,
        string Email,
        string Web,
        string ManagerName,
        string ManagerLicense,
        string LogoPath,
        string SignaturePath,
        string StampPath)
    {
        /// <summary>
        /// Only non-blank parts are joined. For example, Phone "011 555" and Web "site" with the
        /// others blank give "011 555 • site", and all blank gives "".
        /// </summary>
        public string ContactLine =>
            string.Join(" • ", new[] { Phone, Mobile, Email, Web }.Where(x => !string.IsNullOrWhiteSpace(x)));

        /// <summary>
        /// Each part gets its label only when its value is present, and blank parts are filtered
        /// out, so the separator never dangles or doubles.
        /// </summary>
        public string RegistrationLine =>
            string.Join(" • ", new[]
            {
                string.IsNullOrWhiteSpace(TaxId) ? "" : "PIB: " + TaxId,
                string.IsNullOrWhiteSpace(RegistrationNo) ? "" : "MB: " + RegistrationNo,
                string.IsNullOrWhiteSpace(ManagerLicense) ? "" : "Licenca upravnika: " + ManagerLicense
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    public static class ReportBrandingService
    {
        /// <summary>
        /// If the query returns no rows, r is null and every app_settings field comes out as "".
        /// The other values fall back to "" inside SystemSettingsService.Get.
        /// </summary>
        public static ReportProfile Load()
        {
            // Because the query uses SELECT *, V checks whether each column exists instead of
            // relying on a fixed schema.
            var table = Database.Query("SELECT * FROM app_settings WHERE id=1");
            var r = table.Rows.Count > 0 ? table.Rows[0] : null;

            // This returns "" when there is no row or no such column. A DBNull value also becomes
            // "" through Convert.ToString.
            string V(string name) => r != null && table.Columns.Contains(name)
                ? Convert.ToString(r[name]) ?? ""
                : "";

            return new ReportProfile(
                V("company_name"),
                V("tax_id"),
                V("registration_no"),
                V("address"),
                V("phone"),
                SystemSettingsService.Get("company_mobile", ""),
                V("email"),
                SystemSettingsService.Get("company_web", ""),
                SystemSettingsService.Get("manager_name", ""),
                SystemSettingsService.Get("manager_license", ""),
                V("logo_path"),
                SystemSettingsService.Get("manager_signature_path", ""),
                SystemSettingsService.Get("company_stamp_path", ""));
        }

        /// <summary>
        /// This returns "" for a blank path, a missing file or any read error, and callers treat ""
        /// as "no image". Any extension other than jpg, jpeg or bmp is labelled image/png.
        /// </summary>
        public static string ImageDataUri(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
            try
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                string mime = ext switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".bmp" => "image/bmp",
                    _ => "image/png"
                };
                return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
            }
            catch { return ""; }
        }

        /// <summary>
        /// The markup uses CSS classes such as brand, logo and meta, which BuildHtml defines in its
        /// stylesheet. A blank company name falls back to a default label, and a missing logo shows
        /// a text box instead.
        /// </summary>
        public static string HtmlHeader(string title, string subtitle)
        {
            var p = Load();
            var logo = ImageDataUri(p.LogoPath);
            var company = string.IsNullOrWhiteSpace(p.CompanyName) ? "Profesionalni upravnik" : p.CompanyName;
            var logoHtml = string.IsNullOrWhiteSpace(logo)
                ? "<div class='logoFallback'>eZ</div>"
                : "<img class='logo' src='" + logo + "'>";

            // Every piece of text taken from settings or from the caller is HTML-encoded. The
            // timestamp uses local time.
            return
                "<div class='brand'>" +
                  "<div class='brandLeft'>" + logoHtml + "<div>" +
                    "<div class='company'>" + H(company) + "</div>" +
                    "<div>" + H(p.Address) + "</div>" +
                    "<div>" + H(p.RegistrationLine) + "</div>" +
                    "<div>" + H(p.ContactLine) + "</div>" +
                  "</div></div>" +
                "<div class='manager'><b>PROFESIONALNI UPRAVNIK</b><br>" + H(p.ManagerName) + "<br>" +
                  (string.IsNullOrWhiteSpace(p.ManagerLicense) ? "" : H("Licenca: " + p.ManagerLicense)) +
                "</div></div>" +
                "<div class='reportHead'><h1>" + H(title) + "</h1><div class='sub'>" + H(subtitle) + "</div>" +
                "<div class='meta'>Datum generisanja: " + DateTime.Now.ToString("dd.MM.yyyy. HH:mm") +
                  " • Korisnik: " + H(Session.UserName) + "</div></div>";
        }

        /// <summary>
        /// Blank entries are dropped, so the number of lines varies; for example, with no address
        /// and no manager, six lines remain. ExportCsv splits the result on the same
        /// Environment.NewLine separator.
        /// </summary>
        public static string CsvMetadata(string title, string subtitle)
        {
            var p = Load();
            return string.Join(Environment.NewLine, new[]
            {
                p.CompanyName,
                p.Address,
                p.RegistrationLine,
                p.ContactLine,
                string.IsNullOrWhiteSpace(p.ManagerName) ? "" : "Profesionalni upravnik: " + p.ManagerName,
                title,
                subtitle,
                "Generisano: " + DateTime.Now.ToString("dd.MM.yyyy. HH:mm") + " • " + Session.UserName
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// Encoding is applied to each value before it is concatenated into the markup.
        /// </summary>
        static string H(string value) => WebUtility.HtmlEncode(value);
    }
}
