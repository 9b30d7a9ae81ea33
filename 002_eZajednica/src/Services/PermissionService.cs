/*
 * Answers role permission checks from role_permissions, with Demand adding a warning message box
 * for UI callers.
 */
using eZajednica.Data;

namespace eZajednica.Services;

public static class PermissionService
{
    public static bool Can(string module, string action = "View")
    {
        // Administrators bypass the table entirely.
        if (Session.Role == "Administrator") return true;
        var v = Database.Scalar("SELECT is_allowed FROM role_permissions WHERE role=$r AND module=$m AND action=$a",
            new Microsoft.Data.Sqlite.SqliteParameter("$r", Session.Role),
            new Microsoft.Data.Sqlite.SqliteParameter("$m", module),
            new Microsoft.Data.Sqlite.SqliteParameter("$a", action));
        // A stored row decides the result: 1 allows, any other number denies.
        if (v is not null && v is not DBNull) return Convert.ToInt32(v) == 1;
        // With no row, only View is allowed, so Edit on an unlisted module is denied.
        return action == "View";
    }
    public static bool Demand(IWin32Window owner, string module, string action = "Edit")
    {
        if (Can(module, action)) return true;
        MessageBox.Show(owner, "Nemate pravo za ovu akciju.", "Pristup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }
}
