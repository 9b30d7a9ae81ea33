/*
 * Runs a contract register in Windows Forms: a list view queries contracts with their building and
 * supplier, derives a display status from the end date, and shows the selected contract's history
 * underneath. A dialog creates, edits or annexes one contract. The view passes the dialog an id (0
 * for a new row) and an optional parent id, and reloads its grid when the dialog returns OK.
 * Saving writes the contract row, copies an outside document into storage, records an attachment
 * version, links supplier and building, and appends a history entry with JSON snapshots taken
 * before and after. Renewal and deletion run directly from the view.
 */
using eZajednica.Data;
using eZajednica.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace eZajednica.Forms;

public sealed class ContractsRegistryView : UserControl
{
    private readonly DataGridView grid = Ui.Grid();
    private readonly DataGridView history = Ui.Grid();
    private readonly TextBox search = Ui.TextBox(240);
    /// <summary>
    /// These choices match the labels produced by the status CASE in LoadData; "Svi" turns the
    /// status filter off.
    /// </summary>
    private readonly ComboBox status = Ui.Combo("Svi", "Aktivan", "Ističe uskoro", "Istekao", "Raskinut", "Arhiviran");

    public ContractsRegistryView()
    {
        // Edit(0) opens the dialog for a new contract; the other buttons act on the selected grid
        // row.
        var top = Ui.Toolbar(search, status,
            Ui.Button("Pretraži", (_, _) => LoadData(), 110),
            Ui.Button("Novi ugovor", (_, _) => Edit(0), 130, true),
            Ui.Button("Izmeni", (_, _) => Edit(Ui.SelectedId(grid)), 110),
            Ui.Button("Otvori dokument", (_, _) => OpenDocument(), 135),
            Ui.Button("Novi aneks", (_, _) => CreateAnnex(), 115),
            Ui.Button("Produži", (_, _) => Renew(), 110),
            Ui.Button("Obriši", (_, _) => Delete(), 110));
        // The contract grid takes 60% of the height and the history panel the remaining 40%.
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        var historyPanel = new Panel { Dock = DockStyle.Fill };
        historyPanel.Controls.Add(history);
        // WinForms lays out later-added controls first, so this top-docked label claims its strip
        // before the history grid fills what is left.
        historyPanel.Controls.Add(new Label { Text = "Istorija ugovora", Dock = DockStyle.Top, Height = 30, Padding = new Padding(8), Font = new Font("Segoe UI", 10, FontStyle.Bold) });
        split.Controls.Add(grid, 0, 0);
        split.Controls.Add(historyPanel, 0, 1);
        Controls.Add(split);
        Controls.Add(top);
        Controls.Add(Ui.Title("Registar ugovora"));
        // Changing the selection refreshes the history and changing the status filter reloads at
        // once, but search text is applied only through the button.
        grid.CellDoubleClick += (_, _) => Edit(Ui.SelectedId(grid));
        grid.SelectionChanged += (_, _) => LoadHistory();
        status.SelectedIndexChanged += (_, _) => LoadData();
        LoadData();
    }

    private void LoadData()
    {
        // Wraps the trimmed text as a LIKE pattern, so empty text gives "%%" and matches every
        // row; % or _ typed by the user act as wildcards.
        var q = "%" + search.Text.Trim() + "%";
        var st = status.Text;
        // Stored Raskinut or Arhiviran wins first; otherwise an end date before today gives
        // Istekao, an end date within reminder_days of today gives Ističe uskoro, and everything
        // else, including no end date, is Aktivan. With reminder_days 30, an end 10 days ahead is
        // Ističe uskoro and one 40 days ahead is Aktivan. The WHERE clause repeats the same CASE
        // so the filter matches the displayed status, and both copies must change together.
        // SQLite's date('now') is UTC, and ascending ORDER BY puts NULL end dates first.
        grid.DataSource = Database.Query(
            @"SELECT c.id,b.name Zgrada,COALESCE(s.name,'') Dobavljač,c.title Naziv,c.contract_no 'Broj ugovora',c.version_no Verzija,c.start_date 'Važi od',c.end_date 'Važi do',c.amount Iznos,
      CASE WHEN c.status='Raskinut' THEN 'Raskinut' WHEN c.status='Arhiviran' THEN 'Arhiviran' WHEN c.end_date IS NOT NULL AND date(c.end_date)<date('now') THEN 'Istekao' WHEN c.end_date IS NOT NULL AND date(c.end_date)<=date('now','+'||c.reminder_days||' day') THEN 'Ističe uskoro' ELSE 'Aktivan' END Status,c.auto_renew 'Auto obnova',c.file_path Dokument FROM contracts c JOIN buildings b ON b.id=c.building_id LEFT JOIN suppliers s ON s.id=c.supplier_id WHERE (c.title LIKE $q OR c.contract_no LIKE $q OR b.name LIKE $q OR COALESCE(s.name,'') LIKE $q) AND ($st='Svi' OR (CASE WHEN c.status='Raskinut' THEN 'Raskinut' WHEN c.status='Arhiviran' THEN 'Arhiviran' WHEN c.end_date IS NOT NULL AND date(c.end_date)<date('now') THEN 'Istekao' WHEN c.end_date IS NOT NULL AND date(c.end_date)<=date('now','+'||c.reminder_days||' day') THEN 'Ističe uskoro' ELSE 'Aktivan' END)=$st) ORDER BY c.end_date",
            new SqliteParameter("$q", q), new SqliteParameter("$st", st));
        // The id column stays in the data so the selected row's id can still be read; it is only
        // hidden.
        Ui.HideId(grid);
    }

    private void LoadHistory()
    {
        var id = Ui.SelectedId(grid);
        // Shows the selected contract's history entries newest first.
        history.DataSource = Database.Query("SELECT id,action Akcija,old_values 'Pre izmene',new_values 'Posle izmene',user_name Korisnik,created_at Datum FROM contract_history WHERE contract_id=$id ORDER BY created_at DESC", new SqliteParameter("$id", id));
        Ui.HideId(history);
    }

    private void Edit(long id)
    {
        using var f = new ContractRegistryForm(id);
        if (Ui.ShowDialogCentered(f, FindForm()) == DialogResult.OK) LoadData();
    }

    private void OpenDocument()
    {
        // The path is read from the database rather than from the grid, so it reflects the latest
        // saved value.
        var path = Convert.ToString(Database.Scalar("SELECT file_path FROM contracts WHERE id=$id", new SqliteParameter("$id", Ui.SelectedId(grid))));
        FileStorageService.OpenFile(path);
    }

    private void CreateAnnex()
    {
        var id = Ui.SelectedId(grid);
        if (id == 0) return;
        // An annex opens as a new contract (id 0) with the selected row as its parent, which the
        // dialog uses to prefill fields and to set parent_contract_id.
        using var f = new ContractRegistryForm(0, id);
        if (Ui.ShowDialogCentered(f, FindForm()) == DialogResult.OK) LoadData();
    }

    private void Renew()
    {
        var id = Ui.SelectedId(grid);
        if (id == 0) return;
        var rows = Database.Query("SELECT end_date FROM contracts WHERE id=$id", new SqliteParameter("$id", id));
        if (rows.Rows.Count == 0) return;
        var end = DateTime.Today;
        // A NULL or unparseable end date falls back to today, so the proposed new date becomes one
        // year from today.
        if (DateTime.TryParse(Convert.ToString(rows.Rows[0][0]), out var parsedEnd)) end = parsedEnd;
        using var prompt = new Form { Text = "Produženje ugovora", Size = new Size(420, 190), StartPosition = FormStartPosition.CenterParent };
        Ui.ApplyForm(prompt);
        var date = Ui.Date();
        date.Value = end.AddYears(1);
        var form = Ui.FormTable();
        Ui.Row(form, "Novi datum isteka", date);
        prompt.Controls.Add(form);
        prompt.Controls.Add(Ui.Toolbar(Ui.Button("Produži", (_, _) => {
            // Because end may be the fallback, a contract with no end date records today as its
            // old value in the history entry.
            var oldEnd = end.ToString("yyyy-MM-dd");
            // Renewal also forces the status back to Aktivan, undoing Raskinut or Arhiviran, and
            // increments version_no.
            Database.Execute("UPDATE contracts SET end_date=$d,status='Aktivan',version_no=version_no+1 WHERE id=$id", new SqliteParameter("$d", date.Value.ToString("yyyy-MM-dd")), new SqliteParameter("$id", id));
            Database.Execute("INSERT INTO contract_history(contract_id,action,old_values,new_values,user_name) VALUES($id,'PRODUŽENJE',$o,$n,$u)", new SqliteParameter("$id", id), new SqliteParameter("$o", oldEnd), new SqliteParameter("$n", date.Value.ToString("yyyy-MM-dd")), new SqliteParameter("$u", Session.UserName));
            // Setting DialogResult before closing is what makes the caller reload the grid;
            // closing the prompt any other way saves nothing.
            prompt.DialogResult = DialogResult.OK; prompt.Close();
        }, 110, true))
        );
        if (Ui.ShowDialogCentered(prompt, FindForm()) == DialogResult.OK) LoadData();
    }

    private void Delete()
    {
        var id = Ui.SelectedId(grid);
        // Nothing happens without a positive id and a confirmed prompt.
        if (id <= 0 || !Ui.ConfirmDelete()) return;
        Database.Execute("DELETE FROM contracts WHERE id=$id", new SqliteParameter("$id", id));
        // The audit entry uses the generic audit log, not contract_history.
        Database.Audit("DELETE", "Contract", id, "Obrisan ugovor");
        LoadData();
    }
}

/// <summary>
/// Works in three modes: edit when id &gt; 0, annex when id is 0 and parentId &gt; 0, otherwise a
/// new contract.
/// </summary>
public sealed class ContractRegistryForm : Form
{
    private readonly long id;
    private readonly long parentId;
    private readonly ComboBox building = Ui.Combo([]);
    private readonly ComboBox supplier = Ui.Combo([]);
    /// <summary>
    /// Only stored statuses are offered; Istekao and Ističe uskoro are derived in the list, never
    /// saved.
    /// </summary>
    private readonly ComboBox status = Ui.Combo("Aktivan", "Raskinut", "Arhiviran");
    private readonly TextBox title = Ui.TextBox(260);
    private readonly TextBox number = Ui.TextBox(260);
    private readonly TextBox notes = Ui.TextBox(180, true);
    private readonly TextBox file = Ui.TextBox(260);
    /// <summary>
    /// Save stores a date only when its picker is Checked and writes NULL otherwise.
    /// </summary>
    private readonly DateTimePicker start = Ui.Date(true), end = Ui.Date(true);
    private readonly NumericUpDown amount = Ui.Number(100000000, 2);
    /// <summary>
    /// Range 1–365 with default 30, the same default LoadRecord uses for a NULL reminder_days.
    /// </summary>
    private readonly NumericUpDown reminder = new() { Minimum = 1, Maximum = 365, Value = 30, Width = 120 };
    private readonly CheckBox autoRenew = new() { Text = "Automatsko produženje", AutoSize = true };

    public ContractRegistryForm(long id, long parentId = 0)
    {
        this.id = id; this.parentId = parentId; Text = id == 0 ? (parentId > 0 ? "Novi aneks" : "Novi ugovor") : "Izmena ugovora";
        Size = new Size(760, 690); Ui.ApplyForm(this);
        var form = Ui.FormTable();
        Ui.Row(form, "Zgrada *", building); Ui.Row(form, "Dobavljač", supplier); Ui.Row(form, "Naziv *", title); Ui.Row(form, "Broj ugovora", number);
        Ui.Row(form, "Važi od", start); Ui.Row(form, "Važi do", end); Ui.Row(form, "Iznos", amount); Ui.Row(form, "Status", status);
        Ui.Row(form, "Podseti dana pre isteka", reminder); Ui.Row(form, "Automatska obnova", autoRenew);
        var fileLine = new FlowLayoutPanel { AutoSize = true };
        fileLine.Controls.Add(file);
        fileLine.Controls.Add(Ui.Button("Izaberi...", (_, _) => Choose(), 90));
        fileLine.Controls.Add(Ui.Button("Otvori", (_, _) => FileStorageService.OpenFile(file.Text), 80));
        Ui.Row(form, "Dokument", fileLine); Ui.Row(form, "Napomena", notes);
        Controls.Add(form);
        Controls.Add(Ui.Toolbar(Ui.Button("Sačuvaj", (_, _) => Save(), 120, true), Ui.Button("Odustani", (_, _) => Close(), 110)));
        // The lists must be bound before a record or parent is loaded, or setting SelectedValue
        // would have no items to match.
        LoadLists();
        if (id > 0) LoadRecord(); else if (parentId > 0) LoadParent();
    }

    private void LoadLists()
    {
        building.DataSource = Database.Query("SELECT id,name FROM buildings WHERE is_active=1 ORDER BY name");
        building.DisplayMember = "name"; building.ValueMember = "id";
        // The placeholder row with id 0 sorts first under ORDER BY id, which applies to the whole
        // UNION; Save turns it into NULL.
        var dt = Database.Query("SELECT 0 id,'(bez dobavljača)' name UNION ALL SELECT id,name FROM suppliers WHERE is_active=1 ORDER BY id");
        supplier.DisplayMember = "name"; supplier.ValueMember = "id";
        supplier.DataSource = dt;
    }

    private void LoadParent()
    {
        var dt = Database.Query("SELECT * FROM contracts WHERE id=$id", new SqliteParameter("$id", parentId));
        if (dt.Rows.Count == 0) return;
        var r = dt.Rows[0];
        building.SelectedValue = r["building_id"];
        // A NULL supplier selects the id 0 placeholder.
        supplier.SelectedValue = r["supplier_id"] == DBNull.Value ? 0 : r["supplier_id"];
        title.Text = "Aneks - " + Convert.ToString(r["title"]);
        // Annex defaults: the title is prefixed, "/A" is appended to the number, the start is
        // today, the end is the parent's end or one year from today, and the amount is copied.
        number.Text = Convert.ToString(r["contract_no"]) + "/A";
        start.Value = DateTime.Today;
        end.Value = DateTime.TryParse(Convert.ToString(r["end_date"]), out var oldEnd) ? oldEnd : DateTime.Today.AddYears(1);
        amount.Value = Convert.ToDecimal(r["amount"] == DBNull.Value ? 0 : r["amount"]);
    }

    private void LoadRecord()
    {
        var dt = Database.Query("SELECT * FROM contracts WHERE id=$id", new SqliteParameter("$id", id));
        if (dt.Rows.Count == 0) return;
        var r = dt.Rows[0];
        building.SelectedValue = r["building_id"];
        supplier.SelectedValue = r["supplier_id"] == DBNull.Value ? 0 : r["supplier_id"];
        title.Text = Convert.ToString(r["title"]); number.Text = Convert.ToString(r["contract_no"]);
        if (DateTime.TryParse(Convert.ToString(r["start_date"]), out var s)) start.Value = s;
        if (DateTime.TryParse(Convert.ToString(r["end_date"]), out var e)) end.Value = e;
        amount.Value = Convert.ToDecimal(r["amount"] == DBNull.Value ? 0 : r["amount"]);
        status.Text = Convert.ToString(r["status"]); notes.Text = Convert.ToString(r["notes"]); file.Text = Convert.ToString(r["file_path"]);
        // Assigning a value outside 1–365 to the NumericUpDown throws, so a stored reminder_days
        // must stay in that range.
        reminder.Value = Convert.ToDecimal(r["reminder_days"] == DBNull.Value ? 30 : r["reminder_days"]);
        // Auto-renew is ticked only when the stored value is exactly 1.
        autoRenew.Checked = Convert.ToInt32(r["auto_renew"] == DBNull.Value ? 0 : r["auto_renew"]) == 1;
    }

    private void Choose() { using var d = new OpenFileDialog { Filter = "Dokumenti|*.pdf;*.doc;*.docx;*.jpg;*.png|Svi fajlovi|*.*" }; if (d.ShowDialog() == DialogResult.OK) file.Text = d.FileName; }

    private void Save()
    {
        if (building.SelectedValue == null || string.IsNullOrWhiteSpace(title.Text)) { MessageBox.Show("Zgrada i naziv su obavezni."); return; }
        // Takes the JSON snapshot before the update so history can hold before and after values; a
        // new row has an empty before value.
        var old = id > 0 ? Convert.ToString(Database.Scalar("SELECT json_object('title',title,'number',contract_no,'from',start_date,'to',end_date,'amount',amount,'status',status) FROM contracts WHERE id=$id", new SqliteParameter("$id", id))) : "";
        // The placeholder supplier (id 0) or no selection is stored as NULL.
        var supplierValue = Convert.ToInt64(supplier.SelectedValue ?? 0) == 0 ? DBNull.Value : supplier.SelectedValue;
        var p = new SqliteParameter[]
        {
            new("$b", building.SelectedValue!), new("$s", supplierValue), new("$t", title.Text.Trim()), new("$n", number.Text.Trim()),
            new("$f", start.Checked ? start.Value.ToString("yyyy-MM-dd") : DBNull.Value), new("$e", end.Checked ? end.Value.ToString("yyyy-MM-dd") : DBNull.Value),
            new("$a", amount.Value), new("$st", status.Text), new("$o", notes.Text.Trim()), new("$r", reminder.Value), new("$ar", autoRenew.Checked ? 1 : 0),
            new("$parent", parentId > 0 ? parentId : DBNull.Value)
        };
        var savedId = id;
        // savedId takes the value Database.Execute returns for the insert, and every later
        // statement keys on it. The UPDATE branch leaves parent_contract_id alone, so the parent
        // link is set only on insert.
        if (id == 0) savedId = Database.Execute("INSERT INTO contracts(building_id,supplier_id,title,contract_no,start_date,end_date,amount,status,notes,reminder_days,auto_renew,parent_contract_id) VALUES($b,$s,$t,$n,$f,$e,$a,$st,$o,$r,$ar,$parent)", p);
        else { var pp = p.ToList(); pp.Add(new("$id", id)); Database.Execute("UPDATE contracts SET building_id=$b,supplier_id=$s,title=$t,contract_no=$n,start_date=$f,end_date=$e,amount=$a,status=$st,notes=$o,reminder_days=$r,auto_renew=$ar WHERE id=$id", pp.ToArray()); }
        var path = file.Text;
        // A file outside the storage root is copied in under "Contracts" and the contract id,
        // which is why this runs after the insert. Paths already under the root, or files that
        // don't exist, are kept as typed.
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && !path.StartsWith(FileStorageService.Root, StringComparison.OrdinalIgnoreCase)) path = FileStorageService.CopyIntoStorage(path, "Contracts", savedId);
        // file_path is written separately because a copied file's path is known only now.
        Database.Execute("UPDATE contracts SET file_path=$p WHERE id=$id", new SqliteParameter("$p", path), new SqliteParameter("$id", savedId));
        // An attachment row is added only if this contract has no row with the same path yet.
        if (!string.IsNullOrWhiteSpace(path) && Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM contract_attachments WHERE contract_id=$id AND file_path=$p", new SqliteParameter("$id", savedId), new SqliteParameter("$p", path))) == 0)
        {
            // The next version is the highest so far plus one: existing versions 1 and 2 give 3,
            // and the first attachment gets 1.
            var ver = Convert.ToInt32(Database.Scalar("SELECT COALESCE(MAX(version_no),0)+1 FROM contract_attachments WHERE contract_id=$id", new SqliteParameter("$id", savedId)));
            Database.Execute("INSERT INTO contract_attachments(contract_id,file_name,file_path,attachment_type,version_no) VALUES($id,$n,$p,$t,$v)", new SqliteParameter("$id", savedId), new SqliteParameter("$n", Path.GetFileName(path)), new SqliteParameter("$p", path), new SqliteParameter("$t", parentId > 0 ? "Aneks" : "Ugovor"), new SqliteParameter("$v", ver));
        }
        // OR IGNORE leaves an existing supplier–building link unchanged, so repeated saves don't
        // fail.
        if (Convert.ToInt64(supplier.SelectedValue ?? 0) > 0) Database.Execute("INSERT OR IGNORE INTO supplier_buildings(supplier_id,building_id,service_category) VALUES($s,$b,'Ugovor')", new SqliteParameter("$s", supplier.SelectedValue!), new SqliteParameter("$b", building.SelectedValue));
        var cur = Convert.ToString(Database.Scalar("SELECT json_object('title',title,'number',contract_no,'from',start_date,'to',end_date,'amount',amount,'status',status) FROM contracts WHERE id=$id", new SqliteParameter("$id", savedId)));
        // The action is ANEKS, KREIRANJE or IZMENA depending on the mode, with the after snapshot
        // read back from the saved row.
        Database.Execute("INSERT INTO contract_history(contract_id,action,old_values,new_values,user_name) VALUES($id,$a,$o,$n,$u)", new SqliteParameter("$id", savedId), new SqliteParameter("$a", id == 0 ? (parentId > 0 ? "ANEKS" : "KREIRANJE") : "IZMENA"), new SqliteParameter("$o", old), new SqliteParameter("$n", cur), new SqliteParameter("$u", Session.UserName));
        // Returning OK makes the calling view reload its grid.
        DialogResult = DialogResult.OK; Close();
    }
}
