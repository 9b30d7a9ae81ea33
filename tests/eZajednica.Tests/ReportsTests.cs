/*
 * Tests ReportsView, which the constructor shows and which all tests use through its four combo
 * boxes. Column reads a grid column formatted as N2. Summary is the text of the single label
 * docked at the bottom. The tests check a unit's running balance and its CSV and PDF export, check
 * entrance and building totals under the date filter, and print a long report both to a preview
 * and to a printer named PDF, counting the pages of each.
 */
using System.Diagnostics;
using eZajednica.Data;
using eZajednica.Forms;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class ReportsTests : TestBase
{
    readonly ReportsView view;
    readonly List<ComboBox> combos; // izveštaj, zgrada, ulaz, stan

    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets a fresh view over its own data
    /// folder.
    /// </summary>
    public ReportsTests() { view = Show(new ReportsView()); combos = All<ComboBox>(view).ToList(); }

    /// <summary>
    /// Values are formatted as N2 so they compare with the test's expectations in the same culture.
    /// </summary>
    IEnumerable<string> Column(string name) => Find<DataGridView>(view).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToDecimal(r.Cells[name].Value).ToString("N2"));

    string Summary => All<Label>(view).Single(l => l.Dock == DockStyle.Bottom).Text;

    [Fact]
    public void UnitReportShowsRunningBalanceAndGoesToCsvAndPdf()
    {
        combos[3].SelectedValue = Unit("Stan 2"); // demo: 1,500.00 and 1,364.00 charged on the 1st, 1,500.00 paid 4 days ago
        // The balance runs 1500 after the first charge, then 2864 after 1364 more, then 1364 after
        // the payment of 1500.
        Assert.Equal([$"{1500m:N2}", $"{2864m:N2}", $"{1364m:N2}"], Column("Saldo"));
        Assert.EndsWith($"Saldo: {1364m:N2} RSD", Summary);

        var csv = Path.Combine(DataHome, "kartica.csv");
        // The path answers the save dialog, and the returned text is the confirming message box.
        Assert.Equal(": CSV izveštaj je sačuvan.", Dialogs(ButtonNamed(view, "Izvezi CSV").PerformClick, path: csv));
        var lines = File.ReadAllLines(csv);
        Assert.Equal("\"Analitička kartica – Stan Stan 2\"", lines[0]);
        Assert.Equal("\"Datum\";\"Vrsta\";\"Kategorija\";\"Opis\";\"Poziv na broj\";\"Zaduženje\";\"Uplata\";\"Saldo\"", lines[3]);
        Assert.Equal(7, lines.Length);
        // The last line is the payment, quoted and separated by semicolons like every field, and
        // it ends with the final balance.
        Assert.EndsWith($"\"Uplata\";\"\";\"Uplata mesečnih obaveza\";\"97-2\";\"{0m:N2}\";\"{1500m:N2}\";\"{1364m:N2}\"", lines[6]);

        var pdf = Path.Combine(DataHome, "kartica.pdf");
        Assert.Equal(": PDF izveštaj je sačuvan.", Dialogs(ButtonNamed(view, "Izvezi PDF").PerformClick, path: pdf));
        Assert.Contains($"Saldo: {1364m:N2} RSD", PdfTests.Run("pdftotext", $"\"{pdf}\" -"));
    }

    [Fact]
    public void EntranceAndBuildingTotalsFollowTheDateFilter()
    {
        combos[0].Text = "Po ulazu"; combos[2].SelectedIndex = 1; // Ulaz A
        Assert.Equal([$"{1500m:N2}", $"{1500m:N2}", $"{2699m:N2}", $"{2864m:N2}"], Column("Zaduženo")); // Garaža 1, Lokal 1, Stan 1, Stan 2
        // Garaža 1 has a balance of 0, so its 1500 was fully paid.
        Assert.Equal([$"{0m:N2}", $"{1500m:N2}", $"{2699m:N2}", $"{1364m:N2}"], Column("Saldo"));
        combos[0].Text = "Po zgradi";
        // The building total of 8563 is the sum of the four entrance rows above: 1500 + 1500 +
        // 2699 + 2864.
        Assert.Equal([$"{8563m:N2}"], Column("Zaduženo"));
        // Paid is 3000: the 1500 of Garaža 1 and the 1500 of Stan 2.
        Assert.Equal([$"{3000m:N2}"], Column("Uplaćeno"));

        var stan1 = Unit("Stan 1");
        // An old charge of 500 and a later payment of 300, both dated in 2020, let the date filter
        // be tested apart from the demo data.
        Database.Execute("INSERT INTO charges(building_id,unit_id,charge_date,category,description,amount) SELECT building_id,id,'2020-01-31','REDOVNO','Januar',500 FROM units WHERE id=$u", new SqliteParameter("$u", stan1));
        Database.Execute("INSERT INTO payments(building_id,unit_id,payment_date,amount) SELECT building_id,id,'2020-02-01',300 FROM units WHERE id=$u", new SqliteParameter("$u", stan1));
        var dates = All<DateTimePicker>(view).ToList();
        // Setting Checked turns on the pickers, which are optional. The range covers January 2020.
        dates[0].Checked = true; dates[0].Value = new DateTime(2020, 1, 1); dates[1].Checked = true; dates[1].Value = new DateTime(2020, 1, 31);
        ButtonNamed(view, "Prikaži").PerformClick();
        // Only the January charge falls in the range, and the payment on 1 February is outside it,
        // so the balance is 500.
        Assert.Equal([$"{500m:N2}"], Column("Saldo"));
        // From 1 February with no end date, the 2020 charge drops out but the 300 payment counts.
        // Charged stays 8563 and paid becomes 3000 + 300 = 3300.
        dates[0].Value = new DateTime(2020, 2, 1); dates[1].Checked = false;
        ButtonNamed(view, "Prikaži").PerformClick();
        Assert.Equal([$"{8563m:N2}"], Column("Zaduženo"));
        Assert.Equal([$"{3300m:N2}"], Column("Uplaćeno"));
    }

    [Fact]
    public void PrintPreviewDocumentPrintsEveryRowOnThePdfPrinter()
    {
        var unit = Unit("Stan 2");
        // Adds 80 charges of 100 each, one a day from 2020-01-02.
        for (var day = 1; day <= 80; day++)
            Database.Execute("INSERT INTO charges(building_id,unit_id,charge_date,category,description,amount) SELECT building_id,id,date('2020-01-01','+'||$d||' day'),'REDOVNO','Stavka '||$d,100 FROM units WHERE id=$u", new SqliteParameter("$u", unit), new SqliteParameter("$d", day));
        combos[3].SelectedValue = unit; // 83 rows, 26 to a landscape page
        var outDir = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "PDF"); // cups-pdf's Out in /etc/cups/cups-pdf.conf
        // Starting one second early lets a PDF written at once still count as newer.
        var start = DateTime.Now.AddSeconds(-1);
        var preview = 0;
        WithDialogs(ButtonNamed(view, "Štampa").PerformClick, f =>
        {
            var document = ((PrintPreviewDialog)f).Document;
            var controller = new System.Drawing.Printing.PreviewPrintController();
            // PreviewPrintController renders the pages in memory, so the number of preview pages
            // can be read without a printer.
            document.PrintController = controller; document.Print(); preview = controller.GetPreviewPageInfo().Length;
            // The document is then printed for real to the printer named PDF.
            document.PrintController = new System.Drawing.Printing.StandardPrintController(); document.PrinterSettings.PrinterName = "PDF"; document.Print();
            f.Close();
        });
        string? pdf = null;
        // Polls every 200 ms, up to 100 times (about 20 s), for a PDF written after the start.
        for (var i = 0; i < 100 && pdf == null; i++) { Thread.Sleep(200); pdf = Directory.Exists(outDir) ? Directory.GetFiles(outDir, "*.pdf").FirstOrDefault(p => File.GetLastWriteTime(p) > start) : null; }
        using var info = Process.Start(new ProcessStartInfo("pdfinfo", $"\"{pdf}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // The PDF is deleted once pdfinfo has read it, so the output folder does not fill up.
        var pages = info.StandardOutput.ReadToEnd(); File.Delete(pdf!);
        // Pages are counted: Mono's libgdiplus leaves text drawn into rectangles (the cells) out of printed pages.
        Assert.Equal(4, preview);
        // The printed file must have the same 4 pages as the preview.
        Assert.Matches(@"Pages:\s+4\n", pages);
    }
}
