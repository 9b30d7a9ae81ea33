/*
 * Loads a bank statement exported as CSV into an editable grid, tries to link each payment to a
 * unit, and saves the checked, linked rows as payments. Open fills the DataTable `data`. Match
 * fills its hidden building_id and unit_id columns and the Prepoznato label. Import reads the same
 * table, so it only inserts rows after Match (or a manual unit_id) has set a unit. `file` is kept
 * from Open so its name can be stored as the statement number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using eZajednica.Data;
using eZajednica.Finance;
namespace eZajednica.Forms;
internal sealed class BankImportPanel : UserControl
{
 /// <summary>
 /// `data` stays null until a file is loaded and is reset after a successful import, so Match and
 /// Import do nothing before that.
 /// </summary>
 private readonly DataGridView grid = Ui.Grid(); private DataTable? data; private string file="";
 /// <summary>
 /// The order of Controls.Add matters for docking: the label, added last, is docked first at the
 /// top, with the toolbar below it.
 /// </summary>
 public BankImportPanel(){var i=new Label{Dock=DockStyle.Top,Height=54,Padding=new Padding(12),Text="Podržan je CSV izvod sa kolonama: Datum;Uplatilac;Opis;Iznos;PozivNaBroj. Program pokušava da prepozna poseban deo po broju u pozivu na broj ili opisu.",ForeColor=Ui.Text,BackColor=System.Drawing.Color.White};var tp=Ui.Toolbar(Ui.Button("Učitaj CSV",Open,120),Ui.Button("Automatski poveži",Match,150,false),Ui.Button("Uvezi označene",Import,150,false));Controls.Add(grid);Controls.Add(tp);Controls.Add(i);}
 private void Open(object? s,EventArgs e){using var f=new OpenFileDialog{Filter="CSV fajl|*.csv;*.txt"};if(f.ShowDialog()!=DialogResult.OK)return;file=f.FileName;try{
  var lines=System.IO.File.ReadAllLines(file,System.Text.Encoding.UTF8);data=new DataTable();data.Columns.Add("Uvezi",typeof(bool));data.Columns.Add("Datum");data.Columns.Add("Uplatilac");data.Columns.Add("Opis");data.Columns.Add("Iznos",typeof(decimal));data.Columns.Add("PozivNaBroj");data.Columns.Add("building_id",typeof(long));data.Columns.Add("unit_id",typeof(long));data.Columns.Add("Prepoznato");
  for(int n=1;n<lines.Length;n++){var r=lines[n];var p=Split(r); if(p.Length<4)continue;decimal amt;bool ok=decimal.TryParse(p[3].LastIndexOf(',')>p[3].LastIndexOf('.')?p[3].Replace(".","").Replace(',','.'):p[3].Replace(",",""),System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out amt)&&TryDate(p[0],out _);data.Rows.Add(ok,p[0],p[1],p[2],amt,p.Length>4?p[4]:"",0L,0L,"");}
  grid.ReadOnly=false;grid.DataSource=data;Ui.HideId(grid);if(grid.Columns.Contains("building_id"))grid.Columns["building_id"]!.Visible=false;if(grid.Columns.Contains("unit_id"))grid.Columns["unit_id"]!.Visible=false;
 }catch(Exception ex){Ui.Error(ex);}}
 /// <summary>
 /// Picks ';' or ',' by counting each outside quoted parts, and ';' wins a tie. The delimiter is
 /// appended so the last field also ends in one. Quoted fields may contain the delimiter, and
 /// doubled quotes inside them are unescaped: x;"a;b";y gives x, a;b, y.
 /// </summary>
 private static string[] Split(string l){var bare=System.Text.RegularExpressions.Regex.Replace(l,"\"[^\"]*\"","");char d=bare.Count(c=>c==';')>=bare.Count(c=>c==',')?';':',';return System.Text.RegularExpressions.Regex.Matches(l+d,"\\s*(\"(?:[^\"]|\"\")*\"|[^"+d+"]*)"+d).Cast<System.Text.RegularExpressions.Match>().Select(m=>m.Groups[1].Value.Trim().Trim('"').Replace("\"\"","\"")).ToArray();}
 /// <summary>
 /// The fixed formats are tried first. If none fits, it falls back to DateTime.TryParse with the
 /// current culture.
 /// </summary>
 private static bool TryDate(string s,out DateTime d)=>DateTime.TryParseExact(s.Trim(),new[]{"dd.MM.yyyy","d.M.yyyy","dd.MM.yyyy.","d.M.yyyy.","yyyy-MM-dd","dd/MM/yyyy"},System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out d)||DateTime.TryParse(s,out d);
 /// <summary>
 /// Charges are read newest first, so the newest charge wins a reference match. The owner shown is
 /// the current owner, preferring is_primary and then the highest ownership id.
 /// </summary>
 private void Match(object? s,EventArgs e){if(data==null)return;var charges=Database.Query("SELECT c.reference_no,c.unit_id,c.building_id,b.name||' / '||u.type||' '||u.number AS label,COALESCE(p.full_name,'') AS owner_name FROM charges c JOIN units u ON u.id=c.unit_id JOIN buildings b ON b.id=c.building_id LEFT JOIN ownerships o ON o.id=(SELECT o2.id FROM ownerships o2 WHERE o2.unit_id=u.id AND o2.valid_to IS NULL ORDER BY o2.is_primary DESC,o2.id DESC LIMIT 1) LEFT JOIN persons p ON p.id=o.person_id WHERE COALESCE(c.reference_no,'')<>'' ORDER BY c.id DESC");var u=Database.Query("SELECT u.id,u.building_id,b.name||' / '||u.type||' '||u.number label,u.number FROM units u JOIN buildings b ON b.id=u.building_id ORDER BY length(u.number) DESC");
  foreach(DataRow r in data.Rows){
   string inputReference=PaymentReferenceService.Normalize(Convert.ToString(r["PozivNaBroj"]));
   // Both sides are normalized the same way before comparing, and an empty reference never
   // matches.
   var refMatch=string.IsNullOrWhiteSpace(inputReference)?null:charges.AsEnumerable().FirstOrDefault(x=>PaymentReferenceService.Normalize(Convert.ToString(x["reference_no"]))==inputReference);
   if(refMatch!=null){r["unit_id"]=refMatch["unit_id"];r["building_id"]=refMatch["building_id"];string owner=Convert.ToString(refMatch["owner_name"]);r["Prepoznato"]=$"{refMatch["label"]}{(string.IsNullOrWhiteSpace(owner)?"":" • "+owner)} • poziv na broj";continue;}
   // A unit number matches only if no digit sits directly before or after it, so "5" matches "stan
   // 5" but not "15" or "52". It is accepted only when exactly one unit in any building matches;
   // ambiguous or missing matches leave the row's unit_id unchanged.
   var hay=(r["PozivNaBroj"]?.ToString()+" "+r["Opis"]?.ToString());var found=u.AsEnumerable().Where(x=>{var n=x["number"].ToString();return !string.IsNullOrWhiteSpace(n)&&System.Text.RegularExpressions.Regex.IsMatch(hay,"(?<!\\d)"+System.Text.RegularExpressions.Regex.Escape(n!)+"(?!\\d)");}).ToList();var m=found.Count==1?found[0]:null;
   if(m!=null){r["unit_id"]=m["id"];r["building_id"]=m["building_id"];r["Prepoznato"]=m["label"]+" • broj posebnog dela";}}
 grid.Refresh();
}
 /// <summary>
 /// Only rows that are both checked and linked to a unit (unit_id &gt; 0) are imported.
 /// </summary>
 private void Import(object? s,EventArgs e){if(data==null)return;var rows=data.AsEnumerable().Where(r=>r.Field<bool>("Uvezi") && r.Field<long>("unit_id")>0).ToList();if(rows.Count==0){MessageBox.Show("Nema označenih i prepoznatih uplata.");return;}
// A date that cannot be parsed is stored as today's date.
var commands=new List<(string,Microsoft.Data.Sqlite.SqliteParameter[])>();foreach(var r in rows){if(!TryDate(r["Datum"].ToString()!,out var d))d=DateTime.Today;
commands.Add((@"INSERT INTO payments(building_id,unit_id,payment_date,payer,description,amount,reference_no,bank_statement_no) VALUES($b,$u,$d,$p,$o,$a,$r,$s)",new Microsoft.Data.Sqlite.SqliteParameter[]{new("$b",r["building_id"]),new("$u",r["unit_id"]),new("$d",d.ToString("yyyy-MM-dd")),new("$p",r["Uplatilac"]),new("$o",r["Opis"]),new("$a",r["Iznos"]),new("$r",r["PozivNaBroj"]),new("$s",System.IO.Path.GetFileName(file))}));}
// row_count records every row in the file, while matched_count records the rows actually imported.
// Clearing `data` afterwards keeps the same table from being imported a second time.
commands.ExecuteBatch();Database.Execute("INSERT INTO bank_imports(file_name,imported_at,user_name,row_count,matched_count) VALUES($f,datetime('now','localtime'),$u,$r,$m)",new Microsoft.Data.Sqlite.SqliteParameter[]{new("$f",System.IO.Path.GetFileName(file)),new("$u",Session.UserName),new("$r",data.Rows.Count),new("$m",rows.Count)});MessageBox.Show($"Uvezeno je {rows.Count} uplata.");data=null;grid.DataSource=null;}
}
