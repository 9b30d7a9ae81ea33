/*
 * Tests maintenance plans: creating one, recording an execution with a document, turning it into a
 * work order, and how the next due date follows the frequency. Plan reads a plan as last done,
 * next due and status joined by bars, with a dash for an empty date. Execute selects a plan row
 * and opens the execution dialog. It sets date and status, optionally picks a document through the
 * file dialog, then saves.
 */
using eZajednica.Data;
using eZajednica.Forms;
using eZajednica.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class MaintenanceTests : TestBase
{
    static object? Plan(long id) => Database.Scalar("SELECT COALESCE(last_done_date,'-')||'|'||COALESCE(next_due_date,'-')||'|'||status FROM maintenance_plans WHERE id=$id", new SqliteParameter("$id", id));

    static void Execute(MaintenanceView v, long plan, DateTime date, string status, string? document = null)
    {
        Pick(Find<DataGridView>(v), plan);
        WithDialogs(() => ButtonNamed(v, "Evidentiraj izvršenje").PerformClick(), f =>
        {
            Field<DateTimePicker>(f, "Datum").Value = date; Field<ComboBox>(f, "Status").Text = status;
            if (document != null) WithDialogs(() => ButtonNamed(f, "Izaberi...").PerformClick(), d => PickFile(d, document));
            ButtonNamed(f, "Sačuvaj").PerformClick();
        });
    }

    [Fact]
    public void Plan_IsMadeCarriedOutAndTurnedIntoAWorkOrder()
    {
        var v = Show(new MaintenanceView());
        WithDialogs(() => ButtonNamed(v, "Novi plan").PerformClick(), f =>
        {
            Field<TextBox>(f, "Naziv aktivnosti *").Text = "Servis hidrofora"; Field<ComboBox>(f, "Učestalost").Text = "Kvartalno";
            // Unchecking the next-due picker leaves that date to the form, which derives it from
            // the last execution and the frequency.
            Field<DateTimePicker>(f, "Poslednje izvršenje").Value = new DateTime(2026, 1, 31); Field<DateTimePicker>(f, "Naredni rok").Checked = false;
            ButtonNamed(f, "Sačuvaj").PerformClick();
        });
        long id = Id("SELECT id FROM maintenance_plans WHERE title='Servis hidrofora'");
        // Quarterly from 31 January lands on 30 April, the last day of that month, since April has
        // no 31st.
        Assert.Equal("2026-01-31|2026-04-30|Planirano", Plan(id));

        Execute(v, id, new DateTime(2026, 3, 10), "Izvršeno", NewFile("zapisnik.pdf", "servis"));
        // The next due date counts from the recorded execution: 10 March plus three months is 10
        // June.
        Assert.Equal("2026-03-10|2026-06-10|Planirano", Plan(id));
        var done = Database.Query("SELECT performed_date||'|'||status||'|'||user_name AS what,document_path FROM maintenance_history WHERE maintenance_plan_id=$id", new SqliteParameter("$id", id)).Rows[0];
        Assert.Equal("2026-03-10|Izvršeno|admin", done["what"]);
        // The chosen file is copied with its content into the storage root's Maintenance folder
        // named by the plan id.
        Assert.Equal(Path.Combine(FileStorageService.Root, "Maintenance", id.ToString()), Path.GetDirectoryName((string)done["document_path"]));
        Assert.Equal("servis", File.ReadAllText((string)done["document_path"]));

        Pick(Find<DataGridView>(v), id);
        var shown = WithDialogs(() => ButtonNamed(v, "Kreiraj radni nalog").PerformClick());
        long order = Id("SELECT id FROM service_requests WHERE title='Servis hidrofora'");
        Assert.Contains($"Kreiran radni nalog #{order}.", shown.Single());
        // Exactly one history row links the plan to the new order.
        Assert.Equal(1L, Id("SELECT COUNT(*) FROM maintenance_history WHERE maintenance_plan_id=$id AND work_order_id=$w", new SqliteParameter("$id", id), new SqliteParameter("$w", order)));
    }

    [Fact]
    public void NextDue_FollowsTheFrequency_OneOffHasNone_AndAPostponementStaysOnThePlan()
    {
        var v = Show(new MaintenanceView());
        long yearly = Id("SELECT id FROM maintenance_plans WHERE frequency='Godišnje'");
        Execute(v, yearly, new DateTime(2028, 2, 29), "Odloženo");
        // A yearly step from 29 February 2028 lands on 28 February 2029, and the postponed status
        // is kept on the plan.
        Assert.Equal("2028-02-29|2029-02-28|Odloženo", Plan(yearly));

        long monthly = Id("SELECT id FROM maintenance_plans WHERE frequency='Mesečno'");
        // Turning the monthly plan into a one-off covers the case without a next date.
        Database.Execute("UPDATE maintenance_plans SET frequency='Jednokratno' WHERE id=$id", new SqliteParameter("$id", monthly));
        Execute(v, monthly, new DateTime(2026, 5, 4), "Izvršeno");
        // After execution a one-off plan gets no next due date and its status returns to
        // Planirano.
        Assert.Equal("2026-05-04|-|Planirano", Plan(monthly));
    }
}
