/*
 * Converts a DataTable into CSV, Word or Excel files that carry the report branding.
 * WithoutTechnicalColumns prepares an all-string copy with hidden columns removed and dates and
 * amounts formatted. ExportCsv writes semicolon-separated UTF-8 text after the branding metadata
 * lines. ExportWord and ExportExcel both write the same HTML document, which differs only in the
 * ProgId meta tag that tells Word or Excel to open it. ShowSaved then offers to open the file.
 * Amount columns are detected from substrings of their names, both when formatting values and when
 * right-aligning HTML cells.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace eZajednica.Reports
{
    public static class TableExportService
    {
        /// <summary>
        /// Column names are matched case-insensitively, and names that do not exist are simply
        /// ignored. Kept columns stay in their original order, and the source table is not
        /// modified.
        /// </summary>
        public static DataTable WithoutTechnicalColumns(DataTable source, params string[] hiddenColumns)
        {
            var hidden = new HashSet<string>(hiddenColumns, StringComparer.OrdinalIgnoreCase);
            var result = new DataTable();
            var columns = source.Columns.Cast<DataColumn>().Where(c => !hidden.Contains(c.ColumnName)).ToArray();
            // Every column is typed as string so the formatted text, such as N2 amounts, is stored
            // as-is rather than converted back to the source column type.
            foreach (var c in columns) result.Columns.Add(c.ColumnName, typeof(string));
            foreach (DataRow row in source.Rows)
            {
                var nr = result.NewRow();
                foreach (var c in columns) nr[c.ColumnName] = FormatValue(row[c], c.ColumnName);
                result.Rows.Add(nr);
            }
            return result;
        }

        public static void ExportCsv(DataTable data, string title, string subtitle, string path)
        {
            // The true argument writes a byte-order mark so spreadsheet programs read Serbian
            // characters as UTF-8. The false argument overwrites any existing file.
            using var sw = new StreamWriter(path, false, new UTF8Encoding(true));
            // Each metadata line is written as one quoted field, and the empty line that follows
            // separates this block from the table header.
            foreach (var line in ReportBrandingService.CsvMetadata(title, subtitle).Split(Environment.NewLine))
                sw.WriteLine(Csv(line));
            sw.WriteLine();
            // Fields are separated by semicolons and always quoted through Csv.
            sw.WriteLine(string.Join(";", data.Columns.Cast<DataColumn>().Select(c => Csv(c.ColumnName))));
            foreach (DataRow row in data.Rows)
                sw.WriteLine(string.Join(";", data.Columns.Cast<DataColumn>().Select(c => Csv(Convert.ToString(row[c], CultureInfo.CurrentCulture) ?? string.Empty))));
        }

        public static void ExportWord(DataTable data, string title, string subtitle, string path)
        {
            // The output is HTML text, so Word opens it through the Word.Document ProgId meta tag.
            File.WriteAllText(path, BuildHtml(data, title, subtitle, word: true), new UTF8Encoding(true));
        }

        public static void ExportExcel(DataTable data, string title, string subtitle, string path)
        {
            // Lagani, siguran Excel-compatible HTML format. Bez eksternog Excel COM zavisnog kod-a.
            File.WriteAllText(path, BuildHtml(data, title, subtitle, word: false), new UTF8Encoding(true));
        }

        /// <summary>
        /// Only a Yes answer opens the file. Shell execution opens it with the program associated
        /// with its extension, and any failure is shown as a warning instead of being thrown.
        /// </summary>
        public static void ShowSaved(string path)
        {
            var result = MessageBox.Show(
                "Izveštaj je sačuvan:\n" + path + "\n\nDa li želite da ga otvorite?",
                "Izvoz završen",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (result != DialogResult.Yes) return;
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fajl je sačuvan, ali nije mogao automatski da se otvori.\n\n" + ex.Message,
                    "Otvaranje fajla", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The word flag changes only the ProgId meta tag. The stylesheet must define the classes
        /// that HtmlHeader emits, and every cell is HTML-encoded.
        /// </summary>
        static string BuildHtml(DataTable data, string title, string subtitle, bool word)
        {
            var b = new StringBuilder();
            b.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
            if (word) b.Append("<meta name=\"ProgId\" content=\"Word.Document\"><meta name=\"Generator\" content=\"eZajednica\">");
            else b.Append("<meta name=\"ProgId\" content=\"Excel.Sheet\"><meta name=\"Generator\" content=\"eZajednica\">");
            b.Append("<style>@page{margin:18mm}body{font-family:Segoe UI,Arial;font-size:10pt;color:#243042;margin:24px}.brand{display:flex;justify-content:space-between;border-bottom:3px solid #0d3a77;padding-bottom:12px;margin-bottom:16px}.brandLeft{display:flex;gap:14px;align-items:center}.logo{max-width:95px;max-height:62px}.logoFallback{width:58px;height:58px;border-radius:8px;background:#0d3a77;color:white;font-size:24px;font-weight:bold;display:flex;align-items:center;justify-content:center}.company{font-size:15pt;font-weight:bold;color:#082553}.manager{text-align:right;line-height:1.45}.reportHead{margin-bottom:16px}h1{color:#082553;font-size:18pt;margin:0 0 6px}.sub{color:#65748b}.meta{font-size:8pt;color:#7b8798;margin-top:5px}table{border-collapse:collapse;width:100%}th{background:#0d3a77;color:white;text-align:left;padding:7px;border:1px solid #9fb2ca}td{padding:6px;border:1px solid #d2dcea}tr:nth-child(even){background:#f8fafd}.num{text-align:right;white-space:nowrap}.footer{margin-top:16px;padding-top:8px;border-top:1px solid #ccd5e0;color:#65748b;font-size:8pt}</style></head><body>");
            b.Append(ReportBrandingService.HtmlHeader(title, subtitle));
            b.Append("<table><thead><tr>");
            foreach (DataColumn c in data.Columns) b.Append("<th>").Append(Html(c.ColumnName)).Append("</th>");
            b.Append("</tr></thead><tbody>");
            foreach (DataRow row in data.Rows)
            {
                b.Append("<tr>");
                foreach (DataColumn c in data.Columns)
                {
                    // This uses the same name test as FormatValue, so formatted amounts are also
                    // right-aligned.
                    bool right = IsNumericColumn(c.ColumnName);
                    b.Append(right ? "<td class=\"num\">" : "<td>");
                    b.Append(Html(Convert.ToString(row[c], CultureInfo.CurrentCulture) ?? string.Empty));
                    b.Append("</td>");
                }
                b.Append("</tr>");
            }
            b.Append("</tbody></table><div class=\"footer\">Dokument generisan iz aplikacije eZajednica • TorraNex • " + DateTime.Now.ToString("dd.MM.yyyy. HH:mm") + "</div></body></html>");
            return b.ToString();
        }

        /// <summary>
        /// The date check runs first: a column whose name contains "Datum" and whose value parses
        /// as a date is formatted as a date. Otherwise the value falls through to the amount test
        /// and then to plain culture text.
        /// </summary>
        static string FormatValue(object value, string column)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            if (column.Contains("Datum", StringComparison.OrdinalIgnoreCase) && DateTime.TryParse(Convert.ToString(value), out var d))
                return d.ToString("dd.MM.yyyy.");
            // The value is written out and parsed back with the invariant culture, so 1234.5 stays
            // 1234.5 whatever the UI culture is. It is then shown with N2, for example as
            // "1.234,50" in a culture that uses comma decimals.
            if (IsNumericColumn(column) && decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var n))
                return n.ToString("N2", CultureInfo.CurrentCulture);
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        }

        /// <summary>
        /// This matches case-insensitive substrings anywhere in the name, so a header such as
        /// "Ukupno zaduženje" counts because it contains "zadu".
        /// </summary>
        static bool IsNumericColumn(string name)
            => name.Contains("Dugu", StringComparison.OrdinalIgnoreCase) || name.Contains("Potra", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Saldo", StringComparison.OrdinalIgnoreCase) || name.Contains("Iznos", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Uplat", StringComparison.OrdinalIgnoreCase) || name.Contains("Zadu", StringComparison.OrdinalIgnoreCase);

        static string Html(string value) => WebUtility.HtmlEncode(value);

        /// <summary>
        /// Every value is quoted and embedded quotes are doubled, so a"b becomes "a""b". Semicolons
        /// and line breaks therefore stay inside the field.
        /// </summary>
        static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
