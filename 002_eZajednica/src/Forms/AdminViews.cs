/*
 * Administrative screens built from the shared Ui helpers and the Database query and execute
 * calls: an email sender that logs its attempts, a read-only financial audit list, a backup list
 * with a create button, and a role-permission editor. Each view fills its grid from SQL in the
 * constructor and queries again after any write, so the grid shows what is stored rather than
 * in-memory state. The email view writes every send that passes validation to email_history,
 * whether it succeeded or failed. The permissions view upserts one row per module and action for
 * the selected role.
 */
using System.Data; using eZajednica.Data; using eZajednica.Services; using Microsoft.Data.Sqlite; namespace eZajednica.Forms;
public class EmailCenterView:UserControl{
 /// <summary>
 /// Templates are read once when the view is built. Their row order matches the combo items that
 /// follow the placeholder entry.
 /// </summary>
 readonly DataTable templates=Database.Query("SELECT name,subject,body FROM email_templates WHERE is_active=1 ORDER BY name");
 readonly ComboBox template=Ui.Combo("(bez šablona)");readonly TextBox to=Ui.TextBox(520),subject=Ui.TextBox(520),body=Ui.TextBox(520,true);readonly DataGridView grid=Ui.Grid();
 public EmailCenterView(){
  foreach(DataRow r in templates.Rows)template.Items.Add(r["name"]);
  // Index 0 is the "(bez šablona)" placeholder, so combo index n maps to templates row n-1; for
  // example, index 2 loads row 1. Picking the placeholder leaves the subject and body as they are.
  template.SelectedIndexChanged+=(s,e)=>{if(template.SelectedIndex<1)return;var r=templates.Rows[template.SelectedIndex-1];subject.Text=Convert.ToString(r["subject"]);body.Text=Convert.ToString(r["body"]);};
  var t=Ui.FormTable();t.Dock=DockStyle.Top;t.Height=250;Ui.Row(t,"Šablon",template);Ui.Row(t,"Primaoci (; ili ,) *",to);Ui.Row(t,"Naslov *",subject);Ui.Row(t,"Poruka",body);
  Controls.Add(grid);Controls.Add(Ui.Toolbar(Ui.Button("Pošalji",(s,e)=>Send(),110,true)));Controls.Add(t);Controls.Add(Ui.Title("Email centar"));RefreshData();
 }
 void RefreshData(){grid.DataSource=Database.Query("SELECT sent_at Poslato,recipient Primaoci,subject Naslov,status Status,error Greška,sent_by Korisnik FROM email_history ORDER BY id DESC");}
 void Send(){
  if(string.IsNullOrWhiteSpace(to.Text)||string.IsNullOrWhiteSpace(subject.Text)){MessageBox.Show("Unesite primaoce i naslov.");return;}
  // Any exception from SmtpService is caught so the attempt is still recorded; error stays null
  // only when the send succeeded.
  string? error=null;try{SmtpService.Send(to.Text,subject.Text,body.Text);}catch(Exception ex){error=ex.Message;}
  // The recipient list is stored trimmed, the status text is derived from error, and error is
  // written as NULL on success.
  Database.Execute("INSERT INTO email_history(recipient,subject,body,status,error,sent_by) VALUES($r,$s,$b,$st,$e,$u)",new("$r",to.Text.Trim()),new("$s",subject.Text),new("$b",body.Text),new("$st",error==null?"Poslato":"Greška"),new("$e",(object?)error??DBNull.Value),new("$u",Session.UserName));
  RefreshData();if(error==null)MessageBox.Show("Poruka je poslata.");else MessageBox.Show("Slanje nije uspelo: "+error,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error);
 }
}
/// <summary>
/// Only the newest 2000 audit rows by id are shown.
/// </summary>
public class FinancialAuditView:UserControl{public FinancialAuditView(){var g=Ui.Grid();g.DataSource=Database.Query("SELECT created_at AS Vreme,user_name AS Korisnik,entity AS Entitet,entity_id AS ID,operation AS Operacija,old_values AS 'Stare vrednosti',new_values AS 'Nove vrednosti' FROM financial_audit ORDER BY financial_audit.id DESC LIMIT 2000");Controls.Add(g);Controls.Add(Ui.Title("Finansijski audit"));}}
public class BackupCenterView:UserControl{readonly DataGridView grid=Ui.Grid();
 public BackupCenterView(){Controls.Add(grid);Controls.Add(Ui.Toolbar(Ui.Button("Napravi backup",(s,e)=>Create(),140,true),Ui.Button("Osveži",(s,e)=>RefreshData(),110)));Controls.Add(Ui.Title("Backup centar"));RefreshData();}
 void RefreshData(){grid.DataSource=Database.Query("SELECT created_at Vreme,file_path Fajl,size_bytes 'Veličina (B)',user_name Korisnik,status Status FROM backup_history ORDER BY id DESC");}
 /// <summary>
 /// RefreshData runs in the catch as well, so the list is reloaded even when CreateBackup throws.
 /// </summary>
 void Create(){try{var path=BackupService.CreateBackup();RefreshData();MessageBox.Show("Backup je kreiran:\n"+path);}catch(Exception ex){RefreshData();Ui.Error(ex);}}
}
public class PermissionsView:UserControl{
 // Ključevi modula koje MainForm.ModuleKey daje stavkama menija.
 static readonly string[] Modules=["Dashboard","Buildings","Finance","WorkOrders","Meetings","Documents","Maintenance","Calendar","Units","Persons","Suppliers","Contracts","Invoices","Reports","IPS","Email","AccountingPeriods","Users","Licenca","Settings","Audit","Backup"];
 readonly ComboBox role=Ui.Combo("Administrator","Profesionalni upravnik","Asistent","Knjigovođa","Tehnička služba");readonly DataGridView grid=Ui.Grid();readonly DataTable table=new();
 public PermissionsView(){
  table.Columns.Add("Modul");table.Columns.Add("Pregled",typeof(bool));table.Columns.Add("Izmena",typeof(bool));grid.DataSource=table;role.SelectedIndexChanged+=(s,e)=>LoadRole();
  Controls.Add(grid);Controls.Add(Ui.Toolbar(new Label{Text="Uloga:",AutoSize=true,Padding=new(4,9,0,0)},role,Ui.Button("Sačuvaj",(s,e)=>Save(),110,true)));Controls.Add(Ui.Title("Prava pristupa po ulogama"));LoadRole();
 }
 void LoadRole(){
  // Keys are built as "module|action", for example "Finance|Edit", and map to true when is_allowed
  // is 1.
  var saved=Database.Query("SELECT module||'|'||action k,is_allowed FROM role_permissions WHERE role=$r",new SqliteParameter("$r",role.Text)).AsEnumerable().ToDictionary(x=>Convert.ToString(x["k"])!,x=>Convert.ToInt32(x["is_allowed"])==1);
  // Administrator is always allowed. For other roles a saved row wins; with no row, View defaults
  // to allowed and Edit to denied, so a role with no saved rows shows every Pregled box checked
  // and every Izmena box unchecked.
  bool Allowed(string m,string a)=>role.Text=="Administrator"||(saved.TryGetValue(m+"|"+a,out var v)?v:a=="View");
  // The whole grid is read-only for Administrator. The Modul column is always read-only. Contains
  // guards against the columns not having been generated yet.
  table.Rows.Clear();foreach(var m in Modules)table.Rows.Add(m,Allowed(m,"View"),Allowed(m,"Edit"));grid.ReadOnly=role.Text=="Administrator";if(grid.Columns.Contains("Modul"))grid.Columns["Modul"]!.ReadOnly=true;
 }
 void Save(){
  // Both calls commit a checkbox that is still being edited into the DataRow; without them the
  // last toggled cell may not be saved.
  grid.EndEdit();BindingContext[table].EndCurrentEdit();
  // Writes two upserts per module, one for View and one for Edit (44 statements for the 22
  // modules), each executed on its own. Administrator rows are written too, all as allowed.
  foreach(DataRow r in table.Rows)foreach(var (action,column) in new[]{("View","Pregled"),("Edit","Izmena")})
   Database.Execute("INSERT INTO role_permissions(role,module,action,is_allowed) VALUES($r,$m,$a,$v) ON CONFLICT(role,module,action) DO UPDATE SET is_allowed=$v",new("$r",role.Text),new("$m",r["Modul"]),new("$a",action),new("$v",(bool)r[column]?1:0));
  MessageBox.Show("Prava pristupa su sačuvana.");
 }
}
