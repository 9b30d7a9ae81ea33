/*
 * Tests that the program's PDF output carries the right content, using the demo data TestBase
 * loads into each test's own data folder. Most tests go through a view: Save shows it, lets a
 * callback select a unit, meeting or charge, presses the export button and answers the save dialog
 * with Pdf. Other tests call PdfReportService directly. In each case Run starts an external tool
 * such as pdftotext or pdfimages, and the test checks the text it prints.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using eZajednica.Data;
using eZajednica.Forms;
using eZajednica.Reports;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class PdfTests : TestBase
{
    /// <summary>
    /// Each test writes the same file name, but inside its own DataHome, so the tests never share a
    /// PDF.
    /// </summary>
    string Pdf => Path.Combine(DataHome, "izlaz.pdf");


    /// <summary>Shows the view, presses its button, answers the save dialog (a modal form under Mono) with Pdf and returns the PDF's text.</summary>
    string Save(Control view, string button, Action<Control>? before = null)
    {
        // The callback runs after Show, once the view has loaded its lists, so a selection made in
        // it sticks.
        Show(view); before?.Invoke(view);
        Dialogs(ButtonNamed(view, button).PerformClick, path: Pdf);
        // The "-" argument makes pdftotext write the text to standard output, which Run returns.
        return Run("pdftotext", $"\"{Pdf}\" -");
    }

    /// <summary>
    /// This is internal and static so that ReportsTests can read its exported PDF the same way.
    /// </summary>
    internal static string Run(string tool, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // The output is read to the end before WaitForExit, so the tool cannot stall on a full
        // output pipe while the test waits for it to exit.
        var output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output;
    }

    [Fact]
    public void ReminderFromFinanceCentreShowsDebtAndLedgerRows()
    {
        var unit = Unit("Stan 1");
        // The view's second combo box is the one set to the unit.
        var text = Save(new FinanceCenterView(), "PDF opomena", v => All<ComboBox>(v).ElementAt(1).SelectedValue = unit);
        // The expected debt is the sum of all the unit's charges, formatted with N2 in the current
        // culture, just as the PDF is expected to print it.
        var debt = Convert.ToDecimal(Database.Scalar("SELECT SUM(amount) FROM charges WHERE unit_id=$u", new SqliteParameter("$u", unit)));
        Assert.Contains($"{debt:N2} RSD", text);
        Assert.Contains("Vlasnik: Marko Marković", text);
        Assert.Contains("Redovno održavanje", text);
        Assert.Contains("Investicioni fond", text);
        Assert.Contains("1/1", text);
    }

    [Fact]
    public void MinutesFromMeetingsCentreShowAttendeesAndDecisions()
    {
        // Id returns the first matching meeting. The attendee added here must then appear in the
        // minutes.
        var meeting = Id("SELECT id FROM meetings WHERE status='Održana'");
        Database.Execute("INSERT INTO meeting_attendees(meeting_id,attendee_name,representation,share,is_present) VALUES($m,'Đorđe Šćepanović','Vlasnik',25,1)", new SqliteParameter("$m", meeting));
        var text = Save(new MeetingsCenterView(), "PDF zapisnik", v => Pick(Find<DataGridView>(v), meeting));
        Assert.Contains("Đorđe Šćepanović", text);
        Assert.Contains("1. Usvajanje godišnjeg izveštaja", text);
        Assert.Contains("ZA: 62 | PROTIV: 8 | UZDRŽANI: 5 | Rezultat: Usvojeno", text);
    }

    [Fact]
    public void UnitStatementShowsRunningBalance()
    {
        var unit = Unit("Stan 1");
        // The payment is dated tomorrow, so it sorts after every demo entry of the unit.
        Database.Execute("INSERT INTO payments(building_id,unit_id,payment_date,payer,description,amount,reference_no) SELECT building_id,id,date('now','+1 day'),'Marko','Uplata',1000,'97-1' FROM units WHERE id=$u", new SqliteParameter("$u", unit));
        PdfReportService.CreateUnitStatement(unit, Pdf);
        var text = Run("pdftotext", $"\"{Pdf}\" -");
        // The running balance must appear in order. First comes the row showing charge 1500,
        // payment 0 and balance 1500. Next, 2699 appears after the second charge of 1199. Last,
        // the total is 2699 minus the payment of 1000, which gives 1699.
        var first = text.IndexOf($"{1500m:N2}\n\n{0m:N2}\n\n{1500m:N2}"); var second = text.IndexOf($"{2699m:N2}"); var last = text.IndexOf($"Saldo: {1699m:N2} RSD");
        // Passing the text as the message shows the whole extracted PDF when the order check
        // fails.
        Assert.True(first >= 0 && first < second && second < last, text);
    }

    [Fact]
    public void TableReportShowsEveryRowOverTwoPages()
    {
        var table = new System.Data.DataTable();
        table.Columns.Add("id"); table.Columns.Add("Datum"); table.Columns.Add("Opis"); table.Columns.Add("Zaduženje", typeof(decimal));
        // Forty rows of 100 each make a total of 4000, which is more than one page holds.
        for (var i = 1; i <= 40; i++) table.Rows.Add(i, "2026-01-15", $"Čišćenje stepeništa {i}", 100m);
        PdfReportService.CreateTableReport("Analitička kartica", "Braće Ribnikar 8", table, Pdf);
        var text = Run("pdftotext", $"\"{Pdf}\" -");
        // The trailing newline stops "1" from matching inside "10" through "19".
        for (var i = 1; i <= 40; i++) Assert.Contains($"Čišćenje stepeništa {i}\n", text);
        Assert.Contains($"Zaduženo: {4000m:N2} RSD", text);
        Assert.Contains("strana 1/2", text);
        Assert.Contains("strana 2/2", text);
    }

    [Fact]
    public void IpsPdfHoldsQrImageAndPayload()
    {
        var view = new IpsPaymentsView();
        var text = Save(view, "Izvezi PDF", v => ChooseCharge(v, Unit("Stan 1"), "REDOVNO"));
        var payload = Find<TextBox>(view, t => t.Multiline).Text;
        Assert.StartsWith("K:PR|V:01|C:1|R:", payload);
        // Whitespace is stripped from both sides, since pdftotext may wrap the long payload across
        // lines.
        Assert.Contains(Regex.Replace(payload, @"\s", ""), Regex.Replace(text, @"\s", ""));
        // The pdfimages listing must name an image, so the QR code is embedded as a picture and
        // not drawn as text.
        Assert.Contains("image", Run("pdfimages", $"-list \"{Pdf}\""));
    }
}
