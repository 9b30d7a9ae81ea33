/*
 * Windows Forms screens over an SQLite database: list views for owners and service requests that
 * search, open modal edit forms, and deactivate or delete rows, plus a type-to-filter combo box
 * for picking records. Each list view loads Database query results into its grid and opens its
 * form through Ui.ShowDialogCentered. It re-queries only when the form returns DialogResult.OK,
 * which the forms set after a successful save. The forms treat an id of 0 as a new record and
 * choose INSERT or UPDATE from it. SearchLookup keeps its own full item list and selected value,
 * and rebuilds the visible items from the typed text.
 */
using eZajednica.Data;
using eZajednica.Forms; using Microsoft.Data.Sqlite;
using System; using System.Collections.Generic; using System.ComponentModel; using System.Data; using System.Drawing; using System.Linq; using System.Windows.Forms;
namespace eZajednica.Forms;

/// <summary>
/// Owner list. The grid g shows active persons filtered by the search box q.
/// </summary>
public class PersonsView:UserControl{DataGridView g=Ui.Grid();TextBox q=Ui.TextBox(260);
 public PersonsView(){var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=48};
 top.Controls.AddRange(new Control[]{q,Ui.Button("Pretraži",(s,e)=>RefreshData(),110),Ui.Button("Novi vlasnik",Add,110),Ui.Button("Otvori / izmeni",Edit,140),Ui.Button("Deaktiviraj",Del,110)});
 // The grid is added before the top panel so the top-docked panel sits above the grid in the
 // docking order. Double-click reuses the same path as the edit button.
 Controls.Add(g);Controls.Add(top);g.CellDoubleClick+=(s,e)=>Edit(s,e);RefreshData();}
 /// <summary>
 /// The search text is wrapped as %text% and matched against name, phone or email. An empty box
 /// gives '%%', which matches every active person with a non-null name. The column aliases become
 /// the grid headers.
 /// </summary>
 void RefreshData(){g.DataSource=Database.Query("SELECT id,full_name AS 'Ime i prezime',phone AS Telefon,email AS Email,address AS Adresa,city AS Grad FROM persons WHERE is_active=1 AND (full_name LIKE $q OR phone LIKE $q OR email LIKE $q) ORDER BY full_name",new SqliteParameter("$q","%"+q.Text+"%"));Ui.HideId(g);}            
 void Add(object s,EventArgs e){using var f=new PersonForm();if(Ui.ShowDialogCentered(f,null)==DialogResult.OK)RefreshData();}
 /// <summary>
 /// Only a positive id opens the form. The list is re-read only if the dialog was saved.
 /// </summary>
 void Edit(object s,EventArgs e){var id=Ui.SelectedId(g);if(id>0){using var f=new PersonForm(id);if(Ui.ShowDialogCentered(f,null)==DialogResult.OK)RefreshData();}}
 /// <summary>
 /// This is a soft delete. Setting is_active=0 drops the person from this list and from
 /// SearchLookup.Persons, because both filter on is_active=1.
 /// </summary>
 void Del(object s,EventArgs e){var id=Ui.SelectedId(g);if(id>0 && Ui.ConfirmDelete()){Database.Execute("UPDATE persons SET is_active=0 WHERE id=$id",new SqliteParameter("$id",id));RefreshData();}}
}
/// <summary>
/// Edit form for one person. An id of 0 means a new record.
/// </summary>
public class PersonForm:Form{readonly long id;TextBox name=Ui.TextBox(260),pid=Ui.TextBox(260),address=Ui.TextBox(260),city=Ui.TextBox(260),phone=Ui.TextBox(260),email=Ui.TextBox(260),notes=Ui.TextBox(350,true);ComboBox delivery=Ui.Combo("Email","SMS","Pošta","Lično");
 /// <summary>
 /// For an existing id, the row is loaded into the fields. The delivery combo gets its stored value
 /// through Text, so it shows whatever string was saved.
 /// </summary>
 public PersonForm(long id=0){this.id=id;Text="Vlasnik / kontakt";Width=620;Height=560;var p=Ui.FormTable();Ui.Row(p,"Ime i prezime *",name);Ui.Row(p,"JMBG / identifikator",pid);Ui.Row(p,"Adresa",address);Ui.Row(p,"Grad",city);Ui.Row(p,"Telefon",phone);Ui.Row(p,"Email",email);Ui.Row(p,"Način dostave",delivery);Ui.Row(p,"Napomena",notes);p.Controls.Add(Ui.Button("Sačuvaj",Save),1,p.RowCount++);Controls.Add(p);if(id>0){var d=Database.Query("SELECT * FROM persons WHERE id=$id",new SqliteParameter("$id",id)).Rows[0];name.Text=d["full_name"].ToString();pid.Text=d["personal_id"].ToString();address.Text=d["address"].ToString();city.Text=d["city"].ToString();phone.Text=d["phone"].ToString();email.Text=d["email"].ToString();delivery.Text=d["delivery_method"].ToString();notes.Text=d["notes"].ToString();}}
 /// <summary>
 /// Only the name is required. The same parameter array serves both statements. For an insert, the
 /// return value of Database.Execute is taken as the new id and passed to Database.Audit. An update
 /// audits the existing id. Setting DialogResult closes the modal dialog and signals the list to
 /// refresh.
 /// </summary>
 void Save(object s,EventArgs e){if(string.IsNullOrWhiteSpace(name.Text)){MessageBox.Show("Ime je obavezno.");return;}var pars=new[]{new SqliteParameter("$n",name.Text),new SqliteParameter("$p",pid.Text),new SqliteParameter("$a",address.Text),new SqliteParameter("$c",city.Text),new SqliteParameter("$ph",phone.Text),new SqliteParameter("$e",email.Text),new SqliteParameter("$d",delivery.Text),new SqliteParameter("$no",notes.Text)};long saved=id;if(id==0)saved=Database.Execute("INSERT INTO persons(full_name,personal_id,address,city,phone,email,delivery_method,notes) VALUES($n,$p,$a,$c,$ph,$e,$d,$no)",pars);else Database.Execute("UPDATE persons SET full_name=$n,personal_id=$p,address=$a,city=$c,phone=$ph,email=$e,delivery_method=$d,notes=$no WHERE id="+id,pars);Database.Audit(id==0?"INSERT":"UPDATE","Person",saved,name.Text);DialogResult=DialogResult.OK;}
}

/// <summary>
/// Editable combo box that filters its items by substring as the user types. It keeps the chosen
/// record in its own field, separate from the base selection.
/// </summary>
public sealed class SearchLookup:ComboBox
{
 /// <summary>
 /// Every bound item. Items holds only the subset matching the current filter.
 /// </summary>
 readonly List<LookupItem> allItems=new();
 /// <summary>
 /// internalChange is raised while the code sets Text or SelectedIndex itself, so FilterFromEditor
 /// ignores those edits. filterVersion counts refills so a deferred drop-down open can detect that
 /// a newer refill replaced it.
 /// </summary>
 object? selectedLookupValue;bool internalChange;int filterVersion;string placeholderText=string.Empty;
 /// <summary>
 /// CB_SETCUEBANNER is the Win32 combo box message that sets grey hint text shown while the editor
 /// is empty.
 /// </summary>
 [System.Runtime.InteropServices.DllImport("user32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]static extern IntPtr SendMessage(IntPtr hWnd,int msg,IntPtr wParam,string lParam);const int CB_SETCUEBANNER=0x1703;
 /// <summary>
 /// Setting the placeholder before the handle exists only stores it. OnHandleCreated applies it
 /// later.
 /// </summary>
 [DefaultValue("")] public string PlaceholderText{get=>placeholderText;set{placeholderText=value??string.Empty;ApplyCueBanner();}}
 public SearchLookup()
 {
     DropDownStyle=ComboBoxStyle.DropDown;
     AutoCompleteMode=AutoCompleteMode.None;
     AutoCompleteSource=AutoCompleteSource.ListItems;
     IntegralHeight=false;DropDownHeight=280;MaxDropDownItems=12;Font=new Font("Segoe UI",9f);FlatStyle=FlatStyle.Standard;
     TextUpdate+=(_,_)=>FilterFromEditor();
     SelectionChangeCommitted+=(_,_)=>CommitSelectedItem();
     // Lets opening the list repopulate it if a previous filter left no items.
     DropDown+=(_,_)=>{if(Items.Count==0)RefillItems(Text,false);};
     KeyDown+=SearchLookup_KeyDown;
     // When focus leaves without a list item selected, typed text may remain but no record counts
     // as chosen.
     Leave+=(_,_)=>{ if(SelectedItem is not LookupItem) selectedLookupValue=null; };
 }
 public SearchLookup(string placeholder,DataTable data):this(){PlaceholderText=placeholder;Bind(data,"id","display");}
 /// <summary>
 /// Returns 0 when nothing is chosen. Setting 0 clears the selection.
 /// </summary>
 public long SelectedId{get=>SelectedValue==null||Equals(SelectedValue,DBNull.Value)?0:Convert.ToInt64(SelectedValue);set=>SetSelectedValue(value==0?null:(object?)value);}
 public static DataTable Buildings()=>Database.Query("SELECT id,name||' • '||address AS display FROM buildings WHERE is_active=1 ORDER BY name");
 /// <summary>
 /// The display is built as name • phone • email, and an empty or null phone or email is left out
 /// along with its separator.
 /// </summary>
 public static DataTable Persons()=>Database.Query("SELECT id,full_name||CASE WHEN phone IS NULL OR phone='' THEN '' ELSE ' • '||phone END||CASE WHEN email IS NULL OR email='' THEN '' ELSE ' • '||email END AS display FROM persons WHERE is_active=1 ORDER BY full_name");
 /// <summary>
 /// Shows type and number, adding ' • sprat floor' only when a floor is stored.
 /// </summary>
 public static DataTable Units(long buildingId)=>Database.Query("SELECT id,type||' '||number||CASE WHEN floor IS NULL OR floor='' THEN '' ELSE ' • sprat '||floor END AS display FROM units WHERE building_id=$id ORDER BY number",new SqliteParameter("$id",buildingId));
 public event EventHandler? SelectionChanged;
 /// <summary>
 /// Hides the base SelectedValue so callers read the committed record value, not the list index
 /// state.
 /// </summary>
 public new object? SelectedValue=>selectedLookupValue;
 public string TextValue{get=>Text;set=>SetEditorText(value);}
 public bool HasSelection=>selectedLookupValue!=null && !Equals(selectedLookupValue,DBNull.Value);
 /// <summary>
 /// Replaces all items. Rows with a missing column or a null value are skipped, and display text is
 /// trimmed. It resets the selection without raising SelectionChanged.
 /// </summary>
 public void Bind(DataTable data,string valueColumn,string displayColumn)
 {
     allItems.Clear();
     foreach(DataRow r in data.Rows)
     {
         if(!data.Columns.Contains(valueColumn)||!data.Columns.Contains(displayColumn))continue;
         var v=r[valueColumn];
         if(v==DBNull.Value)continue;
         var d=Convert.ToString(r[displayColumn])?.Trim()??string.Empty;
         allItems.Add(new LookupItem(v,d));
     }
     selectedLookupValue=null;
     RefillItems(string.Empty,false);
     SelectedIndex=-1;
     SetEditorText(string.Empty);
 }
 /// <summary>
 /// Matches through ValuesEqual, so a long 5 finds an item whose value is the string "5". An
 /// unknown or null value clears the selection, which raises SelectionChanged. A successful match
 /// does not raise it.
 /// </summary>
 public void SetSelectedValue(object? value)
 {
     if(value==null||Equals(value,DBNull.Value)){ClearSelection();return;}
     var item=allItems.FirstOrDefault(x=>ValuesEqual(x.Value,value));
     if(item==null){ClearSelection();return;}
     internalChange=true;
     try
     {
         // The filter is reset first so the target item is guaranteed to be in Items before its
         // index is searched.
         RefillItems(string.Empty,false);
         var index=-1;
         for(var i=0;i<Items.Count;i++)if(Items[i] is LookupItem entry&&ValuesEqual(entry.Value,item.Value)){index=i;break;}
         SelectedIndex=index;
         selectedLookupValue=item.Value;
         Text=item.Display;
         SelectionStart=Text.Length;SelectionLength=0;
     }finally{internalChange=false;}
 }
 /// <summary>
 /// Raises SelectionChanged after the flag is lowered, so handlers see a consistent empty state.
 /// </summary>
 public void ClearSelection()
 {
     internalChange=true;
     try
     {
         selectedLookupValue=null;SelectedIndex=-1;Text=string.Empty;
         RefillItems(string.Empty,false);
     }finally{internalChange=false;}
     SelectionChanged?.Invoke(this,EventArgs.Empty);
 }
 protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);ApplyCueBanner();}
 /// <summary>
 /// Clicking into an empty box shows the full list. The open is posted with BeginInvoke so it runs
 /// after the mouse-down handling completes.
 /// </summary>
 void ApplyCueBanner(){if(!IsHandleCreated)return;try{SendMessage(Handle,CB_SETCUEBANNER,IntPtr.Zero,placeholderText);}catch{} }protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(!DroppedDown && string.IsNullOrWhiteSpace(Text)){RefillItems(string.Empty,false);BeginInvoke(new Action(()=>{if(!IsDisposed&&IsHandleCreated&&Items.Count>0)DroppedDown=true;}));}}
 /// <summary>
 /// Runs on user typing. Any typed change discards the committed value and notifies listeners.
 /// </summary>
 void FilterFromEditor()
 {
     if(internalChange)return;
     selectedLookupValue=null;
     var text=Text;
     // The refill clears Items and sets SelectedIndex to -1, which can disturb the editor. Text
     // and caret are captured here and restored afterwards.
     var caret=SelectionStart;
     RefillItems(text,true);
     internalChange=true;
     try
     {
         Text=text;
         SelectionStart=Math.Min(caret,Text.Length);
         SelectionLength=0;
         SelectedIndex=-1;
     }
     finally{internalChange=false;}
     SelectionChanged?.Invoke(this,EventArgs.Empty);
 }
 void RefillItems(string filter,bool openDropDown)
 {
     // A blank or whitespace term shows all items. Otherwise the match is a case-insensitive
     // substring under the current culture, so "zgr" matches "Zgrada A • Ulica 1".
     var term=filter?.Trim()??string.Empty;
     var source=string.IsNullOrWhiteSpace(term)
         ? allItems
         : allItems.Where(x=>x.Display.Contains(term,StringComparison.CurrentCultureIgnoreCase)).ToList();
     // Each refill takes a new version. Only the most recent one may open the list.
     var currentVersion=++filterVersion;
     internalChange=true;
     try
     {
         // Closes an open list before emptying it when nothing matches.
         if(DroppedDown&&source.Count==0)DroppedDown=false;
         BeginUpdate();
         Items.Clear();
         foreach(var item in source)Items.Add(item);
         SelectedIndex=-1;
     }
     finally
     {
         EndUpdate();
         internalChange=false;
     }
     if(!openDropDown||source.Count==0){if(source.Count==0)DroppedDown=false;return;}
     // Opening is deferred until after the current key or text event. Example: typing "a" then "b"
     // quickly posts versions 4 and 5, and the callback from version 4 returns early.
     BeginInvoke(new Action(()=>
     {
         if(IsDisposed||!IsHandleCreated||currentVersion!=filterVersion)return;
         if(Items.Count==0){DroppedDown=false;return;}
         try
         {
             // Dropping the list can move the caret or select the editor text, so the caret is
             // saved and put back. A rejected caret position closes the list instead.
             var caret=SelectionStart;
             DroppedDown=true;
             Cursor=Cursors.Default;
             SelectionStart=caret;
             SelectionLength=0;
         }
         catch(ArgumentOutOfRangeException)
         {
             DroppedDown=false;
         }
         catch(ArgumentException)
         {
             DroppedDown=false;
         }
     }));
 }
 /// <summary>
 /// Handles a pick from the list by mouse or keyboard, copying the item into the value and the
 /// editor.
 /// </summary>
 void CommitSelectedItem()
 {
     if(SelectedItem is not LookupItem it)return;
     internalChange=true;
     try
     {
         selectedLookupValue=it.Value;
         Text=it.Display;
         SelectionStart=Text.Length;SelectionLength=0;
     }finally{internalChange=false;}
     SelectionChanged?.Invoke(this,EventArgs.Empty);
 }
 void SearchLookup_KeyDown(object? sender,KeyEventArgs e)
 {
     // Down on a closed list opens it, filtered by the current text.
     if(e.KeyCode==Keys.Down&&!DroppedDown)
     {
         RefillItems(Text,true);
         e.Handled=true;return;
     }
     if(e.KeyCode==Keys.Enter)
     {
         // Enter commits a highlighted item. Failing that, it auto-picks the only match when
         // exactly one item is shown. With several unhighlighted matches, Enter does nothing here.
         if(SelectedItem is LookupItem)
         {
             CommitSelectedItem();
             DroppedDown=false;
             e.Handled=true;e.SuppressKeyPress=true;
         }
         else if(Items.Count==1&&Items[0] is LookupItem oneItem)
         {
             internalChange=true;
             try
             {
                 SelectedIndex=0;
                 selectedLookupValue=oneItem.Value;
                 Text=oneItem.Display;
                 SelectionStart=Text.Length;
             }
             finally
             {
                 internalChange=false;
             }
             DroppedDown=false;
             SelectionChanged?.Invoke(this,EventArgs.Empty);
             e.Handled=true;e.SuppressKeyPress=true;
         }
     }
     else if(e.KeyCode==Keys.Escape)
     {
         DroppedDown=false;
         e.Handled=true;e.SuppressKeyPress=true;
     }
 }
 /// <summary>
 /// Sets the editor text without triggering filtering, leaving the caret at the end.
 /// </summary>
 void SetEditorText(string text)
 {
     internalChange=true;
     try
     {
         Text=text??string.Empty;
         SelectionStart=Text.Length;
         SelectionLength=0;
     }
     finally
     {
         internalChange=false;
     }
 }
 /// <summary>
 /// Values are compared by string form, ignoring case. DBNull never equals anything, including
 /// another DBNull.
 /// </summary>
 static bool ValuesEqual(object? a,object? b)
 {
     if(Equals(a,DBNull.Value)||Equals(b,DBNull.Value))return false;
     return string.Equals(Convert.ToString(a),Convert.ToString(b),StringComparison.OrdinalIgnoreCase);
 }
 sealed class LookupItem
 {
     public object Value{get;}
     public string Display{get;}
     public LookupItem(object value,string display){Value=value;Display=display;}
     /// <summary>
     /// The base ComboBox shows items through ToString, so this controls the list text.
     /// </summary>
     public override string ToString()=>Display;
 }
}
/// <summary>
/// Service request list. Unlike owners, deletion here removes rows.
/// </summary>
public class ServiceRequestsView:UserControl{DataGridView g=Ui.Grid();
 public ServiceRequestsView(){Init();}void Init(){var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=48};top.Controls.AddRange(new Control[]{Ui.Button("Nova prijava",(s,e)=>Open(0),110),Ui.Button("Otvori / izmeni",(s,e)=>Open(Ui.SelectedId(g)),140),Ui.Button("Obriši",Del,110),Ui.Button("Osveži",(s,e)=>RefreshData())});Controls.Add(g);Controls.Add(top);g.CellDoubleClick+=(s,e)=>Open(Ui.SelectedId(g));RefreshData();}
 /// <summary>
 /// Sorted newest first by reported date. The inner join omits requests whose building row does not
 /// exist.
 /// </summary>
 void RefreshData(){g.DataSource=Database.Query("SELECT s.id,b.name AS Zgrada,s.reported_at AS Datum,s.title AS Naslov,s.category AS Kategorija,s.priority AS Prioritet,s.status AS Status,s.assigned_to AS Izvršilac,s.cost AS Trošak FROM service_requests s JOIN buildings b ON b.id=s.building_id ORDER BY s.reported_at DESC");Ui.HideId(g);}
 /// <summary>
 /// Open(0) creates a new request. The grid selection supplies the id for editing.
 /// </summary>
 void Open(long id=0){using var f=new ServiceRequestForm(id);if(Ui.ShowDialogCentered(f,null)==DialogResult.OK)RefreshData();}void Del(object s,EventArgs e){var id=Ui.SelectedId(g);if(id>0 && Ui.ConfirmDelete()){Database.Execute("DELETE FROM service_requests WHERE id=$id",new SqliteParameter("$id",id));RefreshData();}}
}
/// <summary>
/// Edit form for one service request. An id of 0 means a new record.
/// </summary>
public class ServiceRequestForm:Form{readonly long id;
 ComboBox building=new(){Width=300,DropDownStyle=ComboBoxStyle.DropDownList},cat=Ui.Combo("Lift","Voda","Struja","Grejanje","Krov","Fasada","Higijena","Ostalo"),priority=Ui.Combo("Nizak","Normalan","Visok","Hitan"),status=Ui.Combo("Novo","Prihvaćeno","Prosleđeno izvođaču","U radu","Završeno","Otkazano");
 DateTimePicker reported=Ui.Date(),due=Ui.Date(true);TextBox title=Ui.TextBox(260),desc=Ui.TextBox(350,true),by=Ui.TextBox(260),assigned=Ui.TextBox(260),resolution=Ui.TextBox(350,true);NumericUpDown cost=Ui.Number(100000000,2);
 public ServiceRequestForm(long id=0)
 {
     // The building list holds only active buildings, and it is bound before LoadRec so the stored
     // building_id can be selected.
     this.id=id;Text="Prijava kvara / radni nalog";Width=700;Height=700;var data=Database.Query("SELECT id,name FROM buildings WHERE is_active=1 ORDER BY name");building.DataSource=data;building.DisplayMember="name";building.ValueMember="id";
     var p=Ui.FormTable();Ui.Row(p,"Zgrada",building);Ui.Row(p,"Datum prijave",reported);Ui.Row(p,"Naslov *",title);Ui.Row(p,"Kategorija",cat);Ui.Row(p,"Prioritet",priority);Ui.Row(p,"Status",status);Ui.Row(p,"Prijavio",by);Ui.Row(p,"Dodeljeno",assigned);Ui.Row(p,"Rok",due);Ui.Row(p,"Opis",desc);Ui.Row(p,"Rešenje",resolution);Ui.Row(p,"Trošak RSD",cost);p.Controls.Add(Ui.Button("Sačuvaj",Save),1,p.RowCount++);Controls.Add(p);if(id>0)LoadRec();
 }void LoadRec(){var r=Database.Query("SELECT * FROM service_requests WHERE id=$id",new SqliteParameter("$id",id)).Rows[0];building.SelectedValue=r["building_id"];reported.Value=DateTime.Parse(r["reported_at"].ToString()!);title.Text=r["title"].ToString();cat.Text=r["category"].ToString();priority.Text=r["priority"].ToString();status.Text=r["status"].ToString();by.Text=r["reported_by"].ToString();assigned.Text=r["assigned_to"].ToString();desc.Text=r["description"].ToString();resolution.Text=r["resolution"].ToString();cost.Value=Convert.ToDecimal(r["cost"]);if(DateTime.TryParse(r["due_date"].ToString(),out var d)){due.Value=d;due.Checked=true;}}
 /// <summary>
 /// Title and building are checked in that order before anything is written. Dates are stored as
 /// yyyy-MM-dd. An unchecked due date is stored as NULL.
 /// </summary>
 void Save(object s,EventArgs e){if(string.IsNullOrWhiteSpace(title.Text)){MessageBox.Show("Naslov je obavezan.");return;}if(building.SelectedValue==null){MessageBox.Show("Izaberite zgradu.");return;}var pars=new[]{new SqliteParameter("$b",building.SelectedValue),new SqliteParameter("$d",reported.Value.ToString("yyyy-MM-dd")),new SqliteParameter("$c",cat.Text),new SqliteParameter("$p",priority.Text),new SqliteParameter("$s",status.Text),new SqliteParameter("$t",title.Text),new SqliteParameter("$de",desc.Text),new SqliteParameter("$by",by.Text),new SqliteParameter("$a",assigned.Text),new SqliteParameter("$du",due.Checked?(object)due.Value.ToString("yyyy-MM-dd"):DBNull.Value),new SqliteParameter("$r",resolution.Text),new SqliteParameter("$co",cost.Value)};if(id==0)Database.Execute("INSERT INTO service_requests(building_id,reported_at,category,priority,status,title,description,reported_by,assigned_to,due_date,resolution,cost) VALUES($b,$d,$c,$p,$s,$t,$de,$by,$a,$du,$r,$co)",pars);else Database.Execute("UPDATE service_requests SET building_id=$b,reported_at=$d,category=$c,priority=$p,status=$s,title=$t,description=$de,reported_by=$by,assigned_to=$a,due_date=$du,resolution=$r,cost=$co WHERE id="+id,pars);DialogResult=DialogResult.OK;}}
