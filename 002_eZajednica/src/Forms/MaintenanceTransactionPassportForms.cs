/*
 * WinForms screens for a residential building association's meetings, suppliers, documents and
 * audit log, plus a toolbar panel that grows taller as its buttons wrap. Each list view fills a
 * grid from a SQL query and hides the id column. It opens a modal edit form with the selected id,
 * or with 0 for a new record, and reloads only when the form returns OK. The forms check one
 * required text field, then run a parameterized INSERT when id is 0 or an UPDATE otherwise.
 * Meetings and documents are deleted outright, while suppliers are only deactivated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using eZajednica.Data;
namespace eZajednica.Forms
{
 public class MeetingsView:UserControl{
  DataGridView g=Ui.Grid();
  public MeetingsView(){var t=new FlowLayoutPanel{Dock=DockStyle.Top,Height=48};t.Controls.AddRange(new Control[]{Ui.Button("Nova skupština",(s,e)=>Open(),130),Ui.Button("Otvori / izmeni",(s,e)=>Open(Ui.SelectedId(g)),140),Ui.Button("Obriši",Del,110)});Controls.Add(g);Controls.Add(t);RefreshData();}
  /// <summary>
  /// The inner join drops any meeting whose building row is missing. The newest meeting dates come
  /// first, and the aliases become the grid headers.
  /// </summary>
  void RefreshData(){g.DataSource=Database.Query("SELECT m.id,b.name AS Zgrada,m.meeting_date AS Datum,m.title AS Naslov,m.type AS Tip,m.status AS Status,m.quorum_present AS 'Kvorum %' FROM meetings m JOIN buildings b ON b.id=m.building_id ORDER BY m.meeting_date DESC");Ui.HideId(g);}
  void Open(long id=0){using var f=new MeetingForm(id);if(Ui.ShowDialogCentered(f)==DialogResult.OK)RefreshData();}
  /// <summary>
  /// Runs only for a positive selected id and a confirmed prompt. The meeting row is removed
  /// permanently.
  /// </summary>
  void Del(object? s,EventArgs e){long id=Ui.SelectedId(g);if(id>0&&Ui.ConfirmDelete()){Database.Execute("DELETE FROM meetings WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",id));RefreshData();}}
 }
 public class MeetingForm:Form{long id;ComboBox building=new(){Width=300,DropDownStyle=ComboBoxStyle.DropDownList},type=Ui.Combo("Redovna","Vanredna","Elektronska"),status=Ui.Combo("Planirana","Održana","Otkazana");DateTimePicker date=Ui.Date();TextBox title=Ui.TextBox(260),location=Ui.TextBox(260),agenda=Ui.TextBox(400,true),minutes=Ui.TextBox(400,true);NumericUpDown req=Ui.Number(100),present=Ui.Number(100);
  /// <summary>
  /// Only active buildings are offered. If an edited meeting points to an inactive building, its
  /// SelectedValue finds no match. LoadRec runs after the combo is bound so that setting
  /// SelectedValue can work. New meetings default to a 50 % required quorum.
  /// </summary>
  public MeetingForm(long id=0){this.id=id;Text="Skupština stambene zajednice";Width=760;Height=650;var d=Database.Query("SELECT id,name FROM buildings WHERE is_active=1 ORDER BY name");building.DataSource=d;building.DisplayMember="name";building.ValueMember="id";req.Value=50;var t=Ui.FormTable();Ui.Row(t,"Zgrada",building);Ui.Row(t,"Datum",date);Ui.Row(t,"Naslov *",title);Ui.Row(t,"Mesto",location);Ui.Row(t,"Tip",type);Ui.Row(t,"Status",status);Ui.Row(t,"Potreban kvorum %",req);Ui.Row(t,"Prisutan kvorum %",present);Ui.Row(t,"Dnevni red",agenda);Ui.Row(t,"Zapisnik",minutes);t.Controls.Add(Ui.Button("Sačuvaj",Save,110),1,t.RowCount++);Controls.Add(t);if(id>0)LoadRec();}
  /// <summary>
  /// Rows[0] throws if the id no longer exists. Quorum values are capped at 100 before assignment,
  /// so a stored 120 shows as 100. This keeps the value from exceeding a NumericUpDown Maximum of
  /// 100, which would throw.
  /// </summary>
  void LoadRec(){var r=Database.Query("SELECT * FROM meetings WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",id)).Rows[0];building.SelectedValue=r["building_id"];date.Value=DateTime.Parse(r["meeting_date"].ToString()!);title.Text=r["title"].ToString();location.Text=r["location"].ToString();type.Text=r["type"].ToString();status.Text=r["status"].ToString();req.Value=Math.Min(100,Convert.ToDecimal(r["quorum_required"]));present.Value=Math.Min(100,Convert.ToDecimal(r["quorum_present"]));agenda.Text=r["agenda"].ToString();minutes.Text=r["minutes"].ToString();}
  /// <summary>
  /// The date is stored as yyyy-MM-dd text, which DateTime.Parse reads back in LoadRec. Setting
  /// DialogResult to OK closes the modal form and tells MeetingsView to reload.
  /// </summary>
  void Save(object? s,EventArgs e){if(string.IsNullOrWhiteSpace(title.Text)){MessageBox.Show("Naslov je obavezan.");return;}var p=new Microsoft.Data.Sqlite.SqliteParameter[]{new("$b",building.SelectedValue),new("$d",date.Value.ToString("yyyy-MM-dd")),new("$l",location.Text),new("$t",type.Text),new("$s",status.Text),new("$ti",title.Text),new("$a",agenda.Text),new("$m",minutes.Text),new("$q",req.Value),new("$p",present.Value)};if(id==0)Database.Execute("INSERT INTO meetings(building_id,meeting_date,location,type,status,title,agenda,minutes,quorum_required,quorum_present) VALUES($b,$d,$l,$t,$s,$ti,$a,$m,$q,$p)",p);else Database.Execute("UPDATE meetings SET building_id=$b,meeting_date=$d,location=$l,type=$t,status=$s,title=$ti,agenda=$a,minutes=$m,quorum_required=$q,quorum_present=$p WHERE id="+id,p);DialogResult=DialogResult.OK;}
 }
 public class SuppliersView:UserControl{DataGridView g=Ui.Grid();public SuppliersView(){var t=new FlowLayoutPanel{Dock=DockStyle.Top,Height=48};t.Controls.AddRange(new Control[]{Ui.Button("Novi dobavljač",(s,e)=>Open(),130),Ui.Button("Otvori / izmeni",(s,e)=>Open(Ui.SelectedId(g)),140),Ui.Button("Deaktiviraj",Del,110)});Controls.Add(g);Controls.Add(t);RefreshData();}
  /// <summary>
  /// Only suppliers with is_active=1 are listed. Deactivating keeps the row in the table but
  /// removes it from this grid, so it can no longer be opened here.
  /// </summary>
  void RefreshData(){g.DataSource=Database.Query("SELECT id,name AS Naziv,tax_id AS PIB,category AS Kategorija,contact_person AS Kontakt,phone AS Telefon,email AS Email FROM suppliers WHERE is_active=1 ORDER BY name");Ui.HideId(g);}void Open(long id=0){using var f=new SupplierForm(id);if(Ui.ShowDialogCentered(f)==DialogResult.OK)RefreshData();}void Del(object? s,EventArgs e){long id=Ui.SelectedId(g);if(id>0&&Ui.ConfirmDelete()){Database.Execute("UPDATE suppliers SET is_active=0 WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",id));RefreshData();}}
}
 public class SupplierForm:Form{long id;TextBox name=Ui.TextBox(260),tax=Ui.TextBox(260),reg=Ui.TextBox(260),cat=Ui.TextBox(260),contact=Ui.TextBox(260),phone=Ui.TextBox(260),email=Ui.TextBox(260),address=Ui.TextBox(260),notes=Ui.TextBox(350,true);
  /// <summary>
  /// When id is positive, the record is loaded directly in the constructor. As with meetings, a
  /// missing id makes Rows[0] throw.
  /// </summary>
  public SupplierForm(long id=0){this.id=id;Text="Dobavljač / serviser";Width=650;Height=600;var t=Ui.FormTable();Ui.Row(t,"Naziv *",name);Ui.Row(t,"PIB",tax);Ui.Row(t,"Matični broj",reg);Ui.Row(t,"Kategorija",cat);Ui.Row(t,"Kontakt osoba",contact);Ui.Row(t,"Telefon",phone);Ui.Row(t,"Email",email);Ui.Row(t,"Adresa",address);Ui.Row(t,"Napomena",notes);t.Controls.Add(Ui.Button("Sačuvaj",Save,110),1,t.RowCount++);Controls.Add(t);if(id>0){var r=Database.Query("SELECT * FROM suppliers WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",id)).Rows[0];name.Text=r["name"].ToString();tax.Text=r["tax_id"].ToString();reg.Text=r["registration_no"].ToString();cat.Text=r["category"].ToString();contact.Text=r["contact_person"].ToString();phone.Text=r["phone"].ToString();email.Text=r["email"].ToString();address.Text=r["address"].ToString();notes.Text=r["notes"].ToString();}}
  /// <summary>
  /// Name is the only required field. Every other text box is saved as typed, including empty
  /// strings.
  /// </summary>
  void Save(object? s,EventArgs e){if(string.IsNullOrWhiteSpace(name.Text)){MessageBox.Show("Naziv je obavezan.");return;}var p=new[]{new Microsoft.Data.Sqlite.SqliteParameter("$n",name.Text),new("$t",tax.Text),new("$r",reg.Text),new("$c",cat.Text),new("$co",contact.Text),new("$p",phone.Text),new("$e",email.Text),new("$a",address.Text),new("$no",notes.Text)};if(id==0)Database.Execute("INSERT INTO suppliers(name,tax_id,registration_no,category,contact_person,phone,email,address,notes) VALUES($n,$t,$r,$c,$co,$p,$e,$a,$no)",p);else Database.Execute("UPDATE suppliers SET name=$n,tax_id=$t,registration_no=$r,category=$c,contact_person=$co,phone=$p,email=$e,address=$a,notes=$no WHERE id="+id,p);DialogResult=DialogResult.OK;}
 }
 public class DocumentsView:UserControl{DataGridView g=Ui.Grid();public DocumentsView(){var t=new FlowLayoutPanel{Dock=DockStyle.Top,Height=48};t.Controls.AddRange(new Control[]{Ui.Button("Dodaj dokument",Add,130),Ui.Button("Otvori fajl",Open,110),Ui.Button("Obriši",Del,110),Ui.Button("Osveži",(s,e)=>RefreshData(),110)});Controls.Add(g);Controls.Add(t);RefreshData();}
  /// <summary>
  /// The left join keeps documents that have no building. Add stores only the chosen absolute path,
  /// with the file name as title, category 'Ostalo' and SQLite's date('now'); the file itself is
  /// not copied. Open reads the path from the current row's Putanja column and hands it to the
  /// shell, which starts the default program for that file type. If the path is empty or the file
  /// is gone, a message is shown instead. Del removes only the database row and leaves the file on
  /// disk.
  /// </summary>
  void RefreshData(){g.DataSource=Database.Query("SELECT d.id,b.name AS Zgrada,d.title AS Naziv,d.category AS Kategorija,d.document_date AS Datum,d.valid_until AS 'Važi do',d.file_path AS Putanja FROM documents d LEFT JOIN buildings b ON b.id=d.building_id ORDER BY d.created_at DESC");Ui.HideId(g);}void Add(object? s,EventArgs e){using var o=new OpenFileDialog{Title="Izaberite dokument",Filter="Svi fajlovi|*.*"};if(o.ShowDialog()!=DialogResult.OK)return;var name=Path.GetFileName(o.FileName);Database.Execute("INSERT INTO documents(title,category,file_path,document_date) VALUES($t,'Ostalo',$p,date('now'))",new Microsoft.Data.Sqlite.SqliteParameter("$t",name),new Microsoft.Data.Sqlite.SqliteParameter("$p",o.FileName));RefreshData();}void Open(object? s,EventArgs e){if(g.CurrentRow==null)return;var p=g.CurrentRow.Cells["Putanja"].Value?.ToString();if(!string.IsNullOrWhiteSpace(p)&&File.Exists(p))Process.Start(new ProcessStartInfo(p){UseShellExecute=true});else MessageBox.Show("Fajl nije pronađen.");}void Del(object? s,EventArgs e){long id=Ui.SelectedId(g);if(id>0&&Ui.ConfirmDelete()){Database.Execute("DELETE FROM documents WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",id));RefreshData();}}}
 /// <summary>
 /// A read-only list of the 2000 most recent audit entries by id. It is loaded once when the view
 /// is built.
 /// </summary>
 public class AuditView:UserControl{public AuditView(){var g=Ui.Grid();g.DataSource=Database.Query("SELECT created_at AS Vreme,user_name AS Korisnik,action AS Akcija,entity AS Entitet,entity_id AS ID,details AS Detalji FROM audit_log ORDER BY audit_log.id DESC LIMIT 2000");Controls.Add(g);}}
 /// <summary>
 /// Keeps a top-docked, wrapping toolbar just tall enough for its wrapped rows of buttons.
 /// </summary>
 public sealed class ResponsiveToolbarPanel:FlowLayoutPanel
 {
  /// <summary>
  /// Setting Height inside OnLayout raises another layout pass. This flag stops that nested pass
  /// from resizing again.
  /// </summary>
  private bool adjusting;
  public ResponsiveToolbarPanel()
  {
   Dock=DockStyle.Top;
   FlowDirection=FlowDirection.LeftToRight;
   WrapContents=true;
   AutoScroll=false;
   // AutoSize is off because OnLayout sets the height itself.
   AutoSize=false;
   Height=46;
   MinimumSize=new System.Drawing.Size(0,46);
   Padding=new Padding(8,6,8,6);
   BackColor=System.Drawing.Color.White;
  }
  protected override void OnLayout(LayoutEventArgs levent)
  {
   base.OnLayout(levent);
   if(adjusting||IsDisposed)return;
   // The needed height is the lowest visible control's bottom plus its bottom margin, plus the
   // panel's bottom padding. For example, with a bottom of 80, a margin of 3 and padding of 6, it
   // is 89. With no visible controls it is 34 + 6 = 40.
   int needed=Controls.Cast<Control>().Where(c=>c.Visible).Select(c=>c.Bottom+c.Margin.Bottom).DefaultIfEmpty(34).Max()+Padding.Bottom;
   // The result is kept between 46 and 180, so 40 becomes 46. Because AutoScroll is off, buttons
   // that wrap past 180 pixels are cut off.
   int wanted=Math.Clamp(needed,46,180);
   // The height is assigned only when it changes, which avoids needless layout passes.
   if(Height!=wanted){adjusting=true;Height=wanted;adjusting=false;}
  }
 }
}
