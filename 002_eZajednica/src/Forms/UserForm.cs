/*
 * Lets the user create a user account (id 0) or edit an existing one (id above 0) in the users
 * table. The constructor builds the fields and, when editing, loads the stored record. Save checks
 * the required fields, then inserts, or updates with or without a new password hash. It closes
 * with DialogResult.OK only on success, and a database error leaves the dialog open.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Windows.Forms;
using eZajednica.Data;
using eZajednica.Services;

namespace eZajednica.Forms;

public class UserForm : Form
{
    /// <summary>
    /// 0 means a new user, and any positive value is the users.id being edited.
    /// </summary>
    private readonly long id;
    private readonly TextBox username = Ui.TextBox(260), name = Ui.TextBox(260), password = Ui.TextBox(260);
    private readonly ComboBox role = Ui.Combo("Administrator", "Profesionalni upravnik", "Asistent", "Knjigovođa", "Tehnička služba");
    private readonly CheckBox active = new() { Text = "Aktivan", Checked = true, AutoSize = true };
    public UserForm(long id)
    {
        this.id = id; Text = id == 0 ? "Novi korisnik" : "Izmena korisnika"; Size = new(560, 420); Ui.ApplyForm(this); password.UseSystemPasswordChar = true;
        // The password label changes with the mode, since a password is required only for a new
        // user.
        var t = Ui.FormTable(); Ui.Row(t, "Korisničko ime *", username); Ui.Row(t, "Ime i prezime *", name); Ui.Row(t, id == 0 ? "Lozinka *" : "Nova lozinka", password); Ui.Row(t, "Uloga", role); Ui.Row(t, "Status", active); Controls.Add(t);
        Controls.Add(Ui.Toolbar(Ui.Button("Sačuvaj", (_, _) => Save(), 120, true), Ui.Button("Odustani", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }, 110, false)));
        if (id > 0) LoadRecord();
    }
    private void LoadRecord()
    {
        // If no row matches the id, the fields stay at their blank defaults.
        var dt = Database.Query("SELECT * FROM users WHERE id=$id", new SqliteParameter("$id", id)); if (dt.Rows.Count == 0) return;
        // Only an is_active value of exactly 1 counts as active.
        var r = dt.Rows[0]; username.Text = r["username"].ToString(); name.Text = r["full_name"].ToString(); role.Text = r["role"].ToString(); active.Checked = Convert.ToInt32(r["is_active"]) == 1;
    }
    private void Save()
    {
        // Username and full name are always required. A password is required only when creating a
        // user.
        if (string.IsNullOrWhiteSpace(username.Text) || string.IsNullOrWhiteSpace(name.Text) || (id == 0 && string.IsNullOrWhiteSpace(password.Text))) { MessageBox.Show("Popunite obavezna polja."); return; }
        try
        {
            // The password is hashed untrimmed. An edit with a blank password uses the update that
            // leaves password_hash unchanged.
            if (id == 0) Database.Execute("INSERT INTO users(username,password_hash,full_name,role,is_active) VALUES($u,$p,$n,$r,$a)", new SqliteParameter("$u", username.Text.Trim()), new SqliteParameter("$p", Database.HashPassword(password.Text)), new SqliteParameter("$n", name.Text.Trim()), new SqliteParameter("$r", role.Text), new SqliteParameter("$a", active.Checked ? 1 : 0));
            else if (string.IsNullOrWhiteSpace(password.Text)) Database.Execute("UPDATE users SET username=$u,full_name=$n,role=$r,is_active=$a WHERE id=$id", new SqliteParameter("$u", username.Text.Trim()), new SqliteParameter("$n", name.Text.Trim()), new SqliteParameter("$r", role.Text), new SqliteParameter("$a", active.Checked ? 1 : 0), new SqliteParameter("$id", id));
            else Database.Execute("UPDATE users SET username=$u,password_hash=$p,full_name=$n,role=$r,is_active=$a WHERE id=$id", new SqliteParameter("$u", username.Text.Trim()), new SqliteParameter("$p", Database.HashPassword(password.Text)), new SqliteParameter("$n", name.Text.Trim()), new SqliteParameter("$r", role.Text), new SqliteParameter("$a", active.Checked ? 1 : 0), new SqliteParameter("$id", id));
            // OK tells the caller that a row was written. Exceptions, such as a constraint
            // violation on username, skip this line and keep the form open.
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex) { Ui.Error(ex); }
    }
}
