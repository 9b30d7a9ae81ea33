using eZajednica.Data;
using eZajednica.Services;
using Xunit;

// The data folder is one process-wide setting (XDG_DATA_HOME), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eZajednica.Tests;

/// <summary>Each test gets its own data folder, the program's schema and demo data, and admin logged in.</summary>
public abstract class TestBase : IDisposable
{
    protected readonly string DataHome = Path.Combine(Path.GetTempPath(), "ezajednica-tests", Guid.NewGuid().ToString("N"));

    protected TestBase()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        DatabaseSafetyService.InitializeSafely();
        Session.UserName = "admin"; Session.FullName = "Administrator"; Session.Role = "Administrator";
    }

    public virtual void Dispose()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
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
        var baseline = Application.OpenForms.Cast<Form>().ToList();
        using var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList())
            {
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

    /// <summary>Mono's MessageBox draws its message itself and keeps it in a private field.</summary>
    static string MessageText(Form f) => Convert.ToString(f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f)) ?? "";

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
}
