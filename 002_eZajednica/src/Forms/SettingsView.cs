/*
 * Shows and edits the application's system settings on five tabs: company data, SMTP mail, backup,
 * payments and security/updates. The constructor builds every tab and then calls LoadData, which
 * fills the controls from the single app_settings row (id 1) and from key/value entries read
 * through SystemSettingsService. Save writes everything back to those same two stores. The SMTP
 * test, the update check and the manual backup each call Save first, so the services they call run
 * after the on-screen values have been stored.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using eZajednica.Data;
using eZajednica.Services;

namespace eZajednica.Forms;

public class SettingsView : UserControl
{
    /// <summary>
    /// Docked to Fill so the tab strip takes the space left over once the toolbar and title added
    /// after it in Build are laid out.
    /// </summary>
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The first seven boxes map to columns of app_settings row 1. The web box is stored as the
    /// company_web setting instead.
    /// </summary>
    private readonly TextBox company = Ui.TextBox(260), tax = Ui.TextBox(260), reg = Ui.TextBox(260), address = Ui.TextBox(260), phone = Ui.TextBox(260), email = Ui.TextBox(260), web = Ui.TextBox(260), logo = Ui.TextBox(260);
    private readonly TextBox smtpHost = Ui.TextBox(260), smtpFrom = Ui.TextBox(260), smtpFromName = Ui.TextBox(260), smtpUser = Ui.TextBox(260), smtpPass = Ui.TextBox(260), smtpReply = Ui.TextBox(260), smtpBcc = Ui.TextBox(260);
    /// <summary>
    /// The limits here match the Math.Clamp bounds in LoadData. A stored value is clamped before it
    /// is assigned, because NumericUpDown throws if Value is set outside Minimum..Maximum.
    /// </summary>
    private readonly NumericUpDown smtpPort = new() { Minimum = 1, Maximum = 65535, Value = 587, Width = 140 };
    private readonly NumericUpDown smtpTimeout = new() { Minimum = 1000, Maximum = 120000, Increment = 1000, Value = 30000, Width = 140 };
    private readonly CheckBox smtpSsl = new() { Text = "SSL/TLS", AutoSize = true, Checked = true };
    private readonly CheckBox smtpHtml = new() { Text = "HTML poruke", AutoSize = true };
    private readonly TextBox testRecipient = Ui.TextBox(260);
    private readonly CheckBox backupEnabled = new() { Text = "Automatski backup", AutoSize = true };
    /// <summary>
    /// Its three items are stored as text in backup_frequency, and LoadData defaults the value to
    /// "Daily".
    /// </summary>
    private readonly ComboBox backupFrequency = Ui.Combo("Daily", "Weekly", "Monthly");
    private readonly TextBox backupFolder = Ui.TextBox(260);
    /// <summary>
    /// Range 1–365, matching the clamp on backup_retention in LoadData.
    /// </summary>
    private readonly NumericUpDown backupRetention = new() { Minimum = 1, Maximum = 365, Value = 30, Width = 140 };
    private readonly TextBox paymentRecipient = Ui.TextBox(260), paymentAccount = Ui.TextBox(260), paymentModel = Ui.TextBox(260), paymentCode = Ui.TextBox(260), paymentPurpose = Ui.TextBox(260);
    private readonly ComboBox currency = Ui.Combo("RSD", "EUR");
    private readonly NumericUpDown sessionMinutes = new() { Minimum = 5, Maximum = 1440, Value = 60, Width = 140 };
    private readonly NumericUpDown minPassword = new() { Minimum = 4, Maximum = 64, Value = 8, Width = 140 };
    private readonly CheckBox auditEnabled = new() { Text = "Logovanje aktivnosti", AutoSize = true, Checked = true };
    private readonly CheckBox updateCheck = new() { Text = "Proveravaj novu verziju", AutoSize = true };
    private readonly TextBox updateUrl = Ui.TextBox(260);

    /// <summary>
    /// Build has to run before LoadData, because LoadData assigns to the controls that Build places
    /// on the tabs.
    /// </summary>
    public SettingsView() { Build(); LoadData(); }
    private void Build()
    {
        tabs.TabPages.Add(Page("Firma", CompanyPanel()));
        tabs.TabPages.Add(Page("SMTP", SmtpPanel()));
        tabs.TabPages.Add(Page("Backup", BackupPanel()));
        tabs.TabPages.Add(Page("Finansije i IPS", FinancePanel()));
        tabs.TabPages.Add(Page("Bezbednost i ažuriranja", SecurityPanel()));
        Controls.Add(tabs);
        // Osveži reloads from storage and discards unsaved edits. Company boxes are left as they
        // are if row 1 does not exist.
        Controls.Add(Ui.Toolbar(Ui.Button("Sačuvaj sva podešavanja", (_, _) => Save(), 190, true), Ui.Button("Osveži", (_, _) => LoadData())));
        Controls.Add(Ui.Title("Podešavanja sistema"));
    }
    /// <summary>
    /// Wraps a panel in a tab page, making the panel fill the page and giving the page 12px padding
    /// on a white background.
    /// </summary>
    private static TabPage Page(string name, Control c) { var p = new TabPage(name); c.Dock = DockStyle.Fill; c.Margin = Padding.Empty; p.Padding = new(12); p.BackColor = Color.White; p.AutoScroll = false; p.UseVisualStyleBackColor = false; p.Controls.Add(c); return p; }
    private Control CompanyPanel()
    {
        var t = Ui.FormTable(); Ui.Row(t, "Naziv firme", company); Ui.Row(t, "PIB", tax); Ui.Row(t, "Matični broj", reg); Ui.Row(t, "Adresa", address); Ui.Row(t, "Telefon", phone); Ui.Row(t, "Email", email); Ui.Row(t, "Web", web);
        // The logo box is widened to 420px so that a full file path fits next to its browse
        // button.
        var f = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill }; logo.Width = 420; f.Controls.Add(logo); f.Controls.Add(Ui.Button("Izaberi...", (_, _) => ChooseLogo())); Ui.Row(t, "Logo firme", f);
        return t;
    }
    private Control SmtpPanel()
    {
        // Masks the password as it is typed. The plain text is still kept in smtpPass.Text and
        // saved with SetSecret.
        smtpPass.UseSystemPasswordChar = true;
        var t = Ui.FormTable(); Ui.Row(t, "SMTP host *", smtpHost); Ui.Row(t, "Port", smtpPort); Ui.Row(t, "Zaštita", smtpSsl); Ui.Row(t, "Pošiljalac email *", smtpFrom); Ui.Row(t, "Naziv pošiljaoca", smtpFromName); Ui.Row(t, "Korisničko ime", smtpUser); Ui.Row(t, "Lozinka", smtpPass); Ui.Row(t, "Reply-To", smtpReply); Ui.Row(t, "BCC administratoru", smtpBcc); Ui.Row(t, "Timeout (ms)", smtpTimeout); Ui.Row(t, "Format", smtpHtml);
        var f = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill }; testRecipient.Width = 320; testRecipient.PlaceholderText = "test@example.com"; f.Controls.Add(testRecipient); f.Controls.Add(Ui.Button("Testiraj slanje", (_, _) => TestSmtp(), 130, true)); Ui.Row(t, "Test primalac", f);
        return t;
    }
    private Control BackupPanel()
    {
        var t = Ui.FormTable(); Ui.Row(t, "Status", backupEnabled); Ui.Row(t, "Učestalost", backupFrequency); Ui.Row(t, "Broj kopija", backupRetention);
        var f = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill }; backupFolder.Width = 420; f.Controls.Add(backupFolder); f.Controls.Add(Ui.Button("Izaberi...", (_, _) => ChooseBackup())); Ui.Row(t, "Backup folder", f);
        Ui.Row(t, "Akcija", Ui.Button("Napravi backup odmah", (_, _) => CreateBackup(), 170, true));
        return t;
    }
    private Control FinancePanel()
    {
        var t = Ui.FormTable(); Ui.Row(t, "Valuta", currency); Ui.Row(t, "Primalac za uplate", paymentRecipient); Ui.Row(t, "Račun primaoca", paymentAccount); Ui.Row(t, "Model", paymentModel); Ui.Row(t, "Šifra plaćanja", paymentCode); Ui.Row(t, "Podrazumevana svrha", paymentPurpose);
        return t;
    }
    private Control SecurityPanel()
    {
        var t = Ui.FormTable(); Ui.Row(t, "Trajanje sesije (min)", sessionMinutes); Ui.Row(t, "Minimalna dužina lozinke", minPassword); Ui.Row(t, "Audit", auditEnabled); Ui.Row(t, "Ažuriranja", updateCheck); Ui.Row(t, "URL za proveru", updateUrl);
        var f = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        f.Controls.Add(Ui.Button("Proveri ažuriranja", async (_, _) => await CheckUpdates(), 160, true));
        // Shows the running assembly's product version next to the check button, for comparison
        // with what the update check reports.
        f.Controls.Add(new Label { AutoSize = true, Text = "Trenutna verzija: " + Application.ProductVersion, Margin = new(12, 9, 0, 0), ForeColor = Ui.Muted });
        Ui.Row(t, "Provera", f);
        return t;
    }

    /// <summary>
    /// Fills every control from storage. Company identity fields come from app_settings row 1, and
    /// everything else comes from named settings with defaults.
    /// </summary>
    private void LoadData()
    {
        var dt = Database.Query("SELECT * FROM app_settings WHERE id=1");
        // With no row 1, the company boxes keep whatever text they already hold, because nothing
        // clears them.
        if (dt.Rows.Count > 0)
        {
            var r = dt.Rows[0];
            // Convert.ToString turns a DBNull column into an empty string rather than throwing.
            company.Text = Convert.ToString(r["company_name"]);
            tax.Text = Convert.ToString(r["tax_id"]);
            reg.Text = Convert.ToString(r["registration_no"]);
            address.Text = Convert.ToString(r["address"]);
            phone.Text = Convert.ToString(r["phone"]);
            email.Text = Convert.ToString(r["email"]);
            logo.Text = Convert.ToString(r["logo_path"]);
        }
        web.Text = SystemSettingsService.Get("company_web");
        smtpHost.Text = SystemSettingsService.Get("smtp_host");
        // A stored value outside the range is pulled to the nearest bound before it is assigned.
        // For example, 70000 becomes 65535 and 0 becomes 1, so an out-of-range value can't make
        // the assignment throw.
        smtpPort.Value = Math.Clamp(SystemSettingsService.GetInt("smtp_port", 587), 1, 65535);
        smtpSsl.Checked = SystemSettingsService.GetBool("smtp_ssl", true);
        smtpFrom.Text = SystemSettingsService.Get("smtp_from");
        smtpFromName.Text = SystemSettingsService.Get("smtp_from_name", "eZajednica");
        smtpUser.Text = SystemSettingsService.Get("smtp_user");
        // The password is read with GetSecret, the counterpart of the SetSecret call in Save, and
        // not with plain Get.
        smtpPass.Text = SystemSettingsService.GetSecret("smtp_password");
        smtpReply.Text = SystemSettingsService.Get("smtp_reply_to");
        smtpBcc.Text = SystemSettingsService.Get("smtp_bcc");
        // The timeout is stored in milliseconds and kept within 1000–120000, the same bounds as
        // the control.
        smtpTimeout.Value = Math.Clamp(SystemSettingsService.GetInt("smtp_timeout", 30000), 1000, 120000);
        smtpHtml.Checked = SystemSettingsService.GetBool("smtp_html");
        backupEnabled.Checked = SystemSettingsService.GetBool("backup_enabled");
        backupFrequency.Text = SystemSettingsService.Get("backup_frequency", "Daily");
        backupRetention.Value = Math.Clamp(SystemSettingsService.GetInt("backup_retention", 30), 1, 365);
        backupFolder.Text = SystemSettingsService.Get("backup_directory");
        currency.Text = SystemSettingsService.Get("currency", "RSD");
        paymentRecipient.Text = SystemSettingsService.Get("payment_recipient");
        paymentAccount.Text = SystemSettingsService.Get("payment_account");
        // When nothing is stored, the payment fields show defaults: model "97", code "289" and a
        // default purpose text.
        paymentModel.Text = SystemSettingsService.Get("payment_model", "97");
        paymentCode.Text = SystemSettingsService.Get("payment_code", "289");
        paymentPurpose.Text = SystemSettingsService.Get("payment_purpose", "Mesečna obaveza");
        sessionMinutes.Value = Math.Clamp(SystemSettingsService.GetInt("security_session_minutes", 60), 5, 1440);
        minPassword.Value = Math.Clamp(SystemSettingsService.GetInt("security_min_password", 8), 4, 64);
        auditEnabled.Checked = SystemSettingsService.GetBool("security_audit", true);
        updateCheck.Checked = SystemSettingsService.GetBool("update_check", false);
        updateUrl.Text = SystemSettingsService.Get("update_url");
    }
    /// <summary>
    /// Persists every control. showMessage is false only when called from CheckUpdates, which saves
    /// silently before its own dialog appears.
    /// </summary>
    private void Save(bool showMessage = true)
    {
        // This upsert inserts row 1 the first time and updates it afterwards, so app_settings
        // holds a single company row with id 1. Each value is trimmed first.
        Database.Execute("INSERT INTO app_settings(id,company_name,tax_id,registration_no,address,phone,email,logo_path) VALUES(1,$c,$t,$r,$a,$p,$e,$l) ON CONFLICT(id) DO UPDATE SET company_name=$c,tax_id=$t,registration_no=$r,address=$a,phone=$p,email=$e,logo_path=$l",
            new SqliteParameter("$c", company.Text.Trim()), new SqliteParameter("$t", tax.Text.Trim()), new SqliteParameter("$r", reg.Text.Trim()), new SqliteParameter("$a", address.Text.Trim()), new SqliteParameter("$p", phone.Text.Trim()), new SqliteParameter("$e", email.Text.Trim()), new SqliteParameter("$l", logo.Text.Trim()));
        SystemSettingsService.Set("company_web", web.Text.Trim());
        SystemSettingsService.Set("smtp_host", smtpHost.Text.Trim());
        // NumericUpDown.Value is a decimal, so it is stored as its string form, such as "587".
        SystemSettingsService.Set("smtp_port", smtpPort.Value.ToString());
        // Checkboxes are stored as "1" or "0".
        SystemSettingsService.Set("smtp_ssl", smtpSsl.Checked ? "1" : "0");
        SystemSettingsService.Set("smtp_from", smtpFrom.Text.Trim());
        SystemSettingsService.Set("smtp_from_name", smtpFromName.Text.Trim());
        SystemSettingsService.Set("smtp_user", smtpUser.Text.Trim());
        // The password is stored untrimmed, so leading or trailing spaces are saved as part of it.
        SystemSettingsService.SetSecret("smtp_password", smtpPass.Text);
        SystemSettingsService.Set("smtp_reply_to", smtpReply.Text.Trim());
        SystemSettingsService.Set("smtp_bcc", smtpBcc.Text.Trim());
        SystemSettingsService.Set("smtp_timeout", smtpTimeout.Value.ToString());
        SystemSettingsService.Set("smtp_html", smtpHtml.Checked ? "1" : "0");
        SystemSettingsService.Set("backup_enabled", backupEnabled.Checked ? "1" : "0");
        // Combo values are stored as displayed, without trimming.
        SystemSettingsService.Set("backup_frequency", backupFrequency.Text);
        SystemSettingsService.Set("backup_retention", backupRetention.Value.ToString());
        SystemSettingsService.Set("backup_directory", backupFolder.Text.Trim());
        SystemSettingsService.Set("currency", currency.Text);
        SystemSettingsService.Set("payment_recipient", paymentRecipient.Text.Trim());
        SystemSettingsService.Set("payment_account", paymentAccount.Text.Trim());
        SystemSettingsService.Set("payment_model", paymentModel.Text.Trim());
        SystemSettingsService.Set("payment_code", paymentCode.Text.Trim());
        SystemSettingsService.Set("payment_purpose", paymentPurpose.Text.Trim());
        SystemSettingsService.Set("security_session_minutes", sessionMinutes.Value.ToString());
        SystemSettingsService.Set("security_min_password", minPassword.Value.ToString());
        SystemSettingsService.Set("security_audit", auditEnabled.Checked ? "1" : "0");
        SystemSettingsService.Set("update_check", updateCheck.Checked ? "1" : "0");
        SystemSettingsService.Set("update_url", updateUrl.Text.Trim());
        if (showMessage) MessageBox.Show("Podešavanja su sačuvana.");
    }
    /// <summary>
    /// Saves silently first so the stored update flag and URL match the screen, then lets
    /// UpdateService check and prompt with this control as owner.
    /// </summary>
    private async System.Threading.Tasks.Task CheckUpdates() { Save(false); await UpdateService.CheckAndPromptAsync(this, false); }

    private void TestSmtp()
    {
        // The save runs before the recipient check, so the settings are stored even when the test
        // stops for a missing address.
        Save();
        if (string.IsNullOrWhiteSpace(testRecipient.Text)) { MessageBox.Show("Unesite test email adresu."); return; }
        // Any failure from SmtpService.Send, such as a bad host or rejected credentials, is caught
        // and shown through Ui.Error instead of crashing the form.
        try { SmtpService.Send(testRecipient.Text.Trim(), "eZajednica – test SMTP podešavanja", "SMTP podešavanja su uspešno testirana."); MessageBox.Show("Test poruka je poslata."); }
        catch (Exception ex) { Ui.Error(ex); }
    }
    /// <summary>
    /// Only the chosen path is placed in the box. Nothing is copied or saved until Save runs.
    /// </summary>
    private void ChooseLogo() { using var d = new OpenFileDialog { Filter = "Slike|*.png;*.jpg;*.jpeg;*.bmp" }; if (d.ShowDialog() == DialogResult.OK) logo.Text = d.FileName; }
    private void ChooseBackup() { using var d = new FolderBrowserDialog(); if (d.ShowDialog() == DialogResult.OK) backupFolder.Text = d.SelectedPath; }
    /// <summary>
    /// Saves first so that BackupService sees the current folder and retention. Then it creates a
    /// manual backup labelled as coming from settings and shows the returned path.
    /// </summary>
    private void CreateBackup()
    {
        Save();
        try
        {
            var path = BackupService.CreateBackup("Ručno iz podešavanja");
            MessageBox.Show("Backup je kreiran:\n" + path);
        }
        catch (Exception ex) { Ui.Error(ex); }
    }
}
