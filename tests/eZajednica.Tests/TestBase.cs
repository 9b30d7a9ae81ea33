using System.Net;
using System.Net.Sockets;
using System.Reflection;
using eZajednica.Data;
using eZajednica.Services;
using Xunit;

// The data folder is one process-wide setting (XDG_DATA_HOME), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eZajednica.Tests;

/// <summary>Each test gets its own data folder, the program's schema and demo data, and admin logged in.</summary>
public abstract class TestBase : IDisposable
{
    /// <summary>
    /// A fresh GUID folder per test instance, so no test sees another test's database.
    /// </summary>
    protected readonly string DataHome = Path.Combine(Path.GetTempPath(), "ezajednica-tests", Guid.NewGuid().ToString("N"));

    protected TestBase()
    {
        Directory.CreateDirectory(DataHome);
        // This must be set before InitializeSafely, which creates the database in the folder this
        // variable names.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        DatabaseSafetyService.InitializeSafely();
        Session.UserName = "admin"; Session.FullName = "Administrator"; Session.Role = "Administrator";
    }

    public virtual void Dispose()
    {
        // ToList first, because disposing a form removes it from OpenForms while the loop is
        // walking it.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        // A file still held open leaves the folder behind instead of failing the test.
        try { Directory.Delete(DataHome, true); } catch (IOException) { }
    }

    protected static long Id(string sql, params Microsoft.Data.Sqlite.SqliteParameter[] p) => Convert.ToInt64(Database.Scalar(sql, p) ?? 0L);

    /// <summary>
    /// Runs an action that may open modal windows (MessageBox, dialogs). Each modal window that opens is handed
    /// to <paramref name="answer"/> (which may fill it and must close it); the texts of the windows are returned.
    /// </summary>
    protected static List<string> WithDialogs(Action action, Action<Form>? answer = null)
    {
        var seen = new List<string>();
        var handled = new HashSet<Form>();
        // Windows already open before the action are never answered, only those the action opens.
        var baseline = Application.OpenForms.Cast<Form>().ToList();
        // A WinForms timer ticks on the UI thread, and a modal window's message loop keeps
        // dispatching it. So ticks still run while action() is blocked in ShowDialog.
        using var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList())
            {
                // handled.Add is false for a form already answered, so a window that is still
                // closing is not answered twice.
                if (!f.Modal || baseline.Contains(f) || !handled.Add(f)) continue;
                seen.Add(f.Text + ": " + MessageText(f) + " " + AllText(f));
                if (answer != null) answer(f); else f.Close();
            }
        };
        timer.Start();
        action();
        timer.Stop();
        return seen;
    }

    /// <summary>
    /// Runs an action through WithDialogs, answering each message box with <paramref name="button"/> (else OK) and a file
    /// dialog with <paramref name="path"/>; returns the message boxes' texts ("title: message", one a line).
    /// </summary>
    protected static string Dialogs(Action action, string button = "Yes", string? path = null)
    {
        var said = new List<string>();
        WithDialogs(action, f =>
        {
            // File dialogs get the path rather than a button. A null path fails here.
            if (f.GetType().Name == "DialogForm") { PickFile(f, path!); return; }
            said.Add(f.Text + ": " + MessageText(f));
            // Falls back to OK when the asked-for button is absent, as with a plain notice under
            // the default "Yes".
            ButtonNamed(f, All<Button>(f).Any(b => b.Text == button) ? button : "OK").PerformClick();
        });
        return string.Join("\n", said);
    }

    /// <summary>
    /// Answers Mono's open or save file dialog: types the path into 'File name' and presses Open or Save, once the dialog's
    /// thread has listed its folder (a dialog closed before that thread reports back crashes the runner).
    /// </summary>
    protected static void PickFile(Form dialog, string path)
    {
        (Private(Private(Find<ListView>(dialog), "vfs"), "worker") as Thread)?.Join(10000); Application.DoEvents();
        // The exact ComboBox type (not a subclass) with free text is the 'File name' box.
        Find<ComboBox>(dialog, c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Find<Button>(dialog, b => b.Text is "Open" or "Save").PerformClick();
    }

    /// <summary>Mono's MessageBox draws its message itself and keeps it in a private field.</summary>
    static string MessageText(Form f) => Convert.ToString(Private(f, "msgbox_text")) ?? "";

    /// <summary>
    /// Gives null for a null object or a missing field instead of throwing.
    /// </summary>
    protected static object? Private(object? o, string field) => o?.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(o);

    /// <summary>All visible text in a control tree (labels, boxes, grids' headers).</summary>
    protected static string AllText(Control c) => c.Text + " " + string.Join(" ", c.Controls.Cast<Control>().Select(AllText));

    /// <summary>Finds a control in a tree (depth first) that matches.</summary>
    protected static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control
        => All<T>(root).First(x => match == null || match(x));

    protected static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            foreach (var d in All<T>(c)) yield return d;
        }
    }

    protected static Button ButtonNamed(Control root, string text) => Find<Button>(root, b => b.Text.Trim() == text);

    /// <summary>Shows a view in a window, as MainForm hosts it.</summary>
    protected static T Show<T>(T view) where T : Control
    {
        var host = new Form { Width = 1400, Height = 900 }; host.Show();
        host.SuspendLayout(); view.Dock = DockStyle.Fill; host.Controls.Add(view); host.ResumeLayout(true); eZajednica.Forms.Ui.PrepareView(view); Application.DoEvents(); Application.DoEvents(); // the second runs what the view queued (BeginInvoke) during the first
        return view;
    }

    /// <summary>The control beside a label in a form table.</summary>
    protected static T Field<T>(Control root, string label) where T : Control
    {
        var lb = Find<Label>(root, l => l.Text == label); var t = (TableLayoutPanel)lb.Parent!;
        // The field is the control in column 1 of the label's row.
        return (T)t.GetControlFromPosition(1, t.GetRow(lb))!;
    }

    /// <summary>Makes the first row that matches (or the row with that id) the grid's current row.</summary>
    protected static void Pick(DataGridView g, Func<DataGridViewRow, bool> match) => g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(match).Cells.Cast<DataGridViewCell>().First(c => c.Visible);
    protected static void Pick(DataGridView g, long id) => Pick(g, r => Convert.ToInt64(r.Cells["id"].Value) == id);

    protected static void Tab(Control root, int index) { Find<TabControl>(root).SelectedIndex = index; Application.DoEvents(); }

    protected string NewFile(string name, string text) { var p = Path.Combine(DataHome, name); File.WriteAllText(p, text); return p; }

    /// <summary>A free local port for a stand-in server, and the wait until the server listens on it.</summary>
    protected static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    /// <summary>A demo unit of 'Braće Ribnikar 8' by its number.</summary>
    protected static long Unit(string number) => Id("SELECT u.id FROM units u JOIN buildings b ON b.id=u.building_id WHERE b.name='Braće Ribnikar 8' AND u.number=$n", new Microsoft.Data.Sqlite.SqliteParameter("$n", number));

    /// <summary>Picks building, unit and the unit's charge of a category in the IPS view, the way a user picks from the lists.</summary>
    protected static void ChooseCharge(Control view, long unit, string category)
    {
        // The ids go to the first three SearchLookups in tree order: building, unit, charge.
        var ids = new[] { Id("SELECT building_id FROM units WHERE id=$u", new Microsoft.Data.Sqlite.SqliteParameter("$u", unit)), unit, Id("SELECT id FROM charges WHERE unit_id=$u AND category=$c", new Microsoft.Data.Sqlite.SqliteParameter("$u", unit), new Microsoft.Data.Sqlite.SqliteParameter("$c", category)) };
        var lookups = All<eZajednica.Forms.SearchLookup>(view).ToList();
        // Setting SelectedId raises no SelectionChangeCommitted, which fires only on a user's
        // pick. It is invoked by reflection so the view reacts as it would to a user.
        for (var i = 0; i < 3; i++) { lookups[i].SelectedId = ids[i]; typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(lookups[i], [EventArgs.Empty]); }
    }

    /// <summary>Starts Debian's aiosmtpd (the SMTP stand-in) on a free port; Output holds what it printed once it is killed.</summary>
    protected static (System.Diagnostics.Process Server, int Port, Task<string> Output) StartSmtp()
    {
        var port = FreePort();
        // -u keeps Python's output unbuffered, so what the server printed is not lost when it is
        // killed.
        var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/python3", $"-u -m aiosmtpd -n -l 127.0.0.1:{port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Reading starts at once, before the wait, so the server never blocks on a full output
        // pipe.
        var output = server.StandardOutput.ReadToEndAsync(); AwaitPort(port);
        return (server, port, output);
    }

    /// <summary>
    /// Up to 50 tries, 100 ms apart (about 5 s). After that it returns without error and leaves the
    /// caller's connect to fail.
    /// </summary>
    protected static void AwaitPort(int port) { for (var i = 0; i < 50; i++) try { new TcpClient("127.0.0.1", port).Dispose(); return; } catch (SocketException) { Thread.Sleep(100); } }
}
