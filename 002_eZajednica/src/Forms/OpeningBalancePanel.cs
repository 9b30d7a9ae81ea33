/*
 * Records an opening balance for a building: the account, cash, reserve and supplier-debt figures,
 * plus a debt (Dug) or overpayment (Pretplata) per unit. LoadData rebinds the unit grid with zero
 * amounts and fills the header fields from the latest saved balance. UpdateSummary totals the
 * grid. Save validates every row, then in one transaction inserts the header, one row per unit,
 * and for each debt a charge and for each overpayment a payment, all referenced as 'PS-' plus the
 * new id. Each save adds a new snapshot instead of overwriting, and `loading` stops summary
 * updates while the grid is being rebound.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using eZajednica.Data;

namespace eZajednica.Forms;

internal sealed class OpeningBalancePanel:UserControl
{
 private readonly ComboBox building=Ui.Combo();
 private readonly DateTimePicker balanceDate=Ui.Date(false);
 /// <summary>
 /// All four fields share the same cap. LoadData clamps stored values to Maximum, because setting a
 /// NumericUpDown Value above it throws.
 /// </summary>
 private readonly NumericUpDown bank=Ui.Number(100000000m,2),cash=Ui.Number(100000000m,2),reserve=Ui.Number(100000000m,2),supplierDebt=Ui.Number(100000000m,2);
 private readonly TextBox notes=Ui.TextBox(320,true);
 private readonly DataGridView units=Ui.Grid();
 private readonly Label summary=new(){AutoSize=true,Font=new System.Drawing.Font("Segoe UI",10,System.Drawing.FontStyle.Bold),ForeColor=Ui.Navy,Padding=new Padding(8,8,0,0)};
 /// <summary>
 /// Set while LoadData rebinds the grid, so CellValueChanged does not recompute the summary for
 /// every cell.
 /// </summary>
 private bool loading;
 public OpeningBalancePanel()
 {
  // Defaults to 1 January of the current year; LoadData replaces it when a saved balance exists.
  BackColor=Ui.Light;balanceDate.Value=new DateTime(DateTime.Today.Year,1,1);
  var tp=Ui.Toolbar(new Label{Text="Zgrada",AutoSize=true,Padding=new Padding(0,10,2,0)},building,new Label{Text="Datum preseka",AutoSize=true,Padding=new Padding(8,10,2,0)},balanceDate,Ui.Button("Učitaj",(_,_)=>LoadData(),95,false),Ui.Button("Sačuvaj početno stanje",Save,190),summary);
  var form=Ui.FormTable();
  form.Dock=DockStyle.Top;form.Height=235;
  Ui.Row(form,"Stanje na tekućem računu",bank);
  Ui.Row(form,"Blagajna",cash);
  Ui.Row(form,"Rezervni fond",reserve);
  Ui.Row(form,"Obaveze prema dobavljačima",supplierDebt);
  Ui.Row(form,"Napomena",notes);
  var hint=new Label{Dock=DockStyle.Top,Height=44,Padding=new Padding(12,8,12,4),BackColor=System.Drawing.Color.White,ForeColor=System.Drawing.Color.DimGray,Text="Unesite dug ili pretplatu po posebnom delu. Dug i pretplata ne mogu istovremeno imati vrednost. Sačuvano stanje se knjiži kao početni presek i ostaje u istoriji."};
  // EditOnEnter lets the user type into a Dug or Pretplata cell without double-clicking.
  units.ReadOnly=false;units.AllowUserToAddRows=false;units.EditMode=DataGridViewEditMode.EditOnEnter;units.CellValueChanged+=(_,_)=>{if(!loading)UpdateSummary();};
  Controls.Add(units);Controls.Add(form);Controls.Add(hint);Controls.Add(tp);
  var buildings=Database.Query("SELECT id,name FROM buildings WHERE is_active=1 ORDER BY name");
  // The SelectedIndexChanged handler is attached after the DataSource is set, so binding does not
  // trigger a load; LoadData is called explicitly afterwards for the first building.
  building.DisplayMember="name";building.ValueMember="id";building.DataSource=buildings;
  building.SelectedIndexChanged+=(_,_)=>LoadData();
  LoadData();
 }
 /// <summary>
 /// Returns 0 when nothing is selected; LoadData and Save stop on 0.
 /// </summary>
 private long BuildingId=>building.SelectedValue==null?0:Convert.ToInt64(building.SelectedValue);
 private void LoadData()
 {
  if(BuildingId==0)return;
  loading=true;
  try
  {
   // Dug and Pretplata always start at 0.0, so saved per-unit amounts are not shown again; each
   // save records fresh values.
   var rows=Database.Query("""
SELECT u.id,u.type||' '||u.number AS [Poseban deo],COALESCE(p.full_name,'') AS Vlasnik,0.0 AS Dug,0.0 AS Pretplata
FROM units u LEFT JOIN ownerships o ON o.id=(
SELECT o2.id FROM ownerships o2 WHERE o2.unit_id=u.id AND o2.valid_to IS NULL ORDER BY o2.is_primary DESC,o2.id DESC LIMIT 1)
LEFT JOIN persons p ON p.id=o.person_id WHERE u.building_id=$b ORDER BY u.type,u.number
""",new Microsoft.Data.Sqlite.SqliteParameter("$b",BuildingId));
   units.DataSource=rows;Ui.HideId(units);
   // Only the Dug and Pretplata columns stay editable.
   foreach(DataGridViewColumn c in units.Columns)c.ReadOnly=c.Name is not"Dug"and not"Pretplata";
   if(units.Columns.Contains("Dug"))units.Columns["Dug"]!.DefaultCellStyle.Format="N2";
   if(units.Columns.Contains("Pretplata"))units.Columns["Pretplata"]!.DefaultCellStyle.Format="N2";
   // The latest balance is chosen by balance_date and then by the highest id.
   var b=Database.Query("SELECT * FROM opening_balances WHERE building_id=$b ORDER BY balance_date DESC,id DESC LIMIT 1",new Microsoft.Data.Sqlite.SqliteParameter("$b",BuildingId));
   if(b.Rows.Count>0)
   {
    var r=b.Rows[0];balanceDate.Value=DateTime.Parse(Convert.ToString(r["balance_date"])!);bank.Value=Math.Min(bank.Maximum,Convert.ToDecimal(r["bank_balance"]));cash.Value=Math.Min(cash.Maximum,Convert.ToDecimal(r["cash_balance"]));reserve.Value=Math.Min(reserve.Maximum,Convert.ToDecimal(r["reserve_balance"]));supplierDebt.Value=Math.Min(supplierDebt.Maximum,Convert.ToDecimal(r["supplier_debt"]));notes.Text=Convert.ToString(r["notes"])??"";
   }
   else{bank.Value=cash.Value=reserve.Value=supplierDebt.Value=0;notes.Clear();}
  }
  finally{loading=false;UpdateSummary();}
 }
 private void UpdateSummary()
 {
  decimal debt=0,credit=0;
  foreach(DataGridViewRow r in units.Rows)
  {
   // Empty or unparsable cells count as 0. Parsing uses the current culture.
   decimal.TryParse(Convert.ToString(r.Cells["Dug"].Value),out var d);
   decimal.TryParse(Convert.ToString(r.Cells["Pretplata"].Value),out var c);
   debt+=d;credit+=c;
  }
  summary.Text=$"Dugovanja: {debt:N2}  •  Pretplate: {credit:N2}";
 }
 private void Save(object? sender,EventArgs e)
 {
  if(BuildingId==0)return;
  var items=new List<(long UnitId,decimal Debit,decimal Credit)>();
  foreach(DataGridViewRow r in units.Rows)
  {
   // Rows without an id are skipped.
   if(r.Cells["id"].Value==null)continue;
   decimal.TryParse(Convert.ToString(r.Cells["Dug"].Value),out var debit);
   decimal.TryParse(Convert.ToString(r.Cells["Pretplata"].Value),out var credit);
   // Either check aborts the whole save before anything is written. Unparsable amounts have
   // already become 0, so a row with 100 and 0 passes.
   if(debit>0&&credit>0){MessageBox.Show($"Za {r.Cells["Poseban deo"].Value} uneseni su i dug i pretplata.");return;}
   if(debit<0||credit<0){MessageBox.Show("Iznosi ne mogu biti negativni.");return;}
   // Units with both amounts at 0 are still stored in opening_balance_units, but they create no
   // charge or payment.
   items.Add((Convert.ToInt64(r.Cells["id"].Value),debit,credit));
  }
  if(MessageBox.Show("Sačuvati i proknjižiti početno stanje? Naknadne izmene se vode kao novi presek.","Početno stanje",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
  // Commit is reached only after every insert succeeds. An exception goes to Ui.Error with the
  // transaction uncommitted.
  using var tx=new DatabaseTransaction();
  try
  {
   // The id from this insert links the unit rows and builds the 'PS-' reference, e.g. PS-7.
   var id=tx.Execute("INSERT INTO opening_balances(building_id,balance_date,bank_balance,cash_balance,reserve_balance,supplier_debt,notes,created_by) VALUES($b,$d,$bank,$cash,$reserve,$debt,$n,$u)",new Microsoft.Data.Sqlite.SqliteParameter("$b",BuildingId),new Microsoft.Data.Sqlite.SqliteParameter("$d",balanceDate.Value.ToString("yyyy-MM-dd")),new Microsoft.Data.Sqlite.SqliteParameter("$bank",bank.Value),new Microsoft.Data.Sqlite.SqliteParameter("$cash",cash.Value),new Microsoft.Data.Sqlite.SqliteParameter("$reserve",reserve.Value),new Microsoft.Data.Sqlite.SqliteParameter("$debt",supplierDebt.Value),new Microsoft.Data.Sqlite.SqliteParameter("$n",notes.Text.Trim()),new Microsoft.Data.Sqlite.SqliteParameter("$u",Session.UserName));
   foreach(var item in items)
   {
    tx.Execute("INSERT INTO opening_balance_units(opening_balance_id,unit_id,debit,credit) VALUES($o,$u,$d,$c)",new Microsoft.Data.Sqlite.SqliteParameter("$o",id),new Microsoft.Data.Sqlite.SqliteParameter("$u",item.UnitId),new Microsoft.Data.Sqlite.SqliteParameter("$d",item.Debit),new Microsoft.Data.Sqlite.SqliteParameter("$c",item.Credit));
    // A debt becomes an open charge, dated and due on the balance date.
    if(item.Debit>0)tx.Execute("INSERT INTO charges(building_id,unit_id,charge_date,due_date,category,description,amount,status,reference_no) VALUES($b,$u,$d,$d,'Početno stanje','Početno stanje na dan '||$d,$a,'Otvoreno','PS-'||$o)",new Microsoft.Data.Sqlite.SqliteParameter("$b",BuildingId),new Microsoft.Data.Sqlite.SqliteParameter("$u",item.UnitId),new Microsoft.Data.Sqlite.SqliteParameter("$d",balanceDate.Value.ToString("yyyy-MM-dd")),new Microsoft.Data.Sqlite.SqliteParameter("$a",item.Debit),new Microsoft.Data.Sqlite.SqliteParameter("$o",id));
    // An overpayment becomes a payment on the same date with the same PS- reference.
    if(item.Credit>0)tx.Execute("INSERT INTO payments(building_id,unit_id,payment_date,payer,description,amount,reference_no,bank_statement_no) VALUES($b,$u,$d,'Početno stanje','Početna pretplata',$a,'PS-'||$o,'POČETNO STANJE')",new Microsoft.Data.Sqlite.SqliteParameter("$b",BuildingId),new Microsoft.Data.Sqlite.SqliteParameter("$u",item.UnitId),new Microsoft.Data.Sqlite.SqliteParameter("$d",balanceDate.Value.ToString("yyyy-MM-dd")),new Microsoft.Data.Sqlite.SqliteParameter("$a",item.Credit),new Microsoft.Data.Sqlite.SqliteParameter("$o",id));
   }
   // The audit entry is written only after the commit.
   tx.Commit();Database.Audit("OPENING_BALANCE","Building",BuildingId,$"Početno stanje #{id} na dan {balanceDate.Value:d}");
   MessageBox.Show("Početno stanje je sačuvano i proknjiženo.");LoadData();
  }
  catch(Exception ex){Ui.Error(ex);}
 }
}
