/*
 * Tests locking of accounting periods and the calendar view. The locking test starts building 1
 * with no period rows. It then checks that locking needs a reason, that each status change writes
 * a history row, and that ChargeForm refuses a charge in a locked month and accepts it again after
 * unlocking. The calendar tests move the demo dates into the current month, check which sources
 * the grid shows for all buildings or for one, and add, edit and delete manual events while
 * automatic ones can't be deleted.
 */
using eZajednica.Data;
using eZajednica.Finance;
using eZajednica.Forms;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class PeriodsAndCalendarTests : TestBase
{
    /// <summary>
    /// Fills the charge form's first text box and its amount, presses Sačuvaj and returns the texts
    /// of any message boxes, or an empty string when none opened. It relies on the form's default
    /// date being in the current month, the month the test locks.
    /// </summary>
    static string SaveCharge()
    {
        using var charge = new ChargeForm(); charge.Show();
        All<TextBox>(charge).First().Text = "Vanredni trošak"; Find<NumericUpDown>(charge).Value = 900;
        return Dialogs(() => ButtonNamed(charge, "Sačuvaj").PerformClick());
    }

    [Fact]
    public void LockingNeedsReasonWritesHistoryBlocksChargesOfTheMonthAndUnlockingOpensIt()
    {
        Database.Execute("DELETE FROM accounting_periods WHERE building_id=1"); // a period with no row yet counts as open
        var view = Show(new AccountingPeriodsView());
        var reason = Find<TextBox>(view, t => t.Multiline);
        // The leading ": " comes from Dialogs' "title: message" format, because the box has an
        // empty title.
        Assert.Equal(": Unesite razlog promene statusa perioda.", Dialogs(() => ButtonNamed(view, "Zaključaj").PerformClick()));
        Assert.False(AccountingPeriodService.IsLocked(1, DateTime.Today));

        reason.Text = "Mesec zatvoren";
        Dialogs(() => ButtonNamed(view, "Zaključaj").PerformClick());
        Assert.True(AccountingPeriodService.IsLocked(1, DateTime.Today));
        // The user name comes from Session, which TestBase sets to admin.
        Assert.Equal("Otvoren>Zaključan: Mesec zatvoren/admin", Database.Scalar("SELECT old_status||'>'||new_status||': '||reason||'/'||user_name FROM accounting_period_history WHERE building_id=1"));
        Assert.Contains("je zaključan", SaveCharge());
        Assert.Equal(0L, Id("SELECT COUNT(*) FROM charges WHERE description='Vanredni trošak'"));

        reason.Text = "Ispravka";
        Dialogs(() => ButtonNamed(view, "Otključaj").PerformClick());
        // The two rows for this month are the lock and then the unlock, keyed by period in yyyy-MM
        // form.
        Assert.Equal(2L, Id("SELECT COUNT(*) FROM accounting_period_history WHERE building_id=1 AND period=$p", new SqliteParameter("$p", DateTime.Today.ToString("yyyy-MM"))));
        // An empty string means no message box opened, so the save went through.
        Assert.Equal("", SaveCharge());
        Assert.Equal(1L, Id("SELECT COUNT(*) FROM charges WHERE description='Vanredni trošak'"));
    }

    [Fact]
    public void CalendarMonthShowsEverySourceForAllBuildingsOrOne()
    {
        // Every demo deadline moved into this month; one manual event into the next.
        Database.Execute("UPDATE meetings SET meeting_date=$d||' 18:00'; UPDATE maintenance_plans SET next_due_date=$d; UPDATE contracts SET end_date=$d; UPDATE invoices SET due_date=$d; UPDATE calendar_events SET event_date=$d; UPDATE calendar_events SET event_date=date($d,'+1 month') WHERE id=1",
            new SqliteParameter("$d", new DateTime(DateTime.Today.Year, DateTime.Today.Month, 2).ToString("yyyy-MM-dd")));
        // With no filter chosen, the view lists the current month for every building.
        var view = Show(new CalendarView());
        var grid = Find<DataGridView>(view);
        // Joins the distinct values of the Izvor column, sorted, so that the set of sources
        // compares as one string.
        string Sources() => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Izvor"].Value).Distinct().OrderBy(x => x));
        // The manual event with id 1 was moved to next month, so it must not be listed.
        Assert.Equal("Plan održavanja,Ručni događaj,Skupština,Ugovor,Ulazni račun", Sources());
        Assert.Equal(11, grid.Rows.Count); // 3 of the 4 manual events, 2 meetings, 2 plans, 2 contracts, 2 invoices

        // The combo's values are longs, so the building id has to be 2L. Pressing Prikaži reloads
        // the grid for that building only.
        Find<ComboBox>(view).SelectedValue = 2L;
        ButtonNamed(view, "Prikaži").PerformClick();
        Assert.Equal("Plan održavanja,Ručni događaj,Skupština,Ugovor,Ulazni račun", Sources());
        Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("Milana Tepića 20", r.Cells["Zgrada"].Value));
    }

    [Fact]
    public void ManualEventsAreAddedEditedDeletedAutomaticOnesStay()
    {
        var view = Show(new CalendarView());
        var grid = Find<DataGridView>(view);
        // The new event takes today's date by default, and the next query looks it up by that
        // date.
        WithDialogs(() => ButtonNamed(view, "Novi događaj").PerformClick(), f => { Find<TextBox>(f).Text = "Očitavanje vodomera"; ButtonNamed(f, "Sačuvaj").PerformClick(); });
        long id = Id("SELECT id FROM calendar_events WHERE title='Očitavanje vodomera' AND event_date=$d", new SqliteParameter("$d", DateTime.Today.ToString("yyyy-MM-dd")));

        Pick(grid, r => (string)r.Cells["Naslov"].Value == "Očitavanje vodomera");
        WithDialogs(() => ButtonNamed(view, "Izmeni").PerformClick(), f => { Find<TextBox>(f).Text = "Očitavanje kalorimetara"; ButtonNamed(f, "Sačuvaj").PerformClick(); });
        Assert.Equal("Očitavanje kalorimetara", Database.Scalar("SELECT title FROM calendar_events WHERE id=$id", new SqliteParameter("$id", id)));

        // Any non-manual row will do, because deleting an automatic event must be refused with a
        // message.
        Pick(grid, r => (string)r.Cells["Izvor"].Value != "Ručni događaj");
        Assert.Equal(": Automatski događaj se briše ili menja u izvornom modulu.", Dialogs(() => ButtonNamed(view, "Obriši").PerformClick()));
        Pick(grid, r => (string)r.Cells["Naslov"].Value == "Očitavanje kalorimetara");
        // Dialogs answers Yes by default, so any confirmation the delete asks for is accepted.
        Dialogs(() => ButtonNamed(view, "Obriši").PerformClick());
        Assert.Equal(0L, Id("SELECT COUNT(*) FROM calendar_events WHERE id=$id", new SqliteParameter("$id", id)));
    }
}
