/*
 * Drives meeting windows through their dialogs and checks the stored meeting, attendees and
 * decisions. AddAttendee opens the attendee dialog from a workspace, fills name, share and
 * presence, and saves; Quorum reads a meeting's stored present quorum. Quorum is the sum of
 * present attendees' shares, recomputed when attendees are added or deleted and capped at 100. A
 * decision is adopted once its yes share reaches the required majority.
 */
using eZajednica.Data;
using eZajednica.Forms;
using Microsoft.Data.Sqlite;
using Xunit;

namespace eZajednica.Tests;

public class MeetingsTests : TestBase
{
    static void AddAttendee(Form workspace, string name, decimal share, bool present)
        => WithDialogs(() => ButtonNamed(workspace, "Dodaj prisutnog").PerformClick(), a =>
        {
            Field<TextBox>(a, "Ime i prezime *").Text = name; Field<NumericUpDown>(a, "Udeo %").Value = share; Field<CheckBox>(a, "Prisustvo").Checked = present;
            ButtonNamed(a, "Sačuvaj").PerformClick();
        });

    static object? Quorum(long id) => Database.Scalar("SELECT quorum_present FROM meetings WHERE id=$id", new SqliteParameter("$id", id));

    [Fact]
    public void Meeting_IsHeldWithAttendeesQuorumAndADecision()
    {
        var v = Show(new MeetingsCenterView());
        WithDialogs(() => ButtonNamed(v, "Nova skupština").PerformClick(), w =>
        {
            Field<SearchLookup>(w, "Stambena zajednica *").SelectedId = 1; Field<TextBox>(w, "Naslov *").Text = "Godišnja skupština";
            // Saving is wrapped so any message it shows is dismissed.
            WithDialogs(() => ButtonNamed(w, "Sačuvaj").PerformClick());
        });
        long id = Id("SELECT id FROM meetings WHERE title='Godišnja skupština' AND building_id=1");

        // The new meeting is selected in the list before its workspace is opened.
        Pick(Find<DataGridView>(v), id);
        WithDialogs(() => ButtonNamed(v, "Otvori centar").PerformClick(), w =>
        {
            // Tab 1 holds the attendees and tab 2 the decisions.
            Tab(w, 1);
            AddAttendee(w, "Marko Marković", 25, true); AddAttendee(w, "Ana Jovanović", 30.5m, true); AddAttendee(w, "Petar Petrović", 20, false);
            Tab(w, 2);
            WithDialogs(() => ButtonNamed(w, "Nova odluka").PerformClick(), d =>
            {
                Field<TextBox>(d, "Naslov odluke *").Text = "Sanacija krova"; Field<NumericUpDown>(d, "Potrebna većina %").Value = 50; Field<NumericUpDown>(d, "ZA %").Value = 55.5m;
                ButtonNamed(d, "Sačuvaj").PerformClick();
            });
            w.Close();
        });
        // Present shares give 25 + 30.5 = 55.5; the absent attendee's 20 is left out.
        Assert.Equal(55.5, Quorum(id));
        Assert.Equal(3L, Id("SELECT COUNT(*) FROM meeting_attendees WHERE meeting_id=$id", new SqliteParameter("$id", id)));
        // A yes share of 55.5 against a required 50 gives Usvojena.
        Assert.Equal("Sanacija krova|Usvojena", Database.Scalar("SELECT title||'|'||result FROM decisions WHERE meeting_id=$id", new SqliteParameter("$id", id)));
    }

    [Fact]
    public void Quorum_IsTheSumOfPresentShares_AndFollowsADeletedAttendee()
    {
        // Uses the demo meeting already held; the checks at the end show it has no other
        // attendees.
        long id = Id("SELECT id FROM meetings WHERE status='Održana'");
        using var form = new MeetingWorkspaceForm(id);
        WithDialogs(() => form.ShowDialog(), w =>
        {
            Tab(w, 1);
            AddAttendee(w, "Ivana Ilić", 40, true); AddAttendee(w, "Petar Petrović", 35, false);
            // On this tab only the attendees' grid is visible, which is how it is found.
            Pick(Find<DataGridView>(w, g => g.Visible), Id("SELECT id FROM meeting_attendees WHERE attendee_name='Ivana Ilić'"));
            // Deleting the only present attendee, at 40, brings the quorum back to 0 while the
            // absent one stays.
            Dialogs(() => ButtonNamed(w, "Obriši").PerformClick());
            w.Close();
        });
        Assert.Equal(0.0, Quorum(id));
        Assert.Equal("Petar Petrović", Database.Scalar("SELECT group_concat(attendee_name) FROM meeting_attendees WHERE meeting_id=$id", new SqliteParameter("$id", id)));
    }

    [Fact]
    public void NewMeeting_StaysOpenWhileAttendeesAreAdded_AndQuorumStopsAt100()
    {
        var open = new List<bool>();
        // A workspace built without an id is a new meeting, and adding attendees must not end its
        // modal loop.
        using var form = new MeetingWorkspaceForm();
        WithDialogs(() => form.ShowDialog(), w =>
        {
            Field<SearchLookup>(w, "Stambena zajednica *").SelectedId = 1; Field<TextBox>(w, "Naslov *").Text = "Skupština sa punomoćjima";
            Tab(w, 1);
            AddAttendee(w, "Marko Marković", 60, true); open.Add(w.DialogResult == DialogResult.None); // a result ends the modal window
            AddAttendee(w, "Ana Jovanović", 50, true); open.Add(w.DialogResult == DialogResult.None);
            w.Close();
        });
        Assert.Equal(new[] { true, true }, open);
        long id = Id("SELECT id FROM meetings WHERE title='Skupština sa punomoćjima'");
        // Present shares of 60 + 50 = 110 are stored as 100.
        Assert.Equal(100.0, Quorum(id));
        Database.Execute("UPDATE meetings SET quorum_present=110 WHERE id=$id", new SqliteParameter("$id", id)); // stored so by an earlier version
        using var old = new MeetingForm(id);
        // A stored value above 100 is shown as 100 in the form's quorum field.
        Assert.Equal(100m, Field<NumericUpDown>(old, "Prisutan kvorum %").Value);
    }

    [Fact]
    public void Decision_ResultFollowsYesVotesAgainstTheRequiredMajority()
    {
        long id = Id("SELECT id FROM meetings WHERE status='Održana'");
        var results = new List<string>();
        using var form = new MeetingWorkspaceForm(id);
        WithDialogs(() => form.ShowDialog(), w =>
        {
            Tab(w, 2);
            WithDialogs(() => ButtonNamed(w, "Nova odluka").PerformClick(), d =>
            {
                Field<TextBox>(d, "Naslov odluke *").Text = "Zamena interfona"; Field<NumericUpDown>(d, "Potrebna većina %").Value = 66.67m;
                // The result follows the yes share as it changes: 66.66 falls short of 66.67, and
                // an equal 66.67 is enough.
                foreach (var yes in new[] { 66.66m, 66.67m }) { Field<NumericUpDown>(d, "ZA %").Value = yes; results.Add(Field<ComboBox>(d, "Rezultat").Text); }
                ButtonNamed(d, "Sačuvaj").PerformClick();
            });
            w.Close();
        });
        Assert.Equal(new[] { "Nije usvojena", "Usvojena" }, results);
        // The last yes share set, 66.67, is the one saved.
        Assert.Equal("Usvojena", Database.Scalar("SELECT result FROM decisions WHERE title='Zamena interfona'"));
    }

    [Fact]
    public void Palette_NewAssembly_Saves()
    {
        using var form = new MeetingForm();
        // Only the title is filled; the building, the status Planirana and the required quorum 50
        // come from the form's defaults.
        WithDialogs(() => Ui.ShowDialogCentered(form), f => { Field<TextBox>(f, "Naslov *").Text = "Vanredna skupština"; ButtonNamed(f, "Sačuvaj").PerformClick(); });
        Assert.Equal("Braće Ribnikar 8|Planirana|50.0", Database.Scalar("SELECT b.name||'|'||m.status||'|'||m.quorum_required FROM meetings m JOIN buildings b ON b.id=m.building_id WHERE m.title='Vanredna skupština'"));
    }
}
