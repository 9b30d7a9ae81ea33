/*
 * UI tests for the finance centre's panels: unit ledger, batch charges, bank statement import,
 * debtors, opening balances, and the single charge and payment forms. Tab shows the centre,
 * switches to the tab holding the named panel and returns that panel. Each test then drives the
 * panel and checks the charges, payments and import rows it wrote.
 */
using System.Data;
using eZajednica.Data;
using eZajednica.Forms;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class FinanceTests : TestBase
{
    static UserControl Tab(string panel)
    {
        var view = Show(new FinanceCenterView());
        // The tab is found by the type name of its first control.
        var tabs = Find<TabControl>(view); tabs.SelectedIndex = tabs.TabPages.Cast<TabPage>().ToList().FindIndex(p => p.Controls[0].GetType().Name == panel);
        // DoEvents lets the newly selected tab create and load its panel before it is searched.
        Application.DoEvents();
        return Find<UserControl>(view, c => c.GetType().Name == panel);
    }

    [Fact]
    public void UnitLedgerRunningBalanceAndChargeDeleteOnlyInOpenPeriod()
    {
        long unit = Id("SELECT id FROM units WHERE building_id=1 AND number='Stan 1'");
        // A payment of 1000 on the second day of the current month, so it falls inside the current
        // period.
        Database.Execute("INSERT INTO payments(building_id,unit_id,payment_date,payer,amount) VALUES(1,$u,date('now','start of month','+1 day'),'Marko',1000)", new SqliteParameter("$u", unit));
        var ledger = Tab("UnitLedgerPanel");
        // The unit combo is the one bound to id and label.
        Find<ComboBox>(ledger, c => c.ValueMember == "id" && c.DisplayMember == "label").SelectedValue = unit;
        var grid = Find<DataGridView>(ledger);
        // The rows after the first carry the running balance: 2699 after the charge, then 2699 −
        // 1000 = 1699 after the payment.
        Assert.Equal(new[] { 2699m, 1699m }, grid.Rows.Cast<DataGridViewRow>().Skip(1).Select(r => (decimal)r.Cells["saldo"].Value));
        Assert.Contains($"Saldo: {1699m:N2} RSD", AllText(ledger));

        // Locking every period of building 1 must block deleting a charge, so both charges remain.
        Database.Execute("UPDATE accounting_periods SET status='Zaključan' WHERE building_id=1");
        Pick(grid, r => (string)r.Cells["entity_type"].Value == "charge");
        Assert.Contains("je zaključan", Dialogs(() => ButtonNamed(ledger, "Obriši zaduženje").PerformClick()));
        Assert.Equal(2L, Id("SELECT COUNT(*) FROM charges WHERE unit_id=$u", new SqliteParameter("$u", unit)));

        // Once the periods are reopened, the delete goes through: one charge remains and the
        // ledger shows two rows.
        Database.Execute("UPDATE accounting_periods SET status='Otvoren' WHERE building_id=1");
        Dialogs(() => ButtonNamed(ledger, "Obriši zaduženje").PerformClick());
        Assert.Equal(1L, Id("SELECT COUNT(*) FROM charges WHERE unit_id=$u", new SqliteParameter("$u", unit)));
        Assert.Equal(2, grid.Rows.Count);
    }

    [Fact]
    public void BatchChargesPreviewPerMethodReferencePostingAndRepeatWarning()
    {
        var panel = Tab("BatchChargesPanel");
        var combos = All<ComboBox>(panel).ToList();
        // The category combo is the name-bound one with 8 items, and the amount base is set to 10.
        combos.First(c => c.DisplayMember == "name" && c.Items.Count == 8).Text = "Redovno održavanje";
        Find<NumericUpDown>(panel).Value = 10;
        var method = combos.First(c => c.Items.Contains("Po površini"));
        var preview = Find<DataGridView>(panel);
        var units = Database.Query("SELECT number,area,ownership_share,payment_reference_code FROM units WHERE building_id=1 ORDER BY number").AsEnumerable().ToList();
        // Each method index is checked against its base. Index 0 charges a flat 1 × 10 per unit, 1
        // charges area × 10 and 2 charges ownership_share × 10, each rounded to 2 decimals.
        foreach (var (index, column) in new[] { (0, ""), (1, "area"), (2, "ownership_share") })
        {
            method.SelectedIndex = index;
            ButtonNamed(panel, "Prikaži obračun").PerformClick();
            Assert.Equal(units.Select(u => Math.Round((column == "" ? 1m : Convert.ToDecimal(u[column])) * 10, 2)), preview.Rows.Cast<DataGridViewRow>().Select(r => (decimal)r.Cells["Iznos"].Value));
        }
        // References take the form "1-<unit code>-<yyyyMM>", for building 1 and the current month.
        Assert.Equal(units.Select(u => $"1-{u["payment_reference_code"]}-{DateTime.Today:yyyyMM}"), preview.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Poziv na broj"].Value));

        Dialogs(() => ButtonNamed(panel, "Proknjiži zaduženja").PerformClick());
        var posted = Database.Query("SELECT amount,reference_no FROM charges WHERE category='Redovno održavanje' AND substr(charge_date,1,7)=$p ORDER BY reference_no", new SqliteParameter("$p", DateTime.Today.ToString("yyyy-MM")));
        // One charge is posted for each unit of building 1, using the last preview shown.
        Assert.Equal(4, posted.Rows.Count);
        Assert.Equal(250.0, posted.Rows.Cast<DataRow>().Single(r => (string)r["reference_no"] == $"1-1-{DateTime.Today:yyyyMM}")["amount"]); // the last preview: share 25 × 10

        ButtonNamed(panel, "Prikaži obračun").PerformClick();
        // Posting the same category and month again warns of a double charge, and answering No
        // posts nothing.
        Assert.StartsWith("Moguće duplo zaduženje", Dialogs(() => ButtonNamed(panel, "Proknjiži zaduženja").PerformClick(), "No"));
        Assert.Equal(4L, Id("SELECT COUNT(*) FROM charges WHERE category='Redovno održavanje'"));

        // A preview of one building is not posted for another chosen after it.
        combos.First(c => c.DisplayMember == "name" && c.Items.Count == 3).SelectedValue = 2L;
        // After another building is chosen, the earlier preview is no longer accepted and nothing
        // is posted.
        Assert.Equal(": Prvo prikažite obračun.", Dialogs(() => ButtonNamed(panel, "Proknjiži zaduženja").PerformClick()));
        Assert.Equal(4L, Id("SELECT COUNT(*) FROM charges WHERE category='Redovno održavanje'"));
    }

    [Fact]
    public void BankImportMatchesByReferenceThenUnitNumberAndWritesTickedMatchedRows()
    {
        long stan2 = Id("SELECT id FROM units WHERE building_id=1 AND number='Stan 2'");
        // Stan 7 exists only in building 2, so its number identifies a single unit.
        long stan7 = Database.Execute("INSERT INTO units(building_id,number,type) VALUES(2,'Stan 7','Stan')");
        // A charge on Stan 2 with reference 1-2-202612 gives the import a reference to match.
        Database.Execute("INSERT INTO charges(building_id,unit_id,charge_date,category,description,amount,reference_no) VALUES(1,$u,date('now'),'REDOVNO','Test',1500,'1-2-202612')", new SqliteParameter("$u", stan2));
        var semicolon = Path.Combine(DataHome, "izvod1.csv");
        // A quoted text may hold the delimiter; the decimal separator is the last of ',' and '.'; "Garaža 1" is in every building.
        File.WriteAllLines(semicolon, ["Datum;Uplatilac;Opis;Iznos;PozivNaBroj", "2026-12-15;Ana;Uplata za Stan 1;1.500,00;1-2-202612", "05.12.2026;Ivana;\"Stan 7; decembar\";\"1,234.50\";", "2026-12-16;Niko;Nepoznato;100,00;", "2026-12-17;Marko;Garaža 1;50,00;", "2026-12-17;Jovan;Stan 7;n/a;"]);
        var panel = Tab("BankImportPanel");
        var grid = Find<DataGridView>(panel);
        // The CSV is loaded through the file dialog, which is answered with this path.
        Dialogs(() => ButtonNamed(panel, "Učitaj CSV").PerformClick(), path: semicolon);
        ButtonNamed(panel, "Automatski poveži").PerformClick();
        Assert.Equal(stan2, (long)grid.Rows[0].Cells["unit_id"].Value); // the reference wins over "Stan 1" in the text
        // The second row matches Stan 7 by the number in its quoted description, and "Nepoznato"
        // finds nothing. "Garaža 1" exists in several buildings, so it stays unmatched (0). The
        // last row still matches Stan 7.
        Assert.Equal(new[] { stan7, 0L, 0L, stan7 }, grid.Rows.Cast<DataGridViewRow>().Skip(1).Select(r => (long)r.Cells["unit_id"].Value));
        Assert.Equal(new[] { true, true, true, true, false }, grid.Rows.Cast<DataGridViewRow>().Select(r => (bool)r.Cells["Uvezi"].Value)); // an unreadable amount is not ticked
        // The culture is switched only for this check and is restored in finally.
        var culture = Thread.CurrentThread.CurrentCulture; Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("sr-Latn-RS");
        try { Assert.Equal("5.12.2026.", grid.Rows[1].Cells["Datum"].FormattedValue); } // a day-first date is shown as written
        finally { Thread.CurrentThread.CurrentCulture = culture; }
        // Only ticked rows with a unit are written. Ana's "1.500,00" becomes 1500 (last separator
        // ','), and Ivana's "1,234.50" becomes 1234.5 (last separator '.').
        Dialogs(() => ButtonNamed(panel, "Uvezi označene").PerformClick());
        Assert.Equal("1500.0/Ana|1234.5/Ivana", Convert.ToString(Database.Scalar("SELECT group_concat(amount||'/'||payer,'|') FROM (SELECT * FROM payments WHERE bank_statement_no='izvod1.csv' ORDER BY id)")));
        // row_count counts all 5 data rows, while matched_count is 2, the number of payments
        // written from this file.
        Assert.Equal("5/2", Convert.ToString(Database.Scalar("SELECT row_count||'/'||matched_count FROM bank_imports WHERE file_name='izvod1.csv'")));

        var comma = Path.Combine(DataHome, "izvod2.csv");
        // A comma-delimited file with a '.' decimal is read as 1500.5 and matched by reference to
        // Stan 2.
        File.WriteAllLines(comma, ["Datum,Uplatilac,Opis,Iznos,PozivNaBroj", "2026-12-18,Pera,Uplata,1500.50,1-2-202612"]);
        Dialogs(() => ButtonNamed(panel, "Učitaj CSV").PerformClick(), path: comma);
        ButtonNamed(panel, "Automatski poveži").PerformClick();
        Dialogs(() => ButtonNamed(panel, "Uvezi označene").PerformClick());
        Assert.Equal(1500.5, Database.Scalar("SELECT amount FROM payments WHERE bank_statement_no='izvod2.csv' AND unit_id=$u", new SqliteParameter("$u", stan2)));
    }

    [Fact]
    public void DebtorsListPerBuildingAndItsCsv()
    {
        var panel = Tab("RemindersPanel");
        var grid = Find<DataGridView>(panel);
        // The expected count is the units whose charges exceed their non-reversed payments. A unit
        // without charges gives NULL and is not counted.
        var debt = Id("SELECT COUNT(*) FROM units u WHERE (SELECT SUM(amount) FROM charges WHERE unit_id=u.id)-COALESCE((SELECT SUM(amount) FROM payments WHERE unit_id=u.id AND is_reversed=0),0)>0");
        Assert.Equal(debt, grid.Rows.Count);
        // Filtering by building 2 leaves only that building's debtors.
        Find<ComboBox>(panel).SelectedValue = 2L;
        ButtonNamed(panel, "Prikaži dužnike").PerformClick();
        Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("Milana Tepića 20", r.Cells["Zgrada"].Value));
        var csv = Path.Combine(DataHome, "duznici.csv");
        Dialogs(() => ButtonNamed(panel, "Izvoz CSV").PerformClick(), path: csv);
        var lines = File.ReadAllLines(csv);
        Assert.Equal("Zgrada;Deo;Vlasnik;Email;Dug", lines[0]);
        // The CSV holds a header plus one line for each grid row.
        Assert.Equal(grid.Rows.Count + 1, lines.Length);
    }

    [Fact]
    public void OpeningBalanceDebtIsChargeOverpaymentIsPaymentNeverBothOnOneUnit()
    {
        var panel = Tab("OpeningBalancePanel");
        var grid = Find<DataGridView>(panel);
        // Row 0 gets a debt and row 1 an overpayment.
        grid.Rows[0].Cells["Dug"].Value = 1200.0; grid.Rows[1].Cells["Pretplata"].Value = 300.0;
        long debtor = Convert.ToInt64(grid.Rows[0].Cells["id"].Value), payer = Convert.ToInt64(grid.Rows[1].Cells["id"].Value);
        // The debt is saved as a charge and the overpayment as a payment, both named 'Početno
        // stanje', under one opening_balances record.
        Dialogs(() => ButtonNamed(panel, "Sačuvaj početno stanje").PerformClick());
        Assert.Equal(1200.0, Database.Scalar("SELECT amount FROM charges WHERE category='Početno stanje' AND unit_id=$u", new SqliteParameter("$u", debtor)));
        Assert.Equal(300.0, Database.Scalar("SELECT amount FROM payments WHERE payer='Početno stanje' AND unit_id=$u", new SqliteParameter("$u", payer)));
        Assert.Equal(1L, Id("SELECT COUNT(*) FROM opening_balances"));

        // Entering both values on one row is refused and adds no opening_balances record.
        grid.Rows[0].Cells["Dug"].Value = 10.0; grid.Rows[0].Cells["Pretplata"].Value = 20.0;
        Assert.EndsWith("uneseni su i dug i pretplata.", Dialogs(() => ButtonNamed(panel, "Sačuvaj početno stanje").PerformClick()));
        Assert.Equal(1L, Id("SELECT COUNT(*) FROM opening_balances"));
    }

    [Fact]
    public void PaletteChargeAndPaymentNeedAmountAndDescription()
    {
        var charge = new ChargeForm(); charge.Show();
        var amount = Find<NumericUpDown>(charge);
        // With nothing entered the save is refused, and the same message follows when only the
        // description is set.
        Assert.Equal(": Opis i iznos su obavezni.", Dialogs(() => ButtonNamed(charge, "Sačuvaj").PerformClick()));
        All<TextBox>(charge).First().Text = "Popravka interfona";
        Assert.Equal(": Opis i iznos su obavezni.", Dialogs(() => ButtonNamed(charge, "Sačuvaj").PerformClick())); // amount still 0
        amount.Value = 2500;
        Assert.Equal("", Dialogs(() => ButtonNamed(charge, "Sačuvaj").PerformClick()));
        // The saved charge goes to building 1 with status Otvoreno.
        Assert.Equal(2500.0, Database.Scalar("SELECT amount FROM charges WHERE description='Popravka interfona' AND building_id=1 AND status='Otvoreno'"));

        var payment = new PaymentForm(); payment.Show();
        // A payment with amount 0 is refused, while 700 is saved.
        Assert.Equal(": Iznos mora biti veći od nule.", Dialogs(() => ButtonNamed(payment, "Sačuvaj").PerformClick()));
        Find<NumericUpDown>(payment).Value = 700;
        ButtonNamed(payment, "Sačuvaj").PerformClick();
        Assert.Equal(1L, Id("SELECT COUNT(*) FROM payments WHERE amount=700 AND building_id=1"));
    }
}
