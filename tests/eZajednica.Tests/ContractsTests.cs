/*
 * UI tests for the contracts registry. They cover creating a contract with a document, adding an
 * annex and renewing the contract. They also check the status each contract gets from its end
 * date, its reminder days and termination. Status reads the Status cell of a contract's grid row
 * and Contract reads chosen columns of one contracts row. Save presses the dialog's save button
 * and returns any messages.
 */
using eZajednica.Data;
using eZajednica.Forms;
using eZajednica.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class ContractsTests : TestBase
{
    static List<string> Save(Form f) => WithDialogs(ButtonNamed(f, "Sačuvaj").PerformClick);

    static object Status(DataGridView grid, long id) => grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToInt64(r.Cells["id"].Value) == id).Cells["Status"].Value;

    /// <summary>
    /// columns goes into the SQL text as given, so a caller can pass a concatenation expression.
    /// </summary>
    static string Contract(string columns, long id) => Convert.ToString(Database.Scalar($"SELECT {columns} FROM contracts WHERE id=$id", new SqliteParameter("$id", id)))!;

    [Fact]
    public void NewContractWithDocumentThenAnnexAndRenewal()
    {
        var view = Show(new ContractsRegistryView()); var grid = Find<DataGridView>(view);
        var source = NewFile("ugovor.pdf", "ugovor"); var end = DateTime.Today.AddDays(10);
        WithDialogs(ButtonNamed(view, "Novi ugovor").PerformClick, f =>
        {
            // Saving the blank form gives exactly one message, which names the building and the
            // title as required.
            Assert.Contains("Zgrada i naziv su obavezni.", Assert.Single(Save(f)));
            Field<TextBox>(f, "Naziv *").Text = "Održavanje interfona"; Field<TextBox>(f, "Broj ugovora").Text = "UG-INT-1";
            Field<DateTimePicker>(f, "Važi do").Value = end;
            Field<FlowLayoutPanel>(f, "Dokument").Controls[0].Text = source; // the path field that 'Izaberi...' fills
            Save(f);
        });
        var id = Id("SELECT id FROM contracts WHERE title='Održavanje interfona'");
        // With 10 days left, the contract is inside its 30 reminder days.
        Assert.Equal("Ističe uskoro", Status(grid, id)); // 10 days left, reminder 30 days
        var stored = Contract("file_path", id);
        // The document is copied into storage under Contracts and the contract's id, and its
        // contents match the source file.
        Assert.StartsWith(Path.Combine(FileStorageService.Root, "Contracts", id.ToString()), stored);
        Assert.Equal("ugovor", File.ReadAllText(stored));
        Assert.Equal("Ugovor|1|KREIRANJE", Database.Scalar("SELECT a.attachment_type||'|'||a.version_no||'|'||h.action FROM contract_attachments a JOIN contract_history h ON h.contract_id=a.contract_id WHERE a.contract_id=$id AND a.file_path=$p", new SqliteParameter("$id", id), new SqliteParameter("$p", stored)));

        // An annex saved with its defaults takes the parent's title prefixed with "Aneks - ", its
        // number with "/A" added, and the same end date.
        Pick(grid, id); WithDialogs(ButtonNamed(view, "Novi aneks").PerformClick, f => Save(f));
        var annex = Id("SELECT id FROM contracts WHERE parent_contract_id=$id", new SqliteParameter("$id", id));
        Assert.Equal($"Aneks - Održavanje interfona|UG-INT-1/A|{end:yyyy-MM-dd}", Contract("title||'|'||contract_no||'|'||end_date", annex));
        Assert.Equal("ANEKS", Database.Scalar("SELECT action FROM contract_history WHERE contract_id=$id", new SqliteParameter("$id", annex)));

        // Renewing moves the end date one year later, raises version_no to 2 and logs the old and
        // new end dates. With a year left, the status is Aktivan again.
        Pick(grid, id); WithDialogs(ButtonNamed(view, "Produži").PerformClick, f => ButtonNamed(f, "Produži").PerformClick()); // offers a year after the old end
        Assert.Equal($"2|{end.AddYears(1):yyyy-MM-dd}", Contract("version_no||'|'||end_date", id));
        Assert.Equal($"{end:yyyy-MM-dd} → {end.AddYears(1):yyyy-MM-dd}", Database.Scalar("SELECT old_values||' → '||new_values FROM contract_history WHERE contract_id=$id AND action='PRODUŽENJE'", new SqliteParameter("$id", id)));
        Assert.Equal("Aktivan", Status(grid, id));
    }

    [Fact]
    public void StatusFollowsEndDateReminderDaysAndTermination()
    {
        // Five cases are checked. Ended yesterday gives Istekao. 40 days left with 30 reminder
        // days gives Aktivan, but with 60 reminder days gives Ističe uskoro. Raskinut stays
        // Raskinut although its end date has passed. No end date gives Aktivan.
        Database.Execute("INSERT INTO contracts(building_id,title,end_date,reminder_days,status) VALUES(1,'Istekao juče',date('now','-1 day'),30,'Aktivan'),(1,'Za 40 dana, podsetnik 30',date('now','+40 day'),30,'Aktivan'),(1,'Za 40 dana, podsetnik 60',date('now','+40 day'),60,'Aktivan'),(1,'Raskinut',date('now','-1 day'),30,'Raskinut'),(1,'Bez kraja',NULL,30,'Aktivan')");
        var view = Show(new ContractsRegistryView()); var grid = Find<DataGridView>(view);
        string[] titles = ["Istekao juče", "Za 40 dana, podsetnik 30", "Za 40 dana, podsetnik 60", "Raskinut", "Bez kraja"];
        Assert.Equal(["Istekao", "Aktivan", "Ističe uskoro", "Raskinut", "Aktivan"], titles.Select(t => Status(grid, Id("SELECT id FROM contracts WHERE title=$t", new SqliteParameter("$t", t)))));
        // Filtering by status keeps only the contract that is inside its reminder window.
        Find<ComboBox>(view).Text = "Ističe uskoro";
        Assert.Equal(["Za 40 dana, podsetnik 60"], grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Naziv"].Value));
    }
}
