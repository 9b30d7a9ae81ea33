/*
 * Builds PDF documents with QuestPDF from data read through Database.Query and Database.Scalar: a
 * payment reminder and a ledger statement for one unit, minutes of a building meeting, and a
 * generic landscape table report over any DataTable. Each public method first runs its queries and
 * throws InvalidOperationException when the requested unit or meeting row is missing. It then lays
 * out header, content and footer and writes the file to the given path with GeneratePdf. Cell
 * gives the fixed reports their bordered table cells, while the private helpers decide which
 * table-report columns are numeric, how values are formatted and how totals are summed. No state
 * is shared between calls except the library license set in the static constructor.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using eZajednica.Data;

namespace eZajednica.Reports;

public static class PdfReportService
{
    /// <summary>
    /// A static constructor runs before any member of the class is used, so the license is in place
    /// before the first Document.Create.
    /// </summary>
    static PdfReportService() => QuestPDF.Settings.License = LicenseType.Community;

    public static void CreateReminder(long unitId, string path)
    {
        // The owner subquery picks one current ownership (valid_to IS NULL) and prefers a primary
        // one through ORDER BY is_primary DESC. COALESCE turns "no owner" into an empty string, so
        // the unit row is still returned.
        var r = Database.Query(@"SELECT u.number,u.type,u.area,b.name building,b.address,
            COALESCE((SELECT p.full_name FROM ownerships o JOIN persons p ON p.id=o.person_id WHERE o.unit_id=u.id AND o.valid_to IS NULL ORDER BY o.is_primary DESC LIMIT 1),'') owner
            FROM units u JOIN buildings b ON b.id=u.building_id WHERE u.id=$id", new SqliteParameter("$id", unitId));
        if (r.Rows.Count == 0) throw new InvalidOperationException("Poseban deo nije pronađen.");
        var row = r.Rows[0];
        // Debt is all charges minus payments that are not reversed, and each sum is wrapped in
        // COALESCE so a unit with no rows counts as 0. Example: charges 12000 and payments 9000
        // give 3000, and a reversed payment of 1000 is left out.
        var debt = Convert.ToDecimal(Database.Scalar("SELECT COALESCE((SELECT SUM(amount) FROM charges WHERE unit_id=$id),0)-COALESCE((SELECT SUM(amount) FROM payments WHERE unit_id=$id AND is_reversed=0),0)", new SqliteParameter("$id", unitId)) ?? 0m);
        // UNION ALL merges charges and payments into one list. The first SELECT's aliases name the
        // result columns, so ORDER BY datum sorts both kinds by date together. Charge rows carry
        // uplata 0 and payment rows carry zaduzenje 0.
        var ledger = Database.Query(@"SELECT charge_date datum,description opis,amount zaduzenje,0 uplata FROM charges WHERE unit_id=$id
            UNION ALL SELECT payment_date,description,0,amount FROM payments WHERE unit_id=$id AND is_reversed=0 ORDER BY datum", new SqliteParameter("$id", unitId));
        Document.Create(doc => doc.Page(page =>
        {
            page.Margin(35); page.DefaultTextStyle(x => x.FontSize(10));
            page.Header().Row(headerRow =>
            {
                headerRow.RelativeItem().Column(c => { c.Item().Text("eZajednica").Bold().FontSize(20).FontColor(Colors.Blue.Darken3); c.Item().Text("TorraNex • sistem za upravljanje stambenim zajednicama").FontSize(8); });
                headerRow.ConstantItem(180).AlignRight().Text($"OPOMENA\n{DateTime.Now:dd.MM.yyyy}").Bold();
            });
            page.Content().PaddingVertical(20).Column(c =>
            {
                c.Spacing(10);
                c.Item().Text($"Stambena zajednica: {row["building"]}").Bold();
                c.Item().Text($"Adresa: {row["address"]}");
                c.Item().Text($"Poseban deo: {row["type"]} {row["number"]}");
                c.Item().Text($"Vlasnik: {row["owner"]}");
                // The total is red only when something is owed (debt > 0). Zero or an overpayment
                // (negative debt) is shown in green.
                c.Item().PaddingTop(8).Text($"Ukupno dugovanje na dan {DateTime.Now:dd.MM.yyyy}: {debt:N2} RSD").Bold().FontSize(14).FontColor(debt > 0 ? Colors.Red.Darken2 : Colors.Green.Darken2);
                c.Item().Text("Molimo da dospelo dugovanje izmirite u najkraćem roku. Ukoliko ste obavezu u međuvremenu platili, zanemarite ovu opomenu.");
                c.Item().PaddingTop(8).Table(t =>
                {
                    t.ColumnsDefinition(x => { x.ConstantColumn(80); x.RelativeColumn(); x.ConstantColumn(90); x.ConstantColumn(90); });
                    t.Header(h => { foreach (var cl in new[] { "Datum", "Opis", "Zaduženje", "Uplata" }) h.Cell().Element(Cell).Text(cl).Bold(); });
                    // Dates that parse are shown as dd.MM.yyyy, and anything else is printed as
                    // stored. Amounts go through Convert.ToDecimal and are printed with two
                    // decimals.
                    foreach (DataRow d in ledger.Rows) { t.Cell().Element(Cell).Text(DateTime.TryParse(d["datum"].ToString(), out var dt) ? dt.ToString("dd.MM.yyyy") : d["datum"].ToString()); t.Cell().Element(Cell).Text(d["opis"].ToString()); t.Cell().Element(Cell).AlignRight().Text($"{Convert.ToDecimal(d["zaduzenje"]):N2}"); t.Cell().Element(Cell).AlignRight().Text($"{Convert.ToDecimal(d["uplata"]):N2}"); }
                });
            });
            page.Footer().AlignCenter().Text(x => { x.Span("Dokument generisan iz aplikacije eZajednica • "); x.CurrentPageNumber(); x.Span("/"); x.TotalPages(); });
        })).GeneratePdf(path);
    }

    public static void CreateMeetingMinutes(long meetingId, string path)
    {
        // m.* supplies the meeting columns read later by name: meeting_date, location, title,
        // agenda and minutes.
        var m = Database.Query(@"SELECT m.*,b.name building,b.address FROM meetings m JOIN buildings b ON b.id=m.building_id WHERE m.id=$id", new SqliteParameter("$id", meetingId));
        if (m.Rows.Count == 0) throw new InvalidOperationException("Skupština nije pronađena.");
        var row = m.Rows[0];
        // The presence flag is turned into text in SQL, so the cells below can read columns by
        // position. The SELECT order must therefore match the header order Ime, Svojstvo, Udeo %,
        // Prisutan.
        var attendees = Database.Query("SELECT attendee_name,representation,share,CASE is_present WHEN 1 THEN 'Da' ELSE 'Ne' END prisutan FROM meeting_attendees WHERE meeting_id=$id ORDER BY attendee_name", new SqliteParameter("$id", meetingId));
        var decisions = Database.Query("SELECT title,text,votes_for,votes_against,votes_abstain,result FROM decisions WHERE meeting_id=$id ORDER BY id", new SqliteParameter("$id", meetingId));
        Document.Create(doc => doc.Page(page =>
        {
            page.Margin(35); page.DefaultTextStyle(x => x.FontSize(10));
            page.Header().Text("ZAPISNIK SA SKUPŠTINE STAMBENE ZAJEDNICE").Bold().FontSize(16).AlignCenter();
            page.Content().PaddingVertical(20).Column(c =>
            {
                c.Spacing(8);
                c.Item().Text($"Stambena zajednica: {row["building"]}").Bold(); c.Item().Text($"Adresa: {row["address"]}");
                // Unlike the ledger dates, this date goes through DateTime.Parse. A value it
                // cannot read raises a FormatException and no file is written.
                c.Item().Text($"Datum: {DateTime.Parse(row["meeting_date"].ToString()!):dd.MM.yyyy}   Mesto: {row["location"]}");
                c.Item().Text($"Naslov: {row["title"]}").Bold();
                c.Item().Text($"Dnevni red:\n{row["agenda"]}");
                c.Item().PaddingTop(8).Text("Prisutni").Bold().FontSize(12);
                c.Item().Table(t =>
                {
                    t.ColumnsDefinition(x => { x.RelativeColumn(); x.ConstantColumn(110); x.ConstantColumn(70); x.ConstantColumn(60); });
                    t.Header(h => { foreach (var cl in new[] { "Ime", "Svojstvo", "Udeo %", "Prisutan" }) h.Cell().Element(Cell).Text(cl).Bold(); });
                    foreach (DataRow a in attendees.Rows) { t.Cell().Element(Cell).Text(a[0].ToString()); t.Cell().Element(Cell).Text(a[1].ToString()); t.Cell().Element(Cell).Text($"{Convert.ToDecimal(a[2]):N2}"); t.Cell().Element(Cell).Text(a[3].ToString()); }
                });
                c.Item().PaddingTop(8).Text("Odluke").Bold().FontSize(12);
                // Decisions are numbered 1, 2, 3 in the id order of the query.
                int i = 1;
                foreach (DataRow d in decisions.Rows)
                {
                    c.Item().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).PaddingVertical(6).Column(x =>
                    {
                        x.Item().Text($"{i++}. {d["title"]}").Bold(); x.Item().Text(d["text"].ToString()!);
                        x.Item().Text($"ZA: {d["votes_for"]} | PROTIV: {d["votes_against"]} | UZDRŽANI: {d["votes_abstain"]} | Rezultat: {d["result"]}");
                    });
                }
                c.Item().PaddingTop(8).Text($"Tok sednice i napomene:\n{row["minutes"]}");
                // The two signature lines share the row equally, one for the chair and one for the
                // recorder.
                c.Item().PaddingTop(35).Row(x => { x.RelativeItem().Text("________________________\nPredsedavajući").AlignCenter(); x.RelativeItem().Text("________________________\nZapisničar").AlignCenter(); });
            });
            page.Footer().AlignCenter().Text(x => { x.Span("eZajednica • TorraNex • strana "); x.CurrentPageNumber(); });
        })).GeneratePdf(path);
    }

    public static void CreateUnitStatement(long unitId, string path)
    {
        // Unlike the reminder, the owner is found with a LEFT JOIN on a current ownership that is
        // marked primary. A unit without one still returns a row with an empty owner, and LIMIT 1
        // keeps a single row if several ownerships match.
        var r = Database.Query(@"SELECT u.number,u.type,b.name building,b.address,COALESCE(p.full_name,'') owner
            FROM units u JOIN buildings b ON b.id=u.building_id
            LEFT JOIN ownerships o ON o.unit_id=u.id AND o.is_primary=1 AND o.valid_to IS NULL
            LEFT JOIN persons p ON p.id=o.person_id WHERE u.id=$id LIMIT 1", new SqliteParameter("$id", unitId));
        if (r.Rows.Count == 0) throw new InvalidOperationException("Poseban deo nije pronađen.");
        var row = r.Rows[0];
        // Same merge as the reminder, with a type label, category and reference number added. The
        // aliases are quoted where they contain spaces, and the table reads the columns back by
        // these exact names.
        var ledger = Database.Query(@"SELECT charge_date Datum,'Zaduženje' Vrsta,category Kategorija,description Opis,reference_no 'Poziv na broj',amount Zaduženje,0 Uplata FROM charges WHERE unit_id=$id
            UNION ALL SELECT payment_date,'Uplata','',COALESCE(description,''),reference_no,0,amount FROM payments WHERE unit_id=$id AND is_reversed=0 ORDER BY Datum", new SqliteParameter("$id", unitId));
        // balance is updated inside the layout code, one ledger row at a time, so each row's Saldo
        // cell is the running total and the final value is printed under the table. Example:
        // charge 5000 gives 5000, payment 2000 gives 3000, then charge 5000 gives 8000.
        decimal balance = 0;
        Document.Create(doc => doc.Page(page =>
        {
            page.Margin(30); page.DefaultTextStyle(x => x.FontSize(9));
            page.Header().Row(headerRow =>
            {
                headerRow.RelativeItem().Column(c => { c.Item().Text("eZajednica").Bold().FontSize(19).FontColor(Colors.Blue.Darken3); c.Item().Text("TorraNex • analitička kartica posebnog dela").FontSize(8); });
                // The "d" format uses the current culture's short date here, while the reminder
                // uses the fixed dd.MM.yyyy pattern.
                headerRow.ConstantItem(180).AlignRight().Text($"KARTICA\n{DateTime.Now:d}").Bold();
            });
            page.Content().PaddingVertical(16).Column(c =>
            {
                c.Spacing(8);
                c.Item().Text($"Stambena zajednica: {row["building"]}").Bold();
                c.Item().Text($"Adresa: {row["address"]}");
                c.Item().Text($"Poseban deo: {row["type"]} {row["number"]}   Vlasnik: {row["owner"]}");
                c.Item().PaddingTop(6).Table(t =>
                {
                    t.ColumnsDefinition(x => { x.ConstantColumn(72); x.ConstantColumn(75); x.RelativeColumn(); x.ConstantColumn(95); x.ConstantColumn(78); x.ConstantColumn(78); x.ConstantColumn(78); });
                    t.Header(h => { foreach (var cl in new[] { "Datum", "Vrsta", "Opis", "Poziv na broj", "Zaduženje", "Uplata", "Saldo" }) h.Cell().Element(Cell).Text(cl).Bold(); });
                    foreach (DataRow d in ledger.Rows)
                    {
                        var z = Convert.ToDecimal(d["Zaduženje"]); var u = Convert.ToDecimal(d["Uplata"]); balance += z - u;
                        t.Cell().Element(Cell).Text(DateTime.TryParse(Convert.ToString(d["Datum"]), out var dt) ? dt.ToString("d") : Convert.ToString(d["Datum"])!);
                        t.Cell().Element(Cell).Text(Convert.ToString(d["Vrsta"])!);
                        t.Cell().Element(Cell).Text(Convert.ToString(d["Opis"])!);
                        t.Cell().Element(Cell).Text(Convert.ToString(d["Poziv na broj"])!);
                        t.Cell().Element(Cell).AlignRight().Text(z.ToString("N2"));
                        t.Cell().Element(Cell).AlignRight().Text(u.ToString("N2"));
                        t.Cell().Element(Cell).AlignRight().Text(balance.ToString("N2"));
                    }
                });
                c.Item().AlignRight().Text($"Saldo: {balance:N2} RSD").Bold().FontSize(12);
            });
            page.Footer().AlignCenter().Text(x => { x.Span("eZajednica • TorraNex • "); x.CurrentPageNumber(); x.Span("/"); x.TotalPages(); });
        })).GeneratePdf(path);
    }

    public static void CreateTableReport(string title, string subtitle, DataTable data, string path)
    {
        // Any column named id, in any letter case, is dropped from both header and cells. All
        // other columns appear in DataTable order with equal relative widths.
        var columns = data.Columns.Cast<DataColumn>()
            .Where(c => !string.Equals(c.ColumnName, "id", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        Document.Create(doc => doc.Page(page =>
        {
            // A landscape A4 page gives wide tables more horizontal room.
            page.Size(PageSizes.A4.Landscape());
            page.Margin(24);
            page.DefaultTextStyle(x => x.FontSize(8));
            page.Header().Row(row =>
            {
                row.RelativeItem().Column(c => { c.Item().Text("eZajednica").Bold().FontSize(18).FontColor(Colors.Blue.Darken3); c.Item().Text("TorraNex • finansijski izveštaji").FontSize(8); });
                row.RelativeItem(3).AlignCenter().Column(c =>
                {
                    c.Item().Text(title).Bold().FontSize(15).AlignCenter();
                    c.Item().Text(subtitle).FontSize(8).FontColor(Colors.Grey.Darken2).AlignCenter();
                });
                row.RelativeItem().AlignRight().Text($"Generisano: {DateTime.Now:g}").FontSize(8);
            });
            page.Content().PaddingVertical(14).Column(content =>
            {
                content.Item().Table(table =>
                {
                    table.ColumnsDefinition(def => { foreach (var c in columns) def.RelativeColumn(); });
                    table.Header(header => { foreach (var c in columns) header.Cell().Background(Colors.Blue.Darken3).Padding(5).Text(c.ColumnName).FontColor(Colors.White).Bold(); });
                    foreach (DataRow row in data.Rows)
                        foreach (var column in columns)
                        {
                            var text = FormatReportValue(row[column], column.ColumnName);
                            var cell = table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(4);
                            // Right alignment depends only on the column name, through the same
                            // rule FormatReportValue uses for number formatting.
                            if (IsNumericReportColumn(column.ColumnName)) cell.AlignRight().Text(text); else cell.Text(text);
                        }
                });
                // Both spellings of each total column are summed, and a column that does not exist
                // adds 0, so whichever one the table has gets counted.
                decimal debit = SumReportColumn(data, "Zaduženo") + SumReportColumn(data, "Zaduženje");
                decimal paid = SumReportColumn(data, "Uplaćeno") + SumReportColumn(data, "Uplata");
                // With a Saldo column and at least one row, a title containing "kartica" takes the
                // last row's Saldo, because that row holds the running balance. Other titles add
                // Saldo over all rows. Otherwise saldo falls back to debit minus paid, e.g. 10000
                // - 7500 = 2500.
                decimal saldo = data.Columns.Contains("Saldo") && data.Rows.Count > 0
                    ? (title.Contains("kartica", StringComparison.OrdinalIgnoreCase) ? Convert.ToDecimal(data.Rows[data.Rows.Count - 1]["Saldo"]) : SumReportColumn(data, "Saldo"))
                    : debit - paid;
                content.Item().AlignRight().PaddingTop(10).Text($"Zaduženo: {debit:N2} RSD     Uplaćeno: {paid:N2} RSD     Saldo: {saldo:N2} RSD").Bold().FontSize(10);
            });
            page.Footer().AlignCenter().Text(x => { x.Span("eZajednica • TorraNex • strana "); x.CurrentPageNumber(); x.Span("/"); x.TotalPages(); });
        })).GeneratePdf(path);
    }

    private static decimal SumReportColumn(DataTable data, string name)
    {
        // A missing column contributes 0. DBNull cells are skipped rather than converted.
        if (!data.Columns.Contains(name)) return 0m;
        decimal sum = 0m;
        foreach (DataRow row in data.Rows)
            if (row[name] != DBNull.Value) sum += Convert.ToDecimal(row[name]);
        return sum;
    }

    /// <summary>
    /// The test is a case-insensitive substring match on the column name. For example, "Iznos
    /// uplate" matches on Iznos and "Dugovanje" matches on Dug.
    /// </summary>
    private static bool IsNumericReportColumn(string name) =>
        name.Contains("Iznos", StringComparison.OrdinalIgnoreCase) || name.Contains("Zaduž", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Upla", StringComparison.OrdinalIgnoreCase) || name.Contains("Saldo", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Dug", StringComparison.OrdinalIgnoreCase);

    private static string FormatReportValue(object value, string column)
    {
        if (value == null || value == DBNull.Value) return "";
        // A column whose name contains Datum is parsed with the current culture and shown as a
        // short date. A value that does not parse falls through to the later checks.
        if (column.Contains("Datum", StringComparison.OrdinalIgnoreCase) && DateTime.TryParse(Convert.ToString(value), out var d)) return d.ToString("d");
        // The value is written out and read back with the invariant culture, so a decimal point
        // survives the round trip. It is then printed with N2 in the current culture: 1234.5
        // becomes "1,234.50" under en-US. Text that does not parse is shown as is.
        if (IsNumericReportColumn(column) && decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n)) return n.ToString("N2");
        return Convert.ToString(value) ?? "";
    }

    /// <summary>
    /// Gives the reminder, minutes and statement tables bordered, padded cells. The table report
    /// styles its own cells with only a bottom border.
    /// </summary>
    static IContainer Cell(IContainer c) => c.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(5);
}
