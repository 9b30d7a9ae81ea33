/*
 * Builds two WinForms screens over the SQLite data: a financial report view and a user list. In
 * ReportsView the building, entrance and unit combos cascade. A building change reloads entrances
 * and units, and an entrance change reloads units. The changes then call RefreshData, which picks
 * one of three builders by the report-type text. Each builder sets the shared currentTitle and
 * currentSubtitle and returns a table kept in currentData. The summary line, CSV, PDF and print
 * actions all read these, so exports show the last refreshed report. UsersView lists users, opens
 * UserForm for editing and flips the active flag.
 */
using System.Data; using eZajednica.Data; using Microsoft.Data.Sqlite; namespace eZajednica.Forms;
public class ReportsView:UserControl{
 /// <summary>
 /// The combos are DropDownList, so Text always equals one of the items; the report-type strings
 /// compared in the handlers must match the items added in the constructor exactly.
 /// </summary>
 readonly ComboBox reportType=new(){Width=180,DropDownStyle=ComboBoxStyle.DropDownList},building=new(){Width=250,DropDownStyle=ComboBoxStyle.DropDownList},entrance=new(){Width=160,DropDownStyle=ComboBoxStyle.DropDownList},unit=new(){Width=180,DropDownStyle=ComboBoxStyle.DropDownList};
 readonly DateTimePicker from=Ui.Date(true),to=Ui.Date(true);
 readonly DataGridView grid=Ui.Grid();
 readonly Label entranceLabel=new(){Text="Ulaz:",AutoSize=true,Padding=new(8,9,0,0)},unitLabel=new(){Text="Stan/deo:",AutoSize=true,Padding=new(8,9,0,0)};
 readonly Label summary=new(){Dock=DockStyle.Bottom,Height=42,Padding=new(14,10,14,0),Font=new("Segoe UI",10,FontStyle.Bold),ForeColor=Ui.Navy,BackColor=Color.White};
 /// <summary>
 /// Starts as a table with no columns; the export actions test Columns.Count==0 to detect that no
 /// report has been built yet.
 /// </summary>
 DataTable currentData=new();
 /// <summary>
 /// Both pickers start unchecked, meaning no date bound, but are preset to January 1 of the current
 /// year and today so that checking one gives a ready value.
 /// </summary>
 public ReportsView(){reportType.Items.AddRange(["Po stanu","Po ulazu","Po zgradi"]);reportType.SelectedIndex=0;from.Checked=false;to.Checked=false;from.Value=new(DateTime.Today.Year,1,1);to.Value=DateTime.Today;
reportType.SelectedIndexChanged+=(s,e)=>{UpdateFilterVisibility();RefreshData();};
building.SelectedIndexChanged+=(s,e)=>{LoadEntrances();LoadUnits();RefreshData();};
// Units are reloaded in every mode so the unit list follows the entrance, but the grid only
// refreshes here when the entrance report is shown.
entrance.SelectedIndexChanged+=(s,e)=>{LoadUnits();if(reportType.Text=="Po ulazu")RefreshData();};
unit.SelectedIndexChanged+=(s,e)=>{if(reportType.Text=="Po stanu")RefreshData();};
 Panel filters=Ui.Toolbar([new Label{Text="Izveštaj:",AutoSize=true,Padding=new(4,9,0,0)},reportType,new Label{Text="Zgrada:",AutoSize=true,Padding=new(8,9,0,0)},building,entranceLabel,entrance,unitLabel,unit]);
 Panel dates=Ui.Toolbar([new Label{Text="Od:",AutoSize=true,Padding=new(4,9,0,0)},from,new Label{Text="Do:",AutoSize=true,Padding=new(8,9,0,0)},to,Ui.Button("Prikaži",(s,e)=>RefreshData(),100,true),Ui.Button("Štampa",(s,e)=>PrintReport(),105),Ui.Button("Izvezi PDF",(s,e)=>ExportPdf(),120),Ui.Button("Izvezi CSV",(s,e)=>ExportCsv(),120)]);
 // The handlers are attached before LoadBuildings, so selecting the first building there runs the
 // building handler, which loads entrances, units and the first report.
 Controls.Add(grid);Controls.Add(summary);Controls.Add(dates);Controls.Add(filters);Controls.Add(Ui.Title("Finansijski izveštaji"));LoadBuildings();
 UpdateFilterVisibility();
 }
private void LoadBuildings(){building.DisplayMember="name";building.ValueMember="id";building.DataSource=Database.Query("SELECT id,name FROM buildings WHERE is_active=1 ORDER BY name");if(building.Items.Count>0)building.SelectedIndex=0;}
 /// <summary>
 /// A synthetic first row with id 0 is inserted; LoadUnits and BuildEntranceReport treat id 0 as no
 /// entrance chosen.
 /// </summary>
 private void LoadEntrances(){if(building.SelectedValue==null)return;var data=Database.Query("SELECT id,label FROM entrances WHERE building_id=$b ORDER BY label",new SqliteParameter("$b",building.SelectedValue));var all=data.NewRow();all["id"]=0L;all["label"]="(bez izbora)";data.Rows.InsertAt(all,0);entrance.DisplayMember="label";entrance.ValueMember="id";entrance.DataSource=data;}
 /// <summary>
 /// With entranceId 0 all units of the building are listed, otherwise only that entrance's; the
 /// display text joins number and type with a bullet.
 /// </summary>
 private void LoadUnits(){if(building.SelectedValue==null)return;long entranceId=Convert.ToInt64(entrance.SelectedValue??0L);string sql="SELECT id,number || ' • ' || type display FROM units WHERE building_id=$b"+(entranceId>0?" AND entrance_id=$e":"")+" ORDER BY number";var data=entranceId>0?Database.Query(sql,new SqliteParameter("$b",building.SelectedValue),new SqliteParameter("$e",entranceId)):Database.Query(sql,new SqliteParameter("$b",building.SelectedValue));unit.DisplayMember="display";unit.ValueMember="id";unit.DataSource=data;}
/// <summary>
/// In the building report both the entrance and unit filters are hidden, since that report only
/// depends on the building and dates.
/// </summary>
void UpdateFilterVisibility()
{
 bool unitReport=reportType.Text=="Po stanu";
 bool entranceReport=reportType.Text=="Po ulazu";
 entranceLabel.Visible=entranceReport;
 entrance.Visible=entranceReport;
 unitLabel.Visible=unitReport;
 unit.Visible=unitReport;
}

 /// <summary>
 /// An unchecked picker sends an empty string, which the SQL tests as "no bound"; the yyyy-MM-dd
 /// form keeps text comparison with the date columns in chronological order.
 /// </summary>
 private SqliteParameter[] PeriodParameters()=>new SqliteParameter[]{new("$from",from.Checked?from.Value.ToString("yyyy-MM-dd"):""),new("$to",to.Checked?to.Value.ToString("yyyy-MM-dd"):"")};
 /// <summary>
 /// For example, only "to" checked yields "Do: " followed by that date in short format.
 /// </summary>
 private string PeriodText()=>!from.Checked && !to.Checked ? "Svi datumi" : from.Checked && to.Checked ? $"Period: {from.Value:d} – {to.Value:d}" : from.Checked ? $"Od: {from.Value:d}" : $"Do: {to.Value:d}";
 /// <summary>
 /// Set as a side effect by whichever builder ran last and reused by the summary-independent export
 /// and print actions.
 /// </summary>
 string currentTitle="Izveštaj";
 string currentSubtitle="";

 void RefreshData(){
  if(building.SelectedValue==null)return;
  try{
    // If a builder throws, currentData keeps the previous table and the error is shown.
    currentData=reportType.Text=="Po stanu"?BuildUnitReport():reportType.Text=="Po ulazu"?BuildEntranceReport():BuildBuildingReport();
    grid.DataSource=currentData;
    // Called after every rebind because setting DataSource regenerates the grid columns, including
    // id.
    Ui.HideId(grid);
    UpdateSummary();
  }catch(Exception ex){Ui.Error(ex);}
 }

 private DataTable BuildUnitReport(){
  // Returning a table with no columns makes the export actions report that there is no data.
  if(unit.SelectedValue==null){currentTitle="Izveštaj po stanu";currentSubtitle="Nije izabran poseban deo.";return new DataTable();}
  long unitId=Convert.ToInt64(unit.SelectedValue);
  // Only the primary ownership with no valid_to joins as owner; LIMIT 1 keeps a single row if
  // several match.
  DataTable info=Database.Query(@"SELECT b.name Zgrada,b.address Adresa,u.number Oznaka,u.type Tip,
COALESCE(e.label,'Bez ulaza') Ulaz,COALESCE(p.full_name,'') Vlasnik
FROM units u JOIN buildings b ON b.id=u.building_id LEFT JOIN entrances e ON e.id=u.entrance_id
LEFT JOIN ownerships o ON o.unit_id=u.id AND o.is_primary=1 AND o.valid_to IS NULL
LEFT JOIN persons p ON p.id=o.person_id WHERE u.id=$id LIMIT 1",new SqliteParameter("$id",unitId));
  // An unknown unit id leaves all header parts as empty strings.
  var infoRow=info.Rows.Count>0?info.Rows[0]:null;
  string type=infoRow==null?"":Convert.ToString(infoRow["Tip"])!;
  string number=infoRow==null?"":Convert.ToString(infoRow["Oznaka"])!;
  string buildingName=infoRow==null?"":Convert.ToString(infoRow["Zgrada"])!;
  string address=infoRow==null?"":Convert.ToString(infoRow["Adresa"])!;
  string entranceName=infoRow==null?"":Convert.ToString(infoRow["Ulaz"])!;
  string owner=infoRow==null?"":Convert.ToString(infoRow["Vlasnik"])!;
  currentTitle="Analitička kartica – "+type+" "+number;
  currentSubtitle=$"{buildingName} • {address} • Ulaz: {entranceName} • Vlasnik: {owner} • {PeriodText()}";
  var period=PeriodParameters();
  // Charges and non-reversed payments are merged into one ledger; the sort column places charges
  // before payments on the same date, then rows are ordered by id.
  DataTable result=Database.Query(@"SELECT id,Datum,Vrsta,Kategorija,Opis,[Poziv na broj],Zaduženje,Uplata FROM (
SELECT c.id id,c.charge_date Datum,'Zaduženje' Vrsta,c.category Kategorija,c.description Opis,COALESCE(c.reference_no,'') [Poziv na broj],c.amount Zaduženje,0.0 Uplata,1 sort
FROM charges c WHERE c.unit_id=$id AND ($from='' OR c.charge_date >= $from) AND ($to='' OR c.charge_date <= $to)
UNION ALL
SELECT p.id id,p.payment_date Datum,'Uplata' Vrsta,'' Kategorija,COALESCE(p.description,p.payer,'') Opis,COALESCE(p.reference_no,'') [Poziv na broj],0.0 Zaduženje,p.amount Uplata,2 sort
FROM payments p WHERE p.unit_id=$id AND p.is_reversed=0 AND ($from='' OR p.payment_date >= $from) AND ($to='' OR p.payment_date <= $to)
) ORDER BY Datum,sort,id",
   new SqliteParameter("$id",unitId),period[0],period[1]);
  // The running total starts at zero at the first row in the period. For example, a charge of 100
  // followed by a payment of 60 gives Saldo 100 then 40.
  result.Columns.Add("Saldo",typeof(decimal));decimal balance=0;
  foreach(DataRow row in result.Rows){balance+=Convert.ToDecimal(row["Zaduženje"])-Convert.ToDecimal(row["Uplata"]);row["Saldo"]=balance;}
  return result;
 }

 private DataTable BuildEntranceReport(){
  // A null selection converts to 0 and is handled like the synthetic "(bez izbora)" row.
  long entranceId=Convert.ToInt64(entrance.SelectedValue??0L);
  if(entranceId<=0){currentTitle="Izveštaj po ulazu";currentSubtitle="Izaberite ulaz.";return new DataTable();}
  DataTable entranceInfo=Database.Query("SELECT b.name Zgrada,b.address Adresa,e.label Ulaz FROM entrances e JOIN buildings b ON b.id=e.building_id WHERE e.id=$id",new SqliteParameter("$id",entranceId));
  var entranceRow=entranceInfo.Rows.Count>0?entranceInfo.Rows[0]:null;
  string entranceName=entranceRow==null?"":Convert.ToString(entranceRow["Ulaz"])!;
  string buildingName=entranceRow==null?"":Convert.ToString(entranceRow["Zgrada"])!;
  string address=entranceRow==null?"":Convert.ToString(entranceRow["Adresa"])!;
  currentTitle="Finansijski pregled ulaza "+entranceName;
  currentSubtitle=$"{buildingName} • {address} • {PeriodText()}";
  var period=PeriodParameters();
  // One row per unit of the entrance, including units without an owner; COALESCE turns units with
  // no charges or payments in the period into 0, and Saldo is charged minus paid.
  return Database.Query(@"SELECT u.id,u.number [Poseban deo],u.type Tip,COALESCE(p.full_name,'') Vlasnik,
COALESCE((SELECT SUM(c.amount) FROM charges c WHERE c.unit_id=u.id AND ($from='' OR c.charge_date >= $from) AND ($to='' OR c.charge_date <= $to)),0) Zaduženo,
COALESCE((SELECT SUM(py.amount) FROM payments py WHERE py.unit_id=u.id AND py.is_reversed=0 AND ($from='' OR py.payment_date >= $from) AND ($to='' OR py.payment_date <= $to)),0) Uplaćeno,
COALESCE((SELECT SUM(c.amount) FROM charges c WHERE c.unit_id=u.id AND ($from='' OR c.charge_date >= $from) AND ($to='' OR c.charge_date <= $to)),0)-
COALESCE((SELECT SUM(py.amount) FROM payments py WHERE py.unit_id=u.id AND py.is_reversed=0 AND ($from='' OR py.payment_date >= $from) AND ($to='' OR py.payment_date <= $to)),0) Saldo
FROM units u LEFT JOIN ownerships o ON o.unit_id=u.id AND o.is_primary=1 AND o.valid_to IS NULL
LEFT JOIN persons p ON p.id=o.person_id WHERE u.entrance_id=$e ORDER BY u.number",new SqliteParameter("$e",entranceId),period[0],period[1]);
 }

 private DataTable BuildBuildingReport(){
  long buildingId=Convert.ToInt64(building.SelectedValue);
  DataTable b=Database.Query("SELECT name,address FROM buildings WHERE id=$id",new SqliteParameter("$id",buildingId));
  var row=b.Rows.Count>0?b.Rows[0]:null;
  string buildingName=row==null?"":Convert.ToString(row["name"])!;
  string address=row==null?"":Convert.ToString(row["address"])!;
  currentTitle="Finansijski pregled po ulazima";
  currentSubtitle=$"{buildingName} • {address} • {PeriodText()}";
  var period=PeriodParameters();
  // Per-unit sums are added up per entrance label; units with no entrance are grouped under "Bez
  // ulaza" and COUNT gives the number of units in each group.
  return Database.Query(@"SELECT COALESCE(e.label,'Bez ulaza') Ulaz,COUNT(u.id) [Broj delova],
COALESCE(SUM((SELECT COALESCE(SUM(c.amount),0) FROM charges c WHERE c.unit_id=u.id AND ($from='' OR c.charge_date >= $from) AND ($to='' OR c.charge_date <= $to))),0) Zaduženo,
COALESCE(SUM((SELECT COALESCE(SUM(py.amount),0) FROM payments py WHERE py.unit_id=u.id AND py.is_reversed=0 AND ($from='' OR py.payment_date >= $from) AND ($to='' OR py.payment_date <= $to))),0) Uplaćeno,
COALESCE(SUM((SELECT COALESCE(SUM(c.amount),0) FROM charges c WHERE c.unit_id=u.id AND ($from='' OR c.charge_date >= $from) AND ($to='' OR c.charge_date <= $to))),0)-
COALESCE(SUM((SELECT COALESCE(SUM(py.amount),0) FROM payments py WHERE py.unit_id=u.id AND py.is_reversed=0 AND ($from='' OR py.payment_date >= $from) AND ($to='' OR py.payment_date <= $to))),0) Saldo
FROM units u LEFT JOIN entrances e ON e.id=u.entrance_id WHERE u.building_id=$b
GROUP BY COALESCE(e.label,'Bez ulaza') ORDER BY Ulaz",new SqliteParameter("$b",buildingId),period[0],period[1]);
 }

 private void UpdateSummary(){
  // Only one name of each pair exists in a given report, and SumColumn returns 0 for the absent
  // one, so this picks up whichever is present.
  decimal charged=SumColumn("Zaduženo")+SumColumn("Zaduženje");
  decimal paid=SumColumn("Uplaćeno")+SumColumn("Uplata");
  // The unit report's last running Saldo is the period balance (40 in the 100/60 example); other
  // reports sum their Saldo column; an empty table falls back to charged minus paid.
  decimal balance=currentData.Columns.Contains("Saldo")&&currentData.Rows.Count>0?(reportType.Text=="Po stanu"?Convert.ToDecimal(currentData.Rows[currentData.Rows.Count-1]["Saldo"]):SumColumn("Saldo")):charged-paid;
  summary.Text=$"Redova: {currentData.Rows.Count:N0}     Zaduženo: {charged:N2} RSD     Uplaćeno: {paid:N2} RSD     Saldo: {balance:N2} RSD";
 }
 /// <summary>
 /// DBNull cells are skipped rather than converted.
 /// </summary>
 private decimal SumColumn(string name)=>currentData.Columns.Contains(name)?currentData.AsEnumerable().Where(r=>r[name]!=DBNull.Value).Sum(r=>Convert.ToDecimal(r[name])):0;

 private void ExportCsv(){
  // Only the column count is checked, so a report with columns but no rows still exports a header.
  if(currentData.Columns.Count==0){MessageBox.Show("Nema podataka za izvoz.");return;}
  using SaveFileDialog dialog=new(){Filter="CSV datoteka|*.csv",FileName=SafeFileName(currentTitle)+"_"+DateTime.Now.ToString("yyyyMMdd")+".csv"};
  if(dialog.ShowDialog()!=DialogResult.OK)return;
  // UTF8Encoding(true) writes a byte order mark so spreadsheet programs read characters such as č
  // and ž correctly.
  try{using(StreamWriter writer=new(dialog.FileName,false,new System.Text.UTF8Encoding(true))){
  writer.WriteLine(EscapeCsv(currentTitle));
  writer.WriteLine(EscapeCsv(currentSubtitle));
  writer.WriteLine();
  // The id column is left out, matching the column hidden in the grid.
  DataColumn[] columns=currentData.Columns.Cast<DataColumn>().Where(c=>!string.Equals(c.ColumnName,"id",StringComparison.OrdinalIgnoreCase)).ToArray();
  writer.WriteLine(string.Join(";",columns.Select(c=>EscapeCsv(c.ColumnName))));
  // Fields are separated by semicolons and every field is quoted by EscapeCsv.
  foreach(DataRow row in currentData.Rows)writer.WriteLine(string.Join(";",columns.Select(c=>EscapeCsv(FormatValue(row[c],c.ColumnName)))));}
  MessageBox.Show("CSV izveštaj je sačuvan.");}catch(Exception ex){Ui.Error(ex);}
 }
 private void PrintReport(){
  // Unlike the exports, printing also requires at least one row.
  if(currentData.Columns.Count==0||currentData.Rows.Count==0){MessageBox.Show("Nema podataka za štampu.");return;}
  try{eZajednica.Reports.PrintReportService.ShowPreview(FindForm(),currentTitle,currentSubtitle,currentData);}catch(Exception ex){Ui.Error(ex);}
 }

 private void ExportPdf(){
  if(currentData.Columns.Count==0){MessageBox.Show("Nema podataka za izvoz.");return;}
  using SaveFileDialog dialog=new(){Filter="PDF dokument|*.pdf",FileName=SafeFileName(currentTitle)+"_"+DateTime.Now.ToString("yyyyMMdd")+".pdf"};
  if(dialog.ShowDialog()!=DialogResult.OK)return;
  try{eZajednica.Reports.PdfReportService.CreateTableReport(currentTitle,currentSubtitle,currentData,dialog.FileName);MessageBox.Show("PDF izveštaj je sačuvan.");}
  catch(Exception ex){Ui.Error(ex);}
 }

 /// <summary>
 /// Inner quotes are doubled, so a"b becomes "a""b"; null becomes an empty quoted field.
 /// </summary>
 private static string EscapeCsv(string value)=>"\""+(value??"").Replace("\"","\"\"")+"\"";
 /// <summary>
 /// Invalid file-name characters and spaces become underscores, e.g. "Izveštaj po stanu" gives
 /// "Izveštaj_po_stanu".
 /// </summary>
 private static string SafeFileName(string value)=>string.Concat(value.Select(ch=>Path.GetInvalidFileNameChars().Contains(ch)?'_':ch)).Replace(' ','_');
 private static string FormatValue(object? value,string column){
  if(value==null||value==DBNull.Value)return "";
  // Any column whose name contains Datum is shown as a short date in the current culture; text
  // that does not parse falls through unchanged.
  if(column.Contains("Datum",StringComparison.OrdinalIgnoreCase)&&DateTime.TryParse(Convert.ToString(value),out var d))return d.ToString("d");
  // Fractional numbers get two decimals with group separators; integer counts such as the number
  // of units fall through as plain text.
  if(value is decimal||value is double||value is float)return Convert.ToDecimal(value).ToString("N2");
  return Convert.ToString(value)??"";
 }
}
public class UsersView:UserControl{readonly DataGridView grid=Ui.Grid();
 public UsersView(){
  Controls.Add(grid);Controls.Add(Ui.Toolbar([Ui.Button("Novi korisnik",(s,e)=>Edit(0),130,true),Ui.Button("Izmeni",(s,e)=>Edit(Ui.SelectedId(grid)),110),Ui.Button("Aktivan/Neaktivan",(s,e)=>Toggle(),150),Ui.Button("Osveži",(s,e)=>RefreshData(),110)]));
  Controls.Add(Ui.Title("Korisnici i pristup aplikaciji"));
  RefreshData();
 }
 private void RefreshData()
 {
  // CASE shows Da only when is_active is 1 and Ne for any other value.
  grid.DataSource=Database.Query("SELECT id,username 'Korisničko ime',full_name 'Ime i prezime',role Uloga,CASE is_active WHEN 1 THEN 'Da' ELSE 'Ne' END Aktivan FROM users ORDER BY full_name");Ui.HideId(grid);
 }
 /// <summary>
 /// The list is reloaded only when the dialog closes with OK.
 /// </summary>
 private void Edit(long id){using UserForm f=new(id);if(Ui.ShowDialogCentered(f)==DialogResult.OK)RefreshData();}
 /// <summary>
 /// Only runs for a positive selected id; the UPDATE flips 1 to 0 and any other value to 1.
 /// </summary>
 private void Toggle(){long id=Ui.SelectedId(grid);if(id>0){Database.Execute("UPDATE users SET is_active=CASE is_active WHEN 1 THEN 0 ELSE 1 END WHERE id=$id",new SqliteParameter("$id",id));RefreshData();}}
}
