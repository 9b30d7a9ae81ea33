/*
 * Manages documents: a list view filters and opens them, an edit dialog creates or changes a
 * record, and a history dialog lists stored copies. Each chosen file is copied into a per-document
 * folder under Database.DataDirectory, and documents.file_path is set to that copy. Each copy gets
 * a document_versions row, numbered from 1 and then one above the highest existing version. The
 * list reloads after the dialogs close, so the path and version count stay current.
 */
using eZajednica.Data;
using Microsoft.Data.Sqlite;
using System.Data;
namespace eZajednica.Forms;

/// <summary>
/// List of documents with text search, a category filter and actions on the selected row. When
/// openId is above zero, that document's row is selected after each load.
/// </summary>
public sealed class DocumentCenterView:UserControl{
    private readonly long openId;
    private readonly TextBox search=Ui.TextBox(320);
    private readonly ComboBox category=Ui.Combo("Sve","Ugovor","Račun","Zapisnik","Odluka","Ponuda","Polisa","Tehnička dokumentacija","Ostalo");
    private readonly DataGridView grid=Ui.Grid();
    /// <summary>
    /// LoadData is posted with BeginInvoke once the handle exists, so the first query runs after
    /// construction. Every keystroke and every category change reloads the whole grid.
    /// </summary>
    public DocumentCenterView(long openId=0){this.openId=openId;BackColor=Ui.Light;
        search.PlaceholderText="Pretraži naziv, zgradu, kategoriju ili napomenu...";
        search.TextChanged+=(_,_)=>LoadData();category.SelectedIndexChanged+=(_,_)=>LoadData();
        var bar=Ui.Toolbar(search,category,Ui.Button("Novi dokument",(_,_)=>OpenForm(),135,true),Ui.Button("Izmeni",(_,_)=>OpenForm(Ui.SelectedId(grid)),110),Ui.Button("Nova verzija",AddVersion,125),Ui.Button("Otvori fajl",OpenFile,110),Ui.Button("Istorija verzija",ShowVersions,145),Ui.Button("Obriši",Delete,110));
        Controls.Add(grid);Controls.Add(bar);grid.CellDoubleClick+=OpenFile;HandleCreated+=(_,_)=>BeginInvoke(new Action(LoadData));}
    private void LoadData(){
        // The search text is wrapped in % for a substring LIKE match. An empty box gives '%%',
        // which matches any row where title, category, notes or building name is not null.
        string q=$"%{search.Text.Trim()}%",c=category.Text;
        // The version count comes from a grouped subquery, so a document without versions still
        // shows 0. The category test is skipped when the combo shows 'Sve', and the newest
        // documents come first.
        grid.DataSource=Database.Query("SELECT d.id,COALESCE(b.name,'Bez zgrade') AS Zgrada,d.title AS Naziv,d.category AS Kategorija,d.document_date AS Datum,d.valid_until AS 'Važi do',COALESCE(v.cnt,0) AS Verzija,d.notes AS Napomena,d.file_path AS Putanja FROM documents d LEFT JOIN buildings b ON b.id=d.building_id LEFT JOIN (SELECT document_id,COUNT(*) cnt FROM document_versions GROUP BY document_id)v ON v.document_id=d.id WHERE (d.title LIKE $q OR d.category LIKE $q OR d.notes LIKE $q OR b.name LIKE $q) AND ($c='Sve' OR d.category=$c) ORDER BY d.created_at DESC",new SqliteParameter("$q",q),new SqliteParameter("$c",c));
        // The path stays in the data source for OpenFile but is hidden from the user.
        Ui.HideId(grid); if(grid.Columns.Contains("Putanja"))grid.Columns["Putanja"]!.Visible=false;
        // CurrentCell is set to the first visible cell because the id column is hidden, and a
        // hidden cell cannot become current.
        if(openId>0)foreach(DataGridViewRow r in grid.Rows)if(Convert.ToInt64(r.Cells["id"].Value)==openId){r.Selected=true;grid.CurrentCell=r.Cells.Cast<DataGridViewCell>().First(cell=>cell.Visible);break;}
    }
    /// <summary>
    /// The list reloads only on OK, which DocumentForm sets after a successful save.
    /// </summary>
    private void OpenForm(long id=0){using var f=new DocumentForm(id);if(Ui.ShowDialogCentered(f,null)==DialogResult.OK)LoadData();}
    /// <summary>
    /// A blank path or a copy missing from disk shows a warning instead of opening the file.
    /// </summary>
    private void OpenFile(object? s,EventArgs e){if(grid.CurrentRow==null)return;var p=Convert.ToString(grid.CurrentRow.Cells["Putanja"].Value);if(!string.IsNullOrWhiteSpace(p)&&File.Exists(p))Services.FileStorageService.OpenFile(p);else MessageBox.Show("Fajl nije pronađen na sačuvanoj lokaciji.","Dokument",MessageBoxButtons.OK,MessageBoxIcon.Warning);
    }
    /// <summary>
    /// The file is copied into storage and numbered MAX(version_no)+1, so versions 1 and 2 give 3
    /// and no versions give 1. The document then points at the copy and the change is audited. The
    /// method stops early when nothing is selected, the dialog is cancelled or the row no longer
    /// exists.
    /// </summary>
    private void AddVersion(object? s,EventArgs e){long id=Ui.SelectedId(grid);if(id==0)return;using OpenFileDialog d=new(){Title="Izaberite novu verziju dokumenta",Filter="Svi fajlovi|*.*"};if(d.ShowDialog()!=DialogResult.OK)return;var existing=Database.Query("SELECT title,file_path FROM documents WHERE id=$id",new SqliteParameter("$id",id));if(existing.Rows.Count==0)return;string path=CopyToStorage(d.FileName,id);int no=Convert.ToInt32(Database.Scalar("SELECT COALESCE(MAX(version_no),0)+1 FROM document_versions WHERE document_id=$id",new SqliteParameter("$id",id))??1);Database.Execute("INSERT INTO document_versions(document_id,version_no,file_name,file_path,created_by,created_at,notes) VALUES($d,$v,$n,$p,$u,datetime('now','localtime'),'Nova verzija')",new SqliteParameter("$d",id),new SqliteParameter("$v",no),new SqliteParameter("$n",Path.GetFileName(d.FileName)),new SqliteParameter("$p",path),new SqliteParameter("$u",Session.UserName));Database.Execute("UPDATE documents SET file_path=$p WHERE id=$id",new SqliteParameter("$p",path),new SqliteParameter("$id",id));Database.Audit("Nova verzija","Document",id,$"Verzija {no}: {Path.GetFileName(d.FileName)}");LoadData();}
    /// <summary>
    /// The target is DataDirectory/Documents/&lt;id&gt;/&lt;yyyyMMdd_HHmmss&gt;_&lt;original
    /// name&gt;, and the folder is created if needed. The copy overwrites any target with the same
    /// name.
    /// </summary>
    private static string CopyToStorage(string source,long id){
        string folder=Path.Combine(Database.DataDirectory,"Documents",id.ToString());
        Directory.CreateDirectory(folder);string target=Path.Combine(folder,$"{DateTime.Now:yyyyMMdd_HHmmss}_{Path.GetFileName(source)}");
        File.Copy(source,target,true);return target;
    }
    /// <summary>
    /// The list reloads whatever the dialog result, because a restore changes the current path
    /// without returning OK.
    /// </summary>
    private void ShowVersions(object? s,EventArgs e){long id=Ui.SelectedId(grid);if(id==0)return;using var f=new DocumentVersionsForm(id);Ui.ShowDialogCentered(f,null);LoadData();}
    /// <summary>
    /// The audit entry is written before the delete, so the title can still be read from the
    /// current row.
    /// </summary>
    private void Delete(object? s,EventArgs e){long id=Ui.SelectedId(grid);if(id>0&&Ui.ConfirmDelete()){Database.Audit("Brisanje","Document",id,Convert.ToString(grid.CurrentRow?.Cells["Naziv"].Value)??"");Database.Execute("DELETE FROM documents WHERE id=$id",new SqliteParameter("$id",id));LoadData();}}
}
/// <summary>
/// Add or edit dialog for one document; an id of 0 means a new record.
/// </summary>
public sealed class DocumentForm:Form{
    private readonly long id;private readonly SearchLookup building=new(){Width=390};private readonly TextBox title=Ui.TextBox(390),notes=Ui.TextBox(390,true),file=Ui.TextBox(390);private readonly ComboBox category=Ui.Combo("Ugovor","Račun","Zapisnik","Odluka","Ponuda","Polisa","Tehnička dokumentacija","Ostalo");private readonly DateTimePicker date=Ui.Date(true),valid=Ui.Date(true);
    /// <summary>
    /// Only active buildings are offered. The record is loaded last, after the lookup is bound, so
    /// it can take the stored building id.
    /// </summary>
    public DocumentForm(long id=0){this.id=id;Text=id==0?"Novi dokument":"Izmena dokumenta";Width=760;Height=590;Ui.ApplyForm(this);building.Bind(Database.Query("SELECT id,name||' • '||address AS display FROM buildings WHERE is_active=1 ORDER BY name"),"id","display");var browse=Ui.Button("Izaberi fajl",(_,_)=>Browse(),120);var row=new FlowLayoutPanel{AutoSize=true,WrapContents=false};row.Controls.Add(file);row.Controls.Add(browse);var t=Ui.FormTable();t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));Ui.Row(t,"Zgrada",building);Ui.Row(t,"Naziv *",title);Ui.Row(t,"Kategorija",category);Ui.Row(t,"Datum dokumenta",date);Ui.Row(t,"Važi do",valid);Ui.Row(t,"Fajl *",row);Ui.Row(t,"Napomena",notes);var save=Ui.Button("Sačuvaj",Save,130,true);t.Controls.Add(save,1,t.RowCount++);Controls.Add(t);if(id>0)LoadRec();}
    private void Browse(){using OpenFileDialog d=new(){Filter="Svi fajlovi|*.*"};if(d.ShowDialog()==DialogResult.OK)file.Text=d.FileName;}
    /// <summary>
    /// A null building_id becomes 0, which Save writes back as NULL. A date is applied and its
    /// picker checked only when the stored text parses.
    /// </summary>
    private void LoadRec(){var d=Database.Query("SELECT * FROM documents WHERE id=$id",new SqliteParameter("$id",id)).Rows[0];building.SelectedId=d["building_id"]==DBNull.Value?0:Convert.ToInt64(d["building_id"]);title.Text=Convert.ToString(d["title"]);category.Text=Convert.ToString(d["category"]);file.Text=Convert.ToString(d["file_path"]);notes.Text=Convert.ToString(d["notes"]);if(DateTime.TryParse(Convert.ToString(d["document_date"]),out var dt)){date.Value=dt;date.Checked=true;}if(DateTime.TryParse(Convert.ToString(d["valid_until"]),out var vu)){valid.Value=vu;valid.Checked=true;}}
    /// <summary>
    /// A title and a file that exists on disk are both required. The file check also applies on
    /// edit, so a stored copy removed from disk blocks saving.
    /// </summary>
    private void Save(object? s,EventArgs e){if(string.IsNullOrWhiteSpace(title.Text)){MessageBox.Show("Naziv dokumenta je obavezan.");return;}if(string.IsNullOrWhiteSpace(file.Text)||!File.Exists(file.Text)){MessageBox.Show("Izaberite postojeći fajl.");return;}
        // stored changes only when a copy is made, so an edit without a new file writes back the
        // same path.
        string stored=file.Text;long rid=id;
        // The row is inserted with an empty file_path first because the storage folder is named
        // after the new id. The file is then copied, the path updated and version 1 recorded.
        // Unchecked dates and no building are stored as NULL, and dates as yyyy-MM-dd text.
        if(id==0){rid=Database.Execute("INSERT INTO documents(building_id,title,category,file_path,document_date,valid_until,notes) VALUES($b,$t,$c,'',$d,$v,$n)",new SqliteParameter("$b",building.SelectedId>0?building.SelectedId:DBNull.Value),new SqliteParameter("$t",title.Text.Trim()),new SqliteParameter("$c",category.Text),new SqliteParameter("$d",date.Checked?date.Value.ToString("yyyy-MM-dd"):DBNull.Value),new SqliteParameter("$v",valid.Checked?valid.Value.ToString("yyyy-MM-dd"):DBNull.Value),new SqliteParameter("$n",notes.Text));stored=Copy(file.Text,rid);Database.Execute("UPDATE documents SET file_path=$p WHERE id=$id",new SqliteParameter("$p",stored),new SqliteParameter("$id",rid));Database.Execute("INSERT INTO document_versions(document_id,version_no,file_name,file_path,created_by,created_at,notes) VALUES($d,1,$n,$p,$u,datetime('now','localtime'),'Početna verzija')",new SqliteParameter("$d",rid),new SqliteParameter("$n",Path.GetFileName(file.Text)),new SqliteParameter("$p",stored),new SqliteParameter("$u",Session.UserName));Database.Audit("Dodavanje","Document",rid,title.Text);}
        else{string old=Convert.ToString(Database.Scalar("SELECT file_path FROM documents WHERE id=$id",new SqliteParameter("$id",id)))??"";if(!string.Equals(old,file.Text,StringComparison.OrdinalIgnoreCase)){stored=Copy(file.Text,id);int no=Convert.ToInt32(Database.Scalar("SELECT COALESCE(MAX(version_no),0)+1 FROM document_versions WHERE document_id=$id",new SqliteParameter("$id",id))??1);Database.Execute("INSERT INTO document_versions(document_id,version_no,file_name,file_path,created_by,created_at,notes) VALUES($d,$v,$n,$p,$u,datetime('now','localtime'),'Nova verzija')",new SqliteParameter("$d",id),new SqliteParameter("$v",no),new SqliteParameter("$n",Path.GetFileName(file.Text)),new SqliteParameter("$p",stored),new SqliteParameter("$u",Session.UserName));}
        // On edit, a new copy and version are made only when the path differs from the stored one,
        // compared case-insensitively. All fields are then rewritten.
        Database.Execute("UPDATE documents SET building_id=$b,title=$t,category=$c,file_path=$p,document_date=$d,valid_until=$v,notes=$n WHERE id=$id",new SqliteParameter("$b",building.SelectedId>0?building.SelectedId:DBNull.Value),new SqliteParameter("$t",title.Text.Trim()),new SqliteParameter("$c",category.Text),new SqliteParameter("$p",stored),new SqliteParameter("$d",date.Checked?date.Value.ToString("yyyy-MM-dd"):DBNull.Value),new SqliteParameter("$v",valid.Checked?valid.Value.ToString("yyyy-MM-dd"):DBNull.Value),new SqliteParameter("$n",notes.Text),new SqliteParameter("$id",id));Database.Audit("Izmena","Document",id,title.Text);}
        // Setting DialogResult closes the modal dialog and tells the caller to reload.
        DialogResult=DialogResult.OK;
    }
    /// <summary>
    /// Uses the same storage layout as CopyToStorage.
    /// </summary>
    private static string Copy(string source,long id){string folder=Path.Combine(Database.DataDirectory,"Documents",id.ToString());Directory.CreateDirectory(folder);string target=Path.Combine(folder,$"{DateTime.Now:yyyyMMdd_HHmmss}_{Path.GetFileName(source)}");File.Copy(source,target,true);return target;}
}
/// <summary>
/// History of one document's stored copies, newest version first.
/// </summary>
public sealed class DocumentVersionsForm:Form{
    private readonly long documentId;private readonly DataGridView grid=Ui.Grid();
    public DocumentVersionsForm(long id){documentId=id;Text="Istorija verzija dokumenta";Width=900;Height=520;Ui.ApplyForm(this);var tools=Ui.Toolbar(Ui.Button("Otvori verziju",Open,130),Ui.Button("Vrati kao aktuelnu",Restore,150));Controls.Add(grid);Controls.Add(tools);LoadData();}
    private void LoadData(){
        grid.DataSource=Database.Query("SELECT id,version_no AS Verzija,file_name AS Fajl,created_by AS Korisnik,created_at AS Datum,notes AS Napomena,file_path AS Putanja FROM document_versions WHERE document_id=$id ORDER BY version_no DESC",new SqliteParameter("$id",documentId));
        Ui.HideId(grid);if(grid.Columns.Contains("Putanja"))grid.Columns["Putanja"]!.Visible=false;
    }
    /// <summary>
    /// Nothing happens if the copy is missing from disk.
    /// </summary>
    private void Open(object? s,EventArgs e){if(grid.CurrentRow==null)return;string p=Convert.ToString(grid.CurrentRow.Cells["Putanja"].Value)!;if(File.Exists(p))Services.FileStorageService.OpenFile(p);}
    /// <summary>
    /// Restoring only points documents.file_path at the selected copy and audits the version
    /// number. No version row is added, so this grid does not change.
    /// </summary>
    private void Restore(object? s,EventArgs e){
        if(grid.CurrentRow==null)return;string p=Convert.ToString(grid.CurrentRow.Cells["Putanja"].Value)!;
        Database.Execute("UPDATE documents SET file_path=$p WHERE id=$id",new SqliteParameter("$p",p),new SqliteParameter("$id",documentId));Database.Audit("Vraćanje verzije","Document",documentId,$"Verzija {grid.CurrentRow.Cells["Verzija"].Value}");MessageBox.Show("Izabrana verzija je postavljena kao aktuelna.");
    }
}
