/*
 * Provides a tabbed finance screen with two working panels: a per-unit ledger and a bulk charge
 * generator. The ledger merges a unit's charges and non-reversed payments into one list ordered by
 * date and adds a running balance. From that list it can delete a single charge, after an
 * accounting-period check and a confirmation, or export a reminder PDF. The charge generator fills
 * method, amount, due date and description from the chosen category, computes one row per active
 * unit into a preview, and posts exactly that preview. Changing the building, category or period
 * throws the preview away, so a stale calculation cannot be posted.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using eZajednica.Data;
using eZajednica.Reports;
using Microsoft.Data.Sqlite;

namespace eZajednica.Forms;

/// <summary>
/// Hosts the panels as five tabs, each filling its page.
/// </summary>
public sealed class FinanceCenterView : UserControl
{
    readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    public FinanceCenterView()
    {
        BackColor = Ui.Light;
        // The Controls initializer adds the panel to the page's existing control collection rather
        // than replacing it.
        tabs.TabPages.Add(new TabPage("Kartica posebnog dela") { Controls = { new UnitLedgerPanel { Dock = DockStyle.Fill } } });
        tabs.TabPages.Add(new TabPage("Masovna zaduženja") { Controls = { new BatchChargesPanel { Dock = DockStyle.Fill } } });
        tabs.TabPages.Add(new TabPage("Uvoz izvoda") { Controls = { new BankImportPanel { Dock = DockStyle.Fill } } });
        tabs.TabPages.Add(new TabPage("Opomene") { Controls = { new RemindersPanel { Dock = DockStyle.Fill } } });
        tabs.TabPages.Add(new TabPage("Početno stanje") { Controls = { new OpeningBalancePanel { Dock = DockStyle.Fill } } });
        Controls.Add(tabs);
    }
}

sealed class UnitLedgerPanel : UserControl
{
    readonly ComboBox building = Ui.Combo(), unit = Ui.Combo();
    readonly DataGridView grid = Ui.Grid();
    readonly Label saldo = new() { AutoSize = true, Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = Ui.Navy, Padding = new Padding(12, 9, 0, 0) };
    public UnitLedgerPanel()
    {
        building.Width = 280; unit.Width = 200;
        var toolbar = Ui.Toolbar(new Label { Text = "Zgrada", AutoSize = true, Padding = new Padding(0, 10, 2, 0) }, building, new Label { Text = "Poseban deo", AutoSize = true, Padding = new Padding(8, 10, 2, 0) }, unit, Ui.Button("Osveži", (_, _) => LoadLedger(), 110), Ui.Button("Obriši zaduženje", DeleteSelectedCharge, 145), Ui.Button("PDF opomena", Pdf, 125, true), saldo);
        Controls.Add(grid); Controls.Add(toolbar);
        // Selection cascades: a building change reloads the unit list, and a unit change reloads
        // the ledger.
        building.SelectedIndexChanged += (_, _) => LoadUnits();
        unit.SelectedIndexChanged += (_, _) => LoadLedger();
        // Handlers are attached before the first load, so binding the building list can flow
        // through to the units and the ledger.
        LoadBuildings();
    }
    void LoadBuildings()
    {
        var t = Database.Query("SELECT id,name FROM buildings WHERE is_active=1 ORDER BY name");
        building.DisplayMember = "name"; building.ValueMember = "id"; building.DataSource = t;
    }
    void LoadUnits()
    {
        // With no building selected, the unit list keeps whatever it last showed.
        if (building.SelectedValue == null) return;
        var t = Database.Query("SELECT id,type||' '||number AS label FROM units WHERE building_id=$id ORDER BY number", new SqliteParameter("$id", building.SelectedValue));
        unit.DisplayMember = "label"; unit.ValueMember = "id"; unit.DataSource = t;
    }
    /// <summary>
    /// Zero stands for "no unit selected" and is checked before any ledger or PDF work.
    /// </summary>
    long UnitId => unit.SelectedValue == null ? 0 : Convert.ToInt64(unit.SelectedValue);
    void LoadLedger()
    {
        // With no unit selected, the grid and the balance label are cleared.
        if (UnitId == 0) { grid.DataSource = null; saldo.Text = ""; return; }
        // Charges become debit rows and non-reversed payments become credit rows. A payment
        // without a description shows its payer instead. Rows are ordered by date, then by
        // creation time. entity_type and stavka_id travel with each row so that deletion can tell
        // which table and id it came from.
        var t = Database.Query("SELECT id stavka_id,'charge' entity_type,charge_date datum,'Zaduženje' tip,category kategorija,description opis,reference_no poziv,amount duguje,0.0 potrazuje,created_at sortiranje FROM charges WHERE unit_id=$id\n            UNION ALL SELECT id,'payment',payment_date,'Uplata','Uplata',COALESCE(description,payer),reference_no,0.0,amount,created_at FROM payments WHERE unit_id=$id AND is_reversed=0 ORDER BY datum,sortiranje", new SqliteParameter("$id", UnitId));
        // Clone copies only the column layout, so rows are copied over by hand with the extra
        // saldo column.
        var vm = t.Clone(); vm.Columns.Add("saldo", typeof(decimal));
        decimal bal=0;
        // The running balance adds debit minus credit per row, for example a 3000 charge then a
        // 1000 payment give saldo 3000, then 2000.
        foreach (DataRow r in t.Rows){ bal += Convert.ToDecimal(r["duguje"])-Convert.ToDecimal(r["potrazuje"]); var n=vm.NewRow(); for(int i=0;i<t.Columns.Count;i++)n[i]=r[i]; n["saldo"]=bal; vm.Rows.Add(n); }
        // The technical columns are hidden, and each rename is guarded by Contains so a missing
        // column is simply skipped.
        grid.DataSource = vm; foreach(var hide in new[]{"stavka_id","entity_type","sortiranje"}) if(grid.Columns.Contains(hide)) grid.Columns[hide].Visible=false; if(grid.Columns.Contains("datum")) grid.Columns["datum"].HeaderText="Datum";
        if(grid.Columns.Contains("tip")) grid.Columns["tip"].HeaderText="Vrsta"; if(grid.Columns.Contains("kategorija")) grid.Columns["kategorija"].HeaderText="Kategorija"; if(grid.Columns.Contains("opis")) grid.Columns["opis"].HeaderText="Opis"; if(grid.Columns.Contains("poziv")) grid.Columns["poziv"].HeaderText="Poziv na broj"; if(grid.Columns.Contains("duguje")) grid.Columns["duguje"].HeaderText="Duguje"; if(grid.Columns.Contains("potrazuje")) grid.Columns["potrazuje"].HeaderText="Potražuje"; if(grid.Columns.Contains("saldo")) grid.Columns["saldo"].HeaderText="Saldo";
        // A positive balance means the unit owes money and shows in red; zero or a credit shows in
        // green.
        saldo.Text = $"Saldo: {bal:N2} RSD"; saldo.ForeColor = bal > 0 ? Ui.Red : Ui.Green;
    }
    void DeleteSelectedCharge(object? sender, EventArgs e)
    {
        if (grid.CurrentRow == null) return;
        // Only charge rows can be deleted here; payments are undone through reversal instead.
        if (!string.Equals(Convert.ToString(grid.CurrentRow.Cells["entity_type"].Value), "charge", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Može se obrisati samo stavka zaduženja. Uplata se poništava storno postupkom.", "eZajednica", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        long id = Convert.ToInt64(grid.CurrentRow.Cells["stavka_id"].Value);
        var period = Database.Query("SELECT building_id,charge_date FROM charges WHERE id=$id", new SqliteParameter("$id", id));
        // The charge's own building and date decide whether its accounting period is still open.
        // If the charge row is no longer found, this check is skipped.
        if (period.Rows.Count > 0 && !Finance.AccountingPeriodService.EnsureOpen(FindForm(), Convert.ToInt64(period.Rows[0]["building_id"]), DateTime.Parse(Convert.ToString(period.Rows[0]["charge_date"])!), "brisanje zaduženja")) return;
        // The same text appears in the confirmation prompt and in the audit entry.
        string description=$"{grid.CurrentRow.Cells["kategorija"].Value} — {Convert.ToDecimal(grid.CurrentRow.Cells["duguje"].Value):N2} RSD";
        if(MessageBox.Show("Trajno obrisati izabrano zaduženje?\n\n"+description,"Potvrda brisanja",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
        // Reloading the ledger recomputes the running balance without the deleted charge.
        Database.Execute("DELETE FROM charges WHERE id=$id",new SqliteParameter("$id",id)); Database.Audit("DELETE","Charge",id,"Obrisano zaduženje iz finansijskog centra: "+description); LoadLedger();
    }
    void Pdf(object? s, EventArgs e)
    {
        if (UnitId == 0){ return;}
        // The suggested file name carries today's date, and a cancelled dialog ends without
        // creating anything.
        using var dlg = new SaveFileDialog { Filter = "PDF dokument|*.pdf", FileName = $"Opomena_{DateTime.Now:yyyyMMdd}.pdf" }; if (dlg.ShowDialog() != DialogResult.OK) return;
        try { PdfReportService.CreateReminder(UnitId, dlg.FileName); MessageBox.Show("PDF opomena je uspešno kreirana."); }
        catch (Exception ex) { Ui.Error(ex); }
    }
}

sealed class BatchChargesPanel : UserControl
{
    /// <summary>
    /// Holds the last computed preview; posting inserts exactly these rows without recalculating,
    /// and null means there is nothing valid to post.
    /// </summary>
    DataTable? previewData;
    /// <summary>
    /// The item order matters: BuildPreview maps index 1 to area, index 2 to ownership share, and
    /// anything else to a fixed amount per unit.
    /// </summary>
    readonly ComboBox building = Ui.Combo(), category = Ui.Combo(), method = Ui.Combo("Fiksno po delu","Po površini","Po vlasničkom udelu");
    readonly DateTimePicker period = Ui.Date();
    readonly DateTimePicker due = Ui.Date();
    readonly TextBox description = Ui.TextBox(260);
    readonly NumericUpDown amount = Ui.Number(100000000m, 2);
    readonly DataGridView preview = Ui.Grid();
    readonly Label total = new() { AutoSize=true, Font=new Font("Segoe UI",12,FontStyle.Bold), Padding=new Padding(8,9,0,0), ForeColor=Ui.Navy };
    public BatchChargesPanel()
    {
        // Only month and year are shown; the day is ignored and normalised to the first of the
        // month wherever the period is used.
        period.Format=DateTimePickerFormat.Custom; period.CustomFormat="MM/yyyy"; period.ShowUpDown=true;
        description.Text="Mesečno zaduženje";
        category.DropDownStyle = ComboBoxStyle.DropDownList;
        // Choosing a category or period reapplies that category's method, amount, due date and
        // description, overwriting any manual edits.
        category.SelectedIndexChanged += (_,_)=>ApplyCategoryDefaults();
        period.ValueChanged += (_,_)=>ApplyCategoryDefaults();
        // Prikazani obračun važi samo za izabranu zgradu, period i kategoriju.
        building.SelectedIndexChanged += (_,_)=>ClearPreview(); category.SelectedIndexChanged += (_,_)=>ClearPreview(); period.ValueChanged += (_,_)=>ClearPreview();
        var form = Ui.FormTable(); form.Dock=DockStyle.Top; form.Height=290;
        Ui.Row(form,"Stambena zajednica *",building);
        Ui.Row(form,"Period",period);
        Ui.Row(form,"Rok plaćanja",due);
        Ui.Row(form,"Kategorija *",category);
        Ui.Row(form,"Opis *",description);
        Ui.Row(form,"Način obračuna",method);
        Ui.Row(form,"Iznos / stopa",amount);
        var bottom = Ui.Toolbar(Ui.Button("Prikaži obračun",(_,_)=>BuildPreview(),150), Ui.Button("Proknjiži zaduženja",Post,170,true), total);
        bottom.Dock = DockStyle.Top;
        Controls.Add(preview); Controls.Add(bottom); Controls.Add(form);
        LoadBuildings(); LoadCategories();
    }
    void LoadBuildings()
    {
        var t = Database.Query("SELECT id,name FROM buildings WHERE is_active=1 ORDER BY name");
        building.DisplayMember="name"; building.ValueMember="id"; building.DataSource=t;
    }
    void LoadCategories()
    {
        var t = Database.Query("SELECT id,code,name,description,calculation_method,default_amount,due_day FROM charge_categories WHERE is_active=1 ORDER BY sort_order,name");
        category.DisplayMember="name"; category.ValueMember="id"; category.DataSource=t;
    }
    void ApplyCategoryDefaults()
    {
        if (category.SelectedItem is not DataRowView row) return;
        method.Text=Convert.ToString(row["calculation_method"]);
        // The default is capped at the control's maximum, because assigning a larger Value to a
        // NumericUpDown throws.
        amount.Value=Math.Min(amount.Maximum,Convert.ToDecimal(row["default_amount"]));
        // The due day is kept within the chosen month, for example a default of 31 in a 30-day
        // month becomes 30, and 0 becomes 1.
        var day = Math.Clamp(Convert.ToInt32(row["due_day"]),1,DateTime.DaysInMonth(period.Value.Year,period.Value.Month));
        due.Value=new DateTime(period.Value.Year,period.Value.Month,day);
        // A blank category description falls back to the category name.
        string label=Convert.ToString(row["description"])!; description.Text=string.IsNullOrWhiteSpace(label)?Convert.ToString(row["name"])!:label;
    }
    void ClearPreview() { previewData=null; preview.DataSource=null; total.Text=""; }
    void BuildPreview()
    {
        if (building.SelectedValue == null || category.SelectedValue == null) { MessageBox.Show("Izaberite zgradu i kategoriju."); return; }
        var buildingId = Convert.ToInt64(building.SelectedValue);
        // Each active unit gets at most one owner: the current ownership (no valid_to), primary
        // first, then the highest id. Units without an owner get person 0 and a placeholder name.
        // An empty payment reference code falls back to the unit number.
        var units = Database.Query(@"SELECT u.id,u.number,COALESCE(NULLIF(u.payment_reference_code,''),u.number) reference_code,u.type,u.area,u.ownership_share,COALESCE(p.id,0) person_id,COALESCE(p.full_name,'Nije evidentiran') owner_name FROM units u LEFT JOIN ownerships o ON o.id=(SELECT o2.id FROM ownerships o2 WHERE o2.unit_id=u.id AND o2.valid_to IS NULL ORDER BY o2.is_primary DESC,o2.id DESC LIMIT 1) LEFT JOIN persons p ON p.id=o.person_id WHERE u.building_id=$id AND u.status='Aktivan' ORDER BY u.number", new SqliteParameter("$id", buildingId));
        var data = new DataTable();
        data.Columns.Add("unit_id", typeof(long)); data.Columns.Add("person_id", typeof(long)); data.Columns.Add("Poseban deo"); data.Columns.Add("Tip"); data.Columns.Add("Vlasnik"); data.Columns.Add("Osnovica", typeof(decimal)); data.Columns.Add("Iznos", typeof(decimal));
        data.Columns.Add("Poziv na broj");
        var periodDate=new DateTime(period.Value.Year,period.Value.Month,1);
        foreach(DataRow row in units.Rows)
        {
            // For example, area 62.5 with rate 40 gives 2500.00. Math.Round uses banker's rounding
            // by default, so 0.125 becomes 0.12.
            decimal basis = method.SelectedIndex switch {1=>Convert.ToDecimal(row["area"]),2=>Convert.ToDecimal(row["ownership_share"]),_=>1m};
            long unitId=Convert.ToInt64(row["id"]),personId=Convert.ToInt64(row["person_id"]);
            // Each row gets its own payment reference, built from the building, the unit's
            // reference code, the unit id and the period month.
            data.Rows.Add(unitId,personId,row["number"],row["type"],row["owner_name"],basis,Math.Round(basis*amount.Value,2),Finance.PaymentReferenceService.Create(buildingId,Convert.ToString(row["reference_code"])!,unitId,periodDate));
        }
        previewData=data; preview.DataSource=data; Ui.HideId(preview); if(preview.Columns.Contains("person_id"))preview.Columns["person_id"].Visible=false;
        // The total adds the already-rounded amounts, so it matches the sum of the rows that will
        // be posted.
        decimal totalValue=data.AsEnumerable().Sum(x=>x.Field<decimal>("Iznos"));
        total.Text=$"Ukupno: {totalValue:N2} RSD • {data.Rows.Count} stavki";
    }
    void Post(object? s, EventArgs e)
    {
        // Posting requires a preview first; the preview is cleared whenever the building, category
        // or period changes.
        if (previewData == null || previewData.Rows.Count == 0) { MessageBox.Show("Prvo prikažite obračun."); return; }
        var cat = category.SelectedItem as DataRowView; if (cat == null) return;
        long buildingId=Convert.ToInt64(building.SelectedValue);
        var periodDate=new DateTime(period.Value.Year,period.Value.Month,1);
        // Posting stops when the period's month is not open for this building.
        if (!Finance.AccountingPeriodService.EnsureOpen(FindForm(),buildingId,periodDate,"generisanje masovnog zaduženja")) return;
        string categoryName=Convert.ToString(cat["name"]) ?? "";
        // Possible duplicates are matched by building, category name and the first seven
        // characters of charge_date, which fit the yyyy-MM-dd text written below.
        int existing=Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM charges WHERE building_id=$b AND category=$c AND substr(charge_date,1,7)=$p", new SqliteParameter("$b",buildingId), new SqliteParameter("$c",categoryName), new SqliteParameter("$p",periodDate.ToString("yyyy-MM")))??0);
        if(existing>0 && MessageBox.Show($"Za ovu zgradu, kategoriju i period već postoji {existing} zaduženja. Da li ipak želite novo knjiženje?","Moguće duplo zaduženje",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
        if (MessageBox.Show($"Biće proknjiženo {previewData.Rows.Count} zaduženja. Nastaviti?", "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // One insert statement is built per preview row and handed to ExecuteBatch together.
        var statements = new System.Collections.Generic.List<(string Sql, SqliteParameter[] Parameters)>();
        // Every charge is dated the first of the period month, gets status Otvoreno, and has
        // MM/yyyy appended to the trimmed description.
        foreach (DataRow row in previewData.Rows)
            statements.Add(("INSERT INTO charges(building_id,unit_id,charge_date,due_date,category,description,amount,status,reference_no) VALUES($b,$u,$d,$due,$c,$o,$a,'Otvoreno',$ref)", new[] { new SqliteParameter("$b", buildingId), new SqliteParameter("$u", row["unit_id"]), new SqliteParameter("$d", periodDate.ToString("yyyy-MM-dd")), new SqliteParameter("$due", due.Value.ToString("yyyy-MM-dd")), new SqliteParameter("$c", categoryName), new SqliteParameter("$o", description.Text.Trim()+" "+periodDate.ToString("MM/yyyy")), new SqliteParameter("$a", row["Iznos"]), new SqliteParameter("$ref", row["Poziv na broj"]) }));
        // A single audit entry with no entity id covers the whole batch. Clearing the preview
        // afterwards means the same rows cannot be posted again without rebuilding it.
        try { DatabaseExtensions.ExecuteBatch(statements); Database.Audit("BATCH_INSERT", "Charge", null, $"{previewData.Rows.Count} zaduženja za {periodDate:MM/yyyy}; kategorija {categoryName}"); MessageBox.Show("Zaduženja su uspešno proknjižena. Pozivi na broj su generisani za posebne delove."); ClearPreview(); }
        catch (Exception ex) { Ui.Error(ex); }
    }
}
