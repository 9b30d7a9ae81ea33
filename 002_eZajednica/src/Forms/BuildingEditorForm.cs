/*
 * Edits one existing building row. The constructor reads every column into text boxes and two
 * optional date pickers. Save validates the input and writes it back with an audit entry, and
 * Remove asks for confirmation, then hands deactivation or permanent deletion to
 * BuildingDeletionService. Both successful paths set DialogResult to OK before closing, so the
 * opener can tell that something changed, while Odustani only closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using eZajednica.Data;

namespace eZajednica.Forms
{
    /// <summary>
    /// This form never passes None; Remove treats any value other than Deactivate as permanent
    /// deletion.
    /// </summary>
    public enum BuildingRemovalMode
    {
        None = 0,
        Deactivate = 1,
        DeletePermanently = 2
    }

    public sealed class BuildingEditorForm : Form
    {
        /// <summary>
        /// Primary key of the building being edited, fixed for the form's lifetime and used by both
        /// Save and Remove.
        /// </summary>
        private readonly long id;
        private readonly TextBox name = Ui.TextBox(), address = Ui.TextBox(), city = Ui.TextBox(), municipality = Ui.TextBox(), taxId = Ui.TextBox(), registrationNo = Ui.TextBox(),
            bankAccount = Ui.TextBox(), bankName = Ui.TextBox(), managerName = Ui.TextBox(), managerPhone = Ui.TextBox(), managerEmail = Ui.TextBox(), notes = Ui.TextBox(180, true);
        private readonly DateTimePicker contractFrom = Ui.Date(true), contractTo = Ui.Date(true);

        public BuildingEditorForm(long id)
        {
            this.id = id; Text = "Izmena zgrade"; Size = new Size(760, 720); Ui.ApplyForm(this);
            var form = Ui.FormTable();
            Ui.Row(form, "Naziv *", name); Ui.Row(form, "Adresa *", address); Ui.Row(form, "Grad", city); Ui.Row(form, "Opština", municipality);
            Ui.Row(form, "PIB", taxId); Ui.Row(form, "Matični / registarski broj", registrationNo); Ui.Row(form, "Tekući račun", bankAccount); Ui.Row(form, "Banka", bankName);
            Ui.Row(form, "Profesionalni upravnik", managerName); Ui.Row(form, "Telefon upravnika", managerPhone); Ui.Row(form, "Email upravnika", managerEmail);
            Ui.Row(form, "Ugovor važi od", contractFrom); Ui.Row(form, "Ugovor važi do", contractTo); Ui.Row(form, "Napomena", notes);
            Controls.Add(form);
            Controls.Add(Ui.Toolbar(Ui.Button("Sačuvaj", (_, _) => Save(), 120, true), Ui.Button("Odustani", (_, _) => Close(), 110),
                Ui.Button("Deaktiviraj", (_, _) => Remove(BuildingRemovalMode.Deactivate), 120), Ui.Button("Trajno obriši", (_, _) => Remove(BuildingRemovalMode.DeletePermanently), 130)));
            // The id must match an existing row, because an empty result makes Rows[0] throw here,
            // before the form is ever shown.
            var r = Database.Query("SELECT * FROM buildings WHERE id=$id", new SqliteParameter("$id", id)).Rows[0];
            name.Text = Convert.ToString(r["name"]); address.Text = Convert.ToString(r["address"]); city.Text = Convert.ToString(r["city"]); municipality.Text = Convert.ToString(r["municipality"]);
            taxId.Text = Convert.ToString(r["tax_id"]); registrationNo.Text = Convert.ToString(r["registration_no"]); bankAccount.Text = Convert.ToString(r["bank_account"]); bankName.Text = Convert.ToString(r["bank_name"]);
            managerName.Text = Convert.ToString(r["manager_name"]); managerPhone.Text = Convert.ToString(r["manager_phone"]); managerEmail.Text = Convert.ToString(r["manager_email"]); notes.Text = Convert.ToString(r["notes"]);
            SetDate(contractFrom, r["contract_from"]); SetDate(contractTo, r["contract_to"]);
        }

        /// <summary>
        /// A NULL column becomes empty text, fails TryParse and leaves the picker unchecked with
        /// its current value; stored text such as yyyy-MM-dd parses, is shown and checks the box.
        /// </summary>
        private static void SetDate(DateTimePicker d, object value) { var ok = DateTime.TryParse(Convert.ToString(value), out var date); if (ok) d.Value = date; d.Checked = ok; }
        /// <summary>
        /// An unchecked picker stores NULL and a checked one stores yyyy-MM-dd text, which is the
        /// form SetDate reads back.
        /// </summary>
        private static object DateValue(DateTimePicker d) => d.Checked ? d.Value.ToString("yyyy-MM-dd") : DBNull.Value;

        private void Save()
        {
            // A name or address of only whitespace counts as empty, and the form stays open for
            // correction.
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(address.Text)) { MessageBox.Show("Naziv i adresa zgrade su obavezni.", "Provera podataka", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Every text field is trimmed and every column is overwritten, so a cleared field
            // becomes an empty string rather than NULL; only the two dates can become NULL.
            Database.Execute("UPDATE buildings SET name=$n,address=$a,city=$c,municipality=$m,tax_id=$t,registration_no=$r,bank_account=$ba,bank_name=$bn,manager_name=$mn,manager_phone=$mp,manager_email=$me,contract_from=$cf,contract_to=$ct,notes=$no WHERE id=$id",
                new("$n", name.Text.Trim()), new("$a", address.Text.Trim()), new("$c", city.Text.Trim()), new("$m", municipality.Text.Trim()), new("$t", taxId.Text.Trim()), new("$r", registrationNo.Text.Trim()),
                new("$ba", bankAccount.Text.Trim()), new("$bn", bankName.Text.Trim()), new("$mn", managerName.Text.Trim()), new("$mp", managerPhone.Text.Trim()), new("$me", managerEmail.Text.Trim()),
                new("$cf", DateValue(contractFrom)), new("$ct", DateValue(contractTo)), new("$no", notes.Text.Trim()), new("$id", id));
            // The audit entry is written only after the update succeeds and uses the trimmed name
            // as its label.
            Database.Audit("UPDATE", "Building", id, name.Text.Trim());
            DialogResult = DialogResult.OK; Close();
        }

        private void Remove(BuildingRemovalMode mode)
        {
            // The prompt shows the name as currently typed, which may differ from the stored one
            // if edits are unsaved.
            var question = mode == BuildingRemovalMode.Deactivate
                ? $"Deaktivirati zgradu '{name.Text}'?\n\nZgrada se više neće prikazivati u aktivnim spiskovima, a njeni podaci ostaju sačuvani."
                : $"TRAJNO obrisati zgradu '{name.Text}'?\n\nBrišu se i svi njeni posebni delovi, vlasništva, zaduženja, uplate, ugovori, računi, radni nalozi, skupštine, dokumenti i sačuvani fajlovi. Pre brisanja se pravi sigurnosna kopija baze.\n\nOva radnja se ne može poništiti.";
            // Button2 (No) is the default, so pressing Enter cancels.
            if (MessageBox.Show(question, mode == BuildingRemovalMode.Deactivate ? "Deaktivacija zgrade" : "Trajno brisanje zgrade", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // On failure the error is shown and the form stays open with its DialogResult
            // unchanged.
            try { if (mode == BuildingRemovalMode.Deactivate) BuildingDeletionService.Deactivate(id); else BuildingDeletionService.DeletePermanently(id); }
            catch (Exception ex) { Ui.Error(ex); return; }
            DialogResult = DialogResult.OK; Close();
        }
    }
}
