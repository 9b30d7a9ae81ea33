/*
 * Windows for signing in and for entering and checking a license key. LoginForm checks a user name
 * and password against the users table, fills Session and hands over to MainForm. ActivationForm
 * passes a key to LicenseManager.Activate and reports the outcome through DialogResult.
 * LicenseStatusView shows the result of LicenseManager.ValidateInstalled and reloads it after that
 * dialog ends with a successful activation.
 */
using Microsoft.Data.Sqlite;
using eZajednica.Data;
using eZajednica.Licensing;

namespace eZajednica.Forms;

public sealed class LoginForm : Form
{
    private readonly TextBox username = Ui.TextBox(260), password = Ui.TextBox(260);
    public LoginForm()
    {
        Text = "eZajednica • Prijava"; Size = new(520, 360); Ui.ApplyForm(this); StartPosition = FormStartPosition.CenterScreen; password.UseSystemPasswordChar = true;
        var t = Ui.FormTable(); Ui.Row(t, "Korisničko ime", username); Ui.Row(t, "Lozinka", password); Controls.Add(t);
        var login = Ui.Button("Prijava", (_, _) => Login(), 120, true); AcceptButton = login; Controls.Add(Ui.Toolbar(login));
        if (Ui.LoadLogo() is { } logo) Controls.Add(new PictureBox { Dock = DockStyle.Top, Height = 90, SizeMode = PictureBoxSizeMode.Zoom, Image = logo });
    }
    private void Login()
    {
        // Only active users are found. The user name is trimmed, but the password is checked
        // exactly as typed.
        var dt = Database.Query("SELECT username,full_name,role,password_hash FROM users WHERE username=$u AND is_active=1", new SqliteParameter("$u", username.Text.Trim()));
        // One message covers an unknown user, an inactive one and a wrong password, and the
        // password box is cleared for the next try.
        if (dt.Rows.Count == 0 || !Database.VerifyPassword(password.Text, Convert.ToString(dt.Rows[0]["password_hash"]))) { MessageBox.Show(this, "Pogrešno korisničko ime ili lozinka, ili je korisnik neaktivan.", "Prijava", MessageBoxButtons.OK, MessageBoxIcon.Warning); password.Clear(); return; }
        Session.UserName = dt.Rows[0]["username"].ToString()!; Session.FullName = dt.Rows[0]["full_name"].ToString()!; Session.Role = dt.Rows[0]["role"].ToString()!;
        // The login form is hidden rather than closed, and it closes itself only when the main
        // window closes.
        var main = new MainForm(); main.FormClosed += (_, _) => Close(); Hide(); main.Show();
    }
}

public sealed class ActivationForm : Form
{
    private readonly TextBox key = Ui.TextBox(320);
    public bool LicenseActivated { get; private set; }
    public ActivationForm()
    {
        Text = "Aktivacija licence"; Size = new(560, 360); Ui.ApplyForm(this);
        var t = Ui.FormTable(); Ui.Row(t, "Licencni ključ *", key); Controls.Add(t);
        Controls.Add(Ui.Toolbar(Ui.Button("Aktiviraj", (_, _) => Activate(), 120, true), Ui.Button("Odustani", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }, 110, false)));
    }
    private void Activate()
    {
        // A blank or whitespace-only key is refused before LicenseManager is called.
        if (string.IsNullOrWhiteSpace(key.Text)) { MessageBox.Show("Unesite licencni ključ."); return; }
        var result = LicenseManager.Activate(key.Text);
        if (!result.IsValid) { MessageBox.Show(this, "Licenca nije aktivirana: " + result.Message, "Aktivacija licence", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // LicenseActivated and DialogResult.OK are set only for a valid result, and
        // LicenseStatusView acts only on OK.
        LicenseActivated = true; DialogResult = DialogResult.OK; Close();
    }
}

public sealed class LicenseStatusView : UserControl
{
    private readonly Label state = new() { AutoSize = true, Font = new("Segoe UI", 10F, FontStyle.Bold) }, message = new() { AutoSize = true, MaximumSize = new(640, 0) };
    public LicenseStatusView()
    {
        Dock = DockStyle.Fill; var t = Ui.FormTable(); Ui.Row(t, "Status licence", state); Ui.Row(t, "Poruka", message); Controls.Add(t);
        Controls.Add(Ui.Toolbar(Ui.Button("Aktiviraj licencu", (_, _) => Activate(), 150, true), Ui.Button("Osveži", (_, _) => LoadData())));
        Controls.Add(Ui.Title("Licenca")); LoadData();
    }
    private void LoadData()
    {
        var r = LicenseManager.ValidateInstalled(); state.Text = r.IsValid ? "Važeća" : "Nije važeća"; state.ForeColor = r.IsValid ? Ui.Green : Ui.Red; message.Text = r.Message;
    }
    /// <summary>
    /// The status is reloaded only when the dialog ends with OK, not after a cancel.
    /// </summary>
    private void Activate() { using var f = new ActivationForm(); if (Ui.ShowDialogCentered(f, FindForm()) == DialogResult.OK) LoadData(); }
}
