/*
 * General-purpose screens: a dashboard of summary figures, a global search across many tables, a
 * filterable command palette, and the list and editor for charge categories. Each view queries
 * Database when it is built, and the category list queries again after its editor returns OK.
 * GlobalSearchView and CommandPaletteForm do not act on a result themselves: the search passes the
 * chosen entity key and id to the callback it was given, and the palette runs the chosen Action.
 * ChargeCategoryForm checks code and name for duplicates before it inserts or updates.
 */
using System.Data; using eZajednica.Data; using Microsoft.Data.Sqlite; namespace eZajednica.Forms;
public sealed class DashboardView:UserControl{
 public DashboardView(){var g=Ui.Grid();var t=new DataTable();t.Columns.Add("Pokazatelj");t.Columns.Add("Vrednost");
  // Each label is paired with a scalar query, and each pair becomes one row of the two-column
  // table.
  foreach(var (label,sql) in new[]{("Aktivne zgrade","SELECT COUNT(*) FROM buildings WHERE is_active=1"),
   ("Aktivni posebni delovi","SELECT COUNT(*) FROM units u JOIN buildings b ON b.id=u.building_id WHERE b.is_active=1 AND u.status='Aktivan'"),
   ("Otvoreno dugovanje (RSD)","SELECT ROUND(COALESCE((SELECT SUM(amount) FROM charges),0)-COALESCE((SELECT SUM(amount) FROM payments WHERE is_reversed=0),0),2)"),
   ("Otvoreni radni nalozi","SELECT COUNT(*) FROM service_requests WHERE status NOT IN('Završeno','Zatvoreno')"),
   ("Skupštine u narednih 30 dana","SELECT COUNT(*) FROM meetings WHERE status<>'Otkazana' AND date(meeting_date) BETWEEN date('now') AND date('now','+30 day')"),
   ("Ugovori koji ističu ili su istekli","SELECT COUNT(*) FROM contracts c JOIN buildings b ON b.id=c.building_id WHERE c.status NOT IN('Raskinut','Arhiviran') AND c.end_date IS NOT NULL AND date(c.end_date)<=date('now','+'||c.reminder_days||' day')")})
  {var v=Database.Scalar(sql);t.Rows.Add(label,v is double d?d.ToString("N2"):Convert.ToString(v));}
  g.DataSource=t;Controls.Add(g);Controls.Add(Ui.Title("Pregled poslovanja"));}
}
public sealed class GlobalSearchView:UserControl{
 /// <summary>
 /// openResult receives the entity key from the hidden column and the row id.
 /// </summary>
 readonly TextBox box=Ui.TextBox(360);readonly DataGridView grid=Ui.Grid();readonly Action<string,long> openResult;
 public GlobalSearchView(string query,Action<string,long> openResult){this.openResult=openResult;box.Text=query;
  Controls.Add(grid);Controls.Add(Ui.Toolbar(box,Ui.Button("Pretraži",(_,_)=>Search(),110,true)));Controls.Add(Ui.Title("Globalna pretraga"));
  // The id and entity columns are hidden again after every binding, because each search
  // regenerates the columns. Enter searches from the box and opens from the grid, and the initial
  // query is searched at once.
  box.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter){Search();e.SuppressKeyPress=true;}};grid.CellDoubleClick+=(_,e)=>{if(e.RowIndex>=0)OpenSelected();};grid.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter){OpenSelected();e.Handled=true;}};grid.DataBindingComplete+=(_,_)=>{Ui.HideId(grid);if(grid.Columns.Contains("entity"))grid.Columns["entity"]!.Visible=false;};Search();}
 /// <summary>
 /// Ten result sets are combined, each giving id, an entity key used by the opener, a kind label, a
 /// title and a detail. LIMIT 500 applies to the whole union. An empty box becomes "%%", which
 /// matches every non-NULL searched column.
 /// </summary>
 void Search(){grid.DataSource=Database.Query(@"SELECT id,'building' entity,'Zgrada' Vrsta,name Naziv,address||COALESCE(', '||city,'') Detalj FROM buildings WHERE name LIKE $q OR address LIKE $q OR tax_id LIKE $q
UNION ALL SELECT u.id,'unit','Poseban deo',u.number||' – '||b.name,u.type||', poziv na broj '||COALESCE(u.payment_reference_code,'') FROM units u JOIN buildings b ON b.id=u.building_id WHERE u.number LIKE $q OR u.payment_reference_code LIKE $q OR u.number||' '||b.name LIKE $q
UNION ALL SELECT id,'person','Vlasnik / zakupac',full_name,COALESCE(phone,'')||' '||COALESCE(email,'') FROM persons WHERE full_name LIKE $q OR phone LIKE $q OR email LIKE $q OR personal_id LIKE $q
UNION ALL SELECT d.id,'document','Dokument',d.title,COALESCE(d.category,'')||' – '||COALESCE(b.name,'') FROM documents d LEFT JOIN buildings b ON b.id=d.building_id WHERE d.title LIKE $q OR d.category LIKE $q OR d.notes LIKE $q
UNION ALL SELECT r.id,'work','Radni nalog',r.title,r.status||' – '||b.name FROM service_requests r JOIN buildings b ON b.id=r.building_id WHERE r.title LIKE $q OR r.description LIKE $q OR r.assigned_to LIKE $q
UNION ALL SELECT m.id,'meeting','Skupština',m.title,m.meeting_date||' – '||b.name FROM meetings m JOIN buildings b ON b.id=m.building_id WHERE m.title LIKE $q OR m.agenda LIKE $q
UNION ALL SELECT id,'supplier','Dobavljač',name,COALESCE(category,'')||' – PIB '||COALESCE(tax_id,'') FROM suppliers WHERE name LIKE $q OR tax_id LIKE $q OR category LIKE $q
UNION ALL SELECT id,'charge_category','Kategorija zaduženja',name,code FROM charge_categories WHERE name LIKE $q OR code LIKE $q
UNION ALL SELECT id,'charge','Zaduženje',description,charge_date||' – '||printf('%.2f',amount)||' – '||COALESCE(reference_no,'') FROM charges WHERE description LIKE $q OR category LIKE $q OR reference_no LIKE $q
UNION ALL SELECT id,'payment','Uplata',COALESCE(payer,''),payment_date||' – '||printf('%.2f',amount)||' – '||COALESCE(reference_no,'') FROM payments WHERE payer LIKE $q OR description LIKE $q OR reference_no LIKE $q LIMIT 500",new SqliteParameter("$q","%"+box.Text.Trim()+"%"));}
 /// <summary>
 /// Nothing happens when the grid has no current row.
 /// </summary>
 void OpenSelected(){if(grid.CurrentRow!=null)openResult(Convert.ToString(grid.CurrentRow.Cells["entity"].Value)!,Ui.SelectedId(grid));}
}
public sealed class CommandPaletteForm:Form{
 readonly TextBox filter=Ui.TextBox(520);readonly ListBox list=new(){Dock=DockStyle.Fill,IntegralHeight=false,BorderStyle=BorderStyle.None,Font=new("Segoe UI",10f)};
 /// <summary>
 /// shown holds the commands in the same order as the list items, so RunSelected can map
 /// SelectedIndex back to its Action.
 /// </summary>
 readonly List<(string Title,string Keywords,Action Run)> commands;List<(string Title,string Keywords,Action Run)> shown=new();
 public CommandPaletteForm(IEnumerable<(string Title,string Keywords,Action Run)> commands){this.commands=commands.ToList();Text="Komande (Ctrl+P)";Size=new(560,420);Ui.ApplyForm(this);KeyPreview=true;
  filter.Dock=DockStyle.Top;filter.PlaceholderText="Upišite naziv komande...";Controls.Add(list);Controls.Add(filter);ActiveControl=filter;filter.TextChanged+=(_,_)=>Filter();list.DoubleClick+=(_,_)=>RunSelected();
  // KeyPreview lets the form see keys before the text box does. Up and Down move the list
  // selection while focus stays in the filter, and Math.Clamp keeps it in range, so Up at index 0
  // stays at 0.
  KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter){RunSelected();e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.Escape)Close();else if(e.KeyCode is Keys.Down or Keys.Up&&filter.Focused&&list.Items.Count>0){list.SelectedIndex=Math.Clamp(list.SelectedIndex+(e.KeyCode==Keys.Down?1:-1),0,list.Items.Count-1);e.Handled=true;}};Filter();}
 /// <summary>
 /// Every space-separated word must occur somewhere in the title plus keywords, ignoring case, in
 /// any order; for example, "zgrada nova" matches "Nova zgrada". An empty filter shows all
 /// commands, and the first match is preselected so Enter runs it.
 /// </summary>
 void Filter(){var words=filter.Text.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);shown=commands.Where(c=>words.All(w=>(c.Title+" "+c.Keywords).IndexOf(w,StringComparison.CurrentCultureIgnoreCase)>=0)).ToList();list.Items.Clear();foreach(var c in shown)list.Items.Add(c.Title);if(shown.Count>0)list.SelectedIndex=0;}
 /// <summary>
 /// The Action is read before the form is hidden and closed, and it runs only after that.
 /// </summary>
 void RunSelected(){if(list.SelectedIndex<0)return;var run=shown[list.SelectedIndex].Run;Hide();Close();run();}
}
public sealed class ChargeCategoriesView:UserControl{
 readonly DataGridView grid=Ui.Grid();
 /// <summary>
 /// Izmeni requires a current row, and a double-click on the header row (RowIndex -1) is ignored.
 /// </summary>
 public ChargeCategoriesView(){Controls.Add(grid);Controls.Add(Ui.Toolbar(Ui.Button("Nova kategorija",(_,_)=>Edit(0),140,true),Ui.Button("Izmeni",(_,_)=>{if(grid.CurrentRow!=null)Edit(Ui.SelectedId(grid));},110),Ui.Button("Deaktiviraj",(_,_)=>Deactivate(),110)));Controls.Add(Ui.Title("Kategorije zaduženja"));grid.CellDoubleClick+=(_,e)=>{if(e.RowIndex>=0)Edit(Ui.SelectedId(grid));};grid.DataBindingComplete+=(_,_)=>Ui.HideId(grid);RefreshData();}
 /// <summary>
 /// Inactive categories are listed too, with Aktivna shown as Da or Ne.
 /// </summary>
 void RefreshData(){grid.DataSource=Database.Query("SELECT id,code Šifra,name Naziv,description Opis,calculation_method 'Način obračuna',default_amount Iznos,due_day 'Dan dospeća',CASE is_active WHEN 1 THEN 'Da' ELSE 'Ne' END Aktivna,sort_order Redosled FROM charge_categories ORDER BY sort_order,name");}
 void Edit(long id){using var f=new ChargeCategoryForm(id);if(Ui.ShowDialogCentered(f,FindForm())==DialogResult.OK)RefreshData();}
 /// <summary>
 /// Deactivation only sets is_active to 0, so the row stays and is not deleted.
 /// </summary>
 void Deactivate(){long id=Ui.SelectedId(grid);if(id>0&&MessageBox.Show("Deaktivirati izabranu kategoriju? Neće se nuditi za nova zaduženja.","Potvrda",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){Database.Execute("UPDATE charge_categories SET is_active=0 WHERE id=$id",new SqliteParameter("$id",id));Database.Audit("DEACTIVATE","ChargeCategory",id,"Deaktivirana kategorija zaduženja");RefreshData();}}
}
public sealed class ChargeCategoryForm:Form{
 readonly long id;readonly TextBox code=Ui.TextBox(160),name=Ui.TextBox(260),description=Ui.TextBox(350,true);readonly ComboBox method=Ui.Combo("Fiksno po delu","Po površini","Po vlasničkom udelu");readonly NumericUpDown amount=Ui.Number(),dueDay=Ui.Number(28,0),sort=Ui.Number(10000,0);readonly CheckBox active=new(){Text="Aktivna",Checked=true,AutoSize=true};
 /// <summary>
 /// Minimum is raised to 1 before Value is set to 15; together with the maximum of 28 this gives
 /// the 1–28 range in the label.
 /// </summary>
 public ChargeCategoryForm(long id=0){this.id=id;Text=id==0?"Nova kategorija zaduženja":"Izmena kategorije zaduženja";Size=new(620,520);Ui.ApplyForm(this);dueDay.Minimum=1;dueDay.Value=15;sort.Value=100;
  var p=Ui.FormTable();Ui.Row(p,"Šifra *",code);Ui.Row(p,"Naziv *",name);Ui.Row(p,"Opis",description);Ui.Row(p,"Način obračuna",method);Ui.Row(p,"Podrazumevani iznos / stopa",amount);Ui.Row(p,"Dan dospeća (1–28)",dueDay);Ui.Row(p,"Redosled",sort);Ui.Row(p,"Status",active);Controls.Add(p);Controls.Add(Ui.Toolbar(Ui.Button("Sačuvaj",(_,_)=>Save(),120,true),Ui.Button("Odustani",(_,_)=>Close(),110)));
  // Math.Clamp keeps a stored due_day inside 1..28, because NumericUpDown throws when Value is set
  // out of range.
  if(id>0){var r=Database.Query("SELECT * FROM charge_categories WHERE id=$id",new SqliteParameter("$id",id)).Rows[0];code.Text=r["code"].ToString();name.Text=r["name"].ToString();description.Text=r["description"].ToString();method.Text=r["calculation_method"].ToString();amount.Value=Convert.ToDecimal(r["default_amount"]);dueDay.Value=Math.Clamp(Convert.ToInt32(r["due_day"]),1,28);sort.Value=Convert.ToInt32(r["sort_order"]);active.Checked=Convert.ToInt32(r["is_active"])==1;}}
 void Save(){if(string.IsNullOrWhiteSpace(code.Text)||string.IsNullOrWhiteSpace(name.Text)){MessageBox.Show("Šifra i naziv su obavezni.");return;}
  var p=new[]{new SqliteParameter("$c",code.Text.Trim()),new("$n",name.Text.Trim()),new("$d",description.Text.Trim()),new("$m",method.Text),new("$a",amount.Value),new("$due",(int)dueDay.Value),new("$act",active.Checked?1:0),new("$s",(int)sort.Value),new("$id",id)};
  // The duplicate check ignores case and skips the row being edited. For a new category $id is 0,
  // so all rows are compared; for example, an existing "VODA" blocks "voda".
  if(Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM charge_categories WHERE id<>$id AND (code=$c COLLATE NOCASE OR name=$n COLLATE NOCASE)",p)??0L)>0){MessageBox.Show("Kategorija sa ovom šifrom ili nazivom već postoji.");return;}
  long saved=id;if(id==0)saved=Database.Execute("INSERT INTO charge_categories(code,name,description,calculation_method,default_amount,due_day,is_active,sort_order) VALUES($c,$n,$d,$m,$a,$due,$act,$s)",p);else Database.Execute("UPDATE charge_categories SET code=$c,name=$n,description=$d,calculation_method=$m,default_amount=$a,due_day=$due,is_active=$act,sort_order=$s WHERE id=$id",p);
  // Setting DialogResult on a modal form closes it, so no Close call is needed here.
  Database.Audit(id==0?"INSERT":"UPDATE","ChargeCategory",saved,name.Text.Trim());DialogResult=DialogResult.OK;}
}
