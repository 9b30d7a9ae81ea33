/*
 * Lists work orders (service requests) with text search and a status filter, and edits one order
 * along with its status history and file attachments. The list opens WorkOrderForm to create or
 * edit an order and QuickStatusForm to change only the status, then reloads the grid afterwards.
 * WorkOrderForm keeps the record id in a field that changes from 0 to the new id on the first
 * save. History and attachment actions save a new order first, so their child rows have an id to
 * reference. A status change from either form also writes a row to the history table.
 */
using eZajednica.Data;

namespace eZajednica.Forms;

public sealed class WorkOrdersCenterView : UserControl
{
    private readonly DataGridView grid = Ui.Grid();
    private readonly TextBox search = Ui.TextBox(240);
    /// <summary>
    /// The first entry, "Svi statusi", is matched by the query in LoadData and turns the status
    /// filter off.
    /// </summary>
    private readonly ComboBox status = Ui.Combo("Svi statusi", "Novo", "Prihvaćeno", "Dodeljeno", "U radu", "Na čekanju", "Završeno", "Zatvoreno");
    public WorkOrdersCenterView(long openId = 0)
    {
        var tb = Ui.Toolbar(
            new Label { Text="Pretraga", AutoSize=true, Padding=new Padding(0,10,0,0) }, search, status,
            Ui.Button("Prikaži", (_,_)=>LoadData(), 110),
            Ui.Button("Novi radni nalog", (_,_)=>Open(), 150, true),
            Ui.Button("Otvori", (_,_)=>Open(Ui.SelectedId(grid)), 110),
            Ui.Button("Brza promena statusa", ChangeStatus, 175),
            Ui.Button("Obriši", Delete, 110));
        Controls.Add(grid); Controls.Add(tb);
        grid.CellDoubleClick += (_,_) => Open(Ui.SelectedId(grid));
        LoadData();
        // The order named by openId is opened only once the control's window handle exists, not
        // inside the constructor.
        if (openId > 0) HandleCreated += (_,_) => Open(openId);
    }

    private void LoadData()
    {
        // The search text is wrapped in % wildcards and matched against the title, the description
        // and the building name. The rows are sorted with "Hitno" first, then "Visok", then all
        // other priorities, and newest reports first within each group. Priloga is a per-row count
        // of attachments.
        grid.DataSource = Database.Query(@"SELECT s.id,b.name AS Zgrada,s.reported_at AS Prijavljen,s.title AS Naslov,s.category AS Kategorija,
s.priority AS Prioritet,s.status AS Status,s.assigned_to AS Izvršilac,s.due_date AS Rok,s.cost AS Trošak,
(SELECT COUNT(*) FROM service_request_attachments a WHERE a.service_request_id=s.id) AS Priloga
FROM service_requests s JOIN buildings b ON b.id=s.building_id WHERE (s.title LIKE $q OR s.description LIKE $q OR b.name LIKE $q) AND ($st='Svi statusi' OR s.status=$st)
ORDER BY CASE s.priority WHEN 'Hitno' THEN 1 WHEN 'Visok' THEN 2 ELSE 3 END,s.reported_at DESC",
            new("$q", $"%{search.Text.Trim()}%"), new("$st", status.Text));
        Ui.HideId(grid);
    }
    private void Open(long id=0)
    {
        using var f = new WorkOrderForm(id);
        // An existing order is reloaded even when its dialog is cancelled, because history and
        // attachment changes made inside the form are written to the database immediately.
        if (Ui.ShowDialogCentered(f)==DialogResult.OK || id>0) LoadData();
    }
    private void ChangeStatus(object? s, EventArgs e)
    {
        long id = Ui.SelectedId(grid); if(id==0)return;
        using var f=new QuickStatusForm(id); if(Ui.ShowDialogCentered(f)==DialogResult.OK) LoadData();
    }
    private void Delete(object? s, EventArgs e)
    {
        long id=Ui.SelectedId(grid);
        // Does nothing when no row is selected or when the user declines the confirmation.
        if(id>0 && Ui.ConfirmDelete()){Database.Execute("DELETE FROM service_requests WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",id));LoadData();}
    }
}

public sealed class WorkOrderForm : Form
{
    /// <summary>
    /// The value is 0 for a new order. Save replaces it with the inserted row's id, so later saves
    /// take the UPDATE branch.
    /// </summary>
    private long id;
    private readonly SearchLookup building = new("Pretraži zgradu...", SearchLookup.Buildings());
    private readonly TextBox title=Ui.TextBox(260), description=Ui.TextBox(450,true), reportedBy=Ui.TextBox(260), assigned=Ui.TextBox(260), resolution=Ui.TextBox(450,true);
    private readonly ComboBox category=Ui.Combo("Vodovod","Elektrika","Lift","Građevinski radovi","Higijena","Grejanje","Bezbednost","Ostalo");
    private readonly ComboBox priority=Ui.Combo("Nizak","Normalan","Visok","Hitno");
    private readonly ComboBox status=Ui.Combo("Novo","Prihvaćeno","Dodeljeno","U radu","Na čekanju","Završeno","Zatvoreno");
    private readonly DateTimePicker reported=Ui.Date(false), due=Ui.Date(true);
    private readonly NumericUpDown cost=Ui.Number(100000000,2);
    private readonly DataGridView history=Ui.Grid(), attachments=Ui.Grid();
    private readonly TabControl tabs=new(){Dock=DockStyle.Fill};

    public WorkOrderForm(long id=0)
    {
        this.id=id; Text=id==0?"Novi radni nalog":"Radni nalog"; Width=1000; Height=720; Ui.ApplyForm(this);
        var main=new TabPage("Osnovni podaci"); var t=Ui.FormTable();
        Ui.Row(t,"Stambena zajednica *",building); Ui.Row(t,"Datum prijave",reported); Ui.Row(t,"Naslov *",title); Ui.Row(t,"Kategorija",category);
        Ui.Row(t,"Prioritet",priority); Ui.Row(t,"Status",status); Ui.Row(t,"Prijavio",reportedBy); Ui.Row(t,"Dodeljeno / izvođač",assigned);
        Ui.Row(t,"Rok",due); Ui.Row(t,"Opis",description); Ui.Row(t,"Rešenje",resolution); Ui.Row(t,"Trošak",cost);
        main.Controls.Add(t);
        var hist=new TabPage("Istorija statusa"); hist.Controls.Add(history); hist.Controls.Add(Ui.Toolbar(Ui.Button("Dodaj belešku",AddHistory,130,true),Ui.Button("Promeni status",ChangeStatus,140)));
        var files=new TabPage("Fotografije i dokumenti"); files.Controls.Add(attachments); files.Controls.Add(Ui.Toolbar(Ui.Button("Dodaj prilog",AddAttachment,130,true),Ui.Button("Otvori prilog",OpenAttachment,130),Ui.Button("Obriši",DeleteAttachment,110)));
        tabs.TabPages.AddRange(new[]{main,hist,files});
        var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=55,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8)};
        bottom.Controls.AddRange(new Control[]{Ui.Button("Sačuvaj",Save,120,true),Ui.Button("Otkaži",(_,_)=>Close(),110)});
        Controls.Add(tabs); Controls.Add(bottom);
        // Only LoadRecord depends on the if; LoadChildren always runs, and for a new order it
        // clears both child grids.
        if(id>0) LoadRecord(); LoadChildren();
    }
    private void LoadRecord()
    {
        var t=Database.Query("SELECT * FROM service_requests WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",id));
        // If the row no longer exists, the form stays blank and no error is shown.
        if(t.Rows.Count==0)return; var r=t.Rows[0];
        // An unparsable reported date falls back to today.
        building.SelectedId=Convert.ToInt64(r["building_id"]); reported.Value=DateTime.TryParse(r["reported_at"].ToString(),out var d)?d:DateTime.Today;
        title.Text=r["title"].ToString()!; category.Text=r["category"].ToString()!; priority.Text=r["priority"].ToString()!; status.Text=r["status"].ToString()!;
        reportedBy.Text=r["reported_by"].ToString()!; assigned.Text=r["assigned_to"].ToString()!; description.Text=r["description"].ToString()!; resolution.Text=r["resolution"].ToString()!;
        // The stored cost is clamped to the control's maximum, so setting Value does not throw on
        // a larger stored amount.
        cost.Value=Math.Min(cost.Maximum,Convert.ToDecimal(r["cost"]));
        // The due date is shown as checked only when it parses; otherwise the picker is unchecked,
        // and Save then writes NULL for it.
        if(DateTime.TryParse(r["due_date"].ToString(),out var dd)){due.Value=dd;due.Checked=true;} else due.Checked=false;
    }
    private void Save(object? s,EventArgs e)
    {
        if(building.SelectedId==0||string.IsNullOrWhiteSpace(title.Text)){MessageBox.Show("Zgrada i naslov su obavezni.");return;}
        // The stored status is read before the write so that the save below can tell whether the
        // status actually changed.
        var oldStatus=id>0?Database.Scalar("SELECT status FROM service_requests WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",id))?.ToString():null;
        // $closed holds today's date only when the chosen status is "Završeno" or "Zatvoreno"; for
        // any other status it is NULL.
        var p=new Microsoft.Data.Sqlite.SqliteParameter[]{new("$b",building.SelectedId),new("$r",reported.Value.ToString("yyyy-MM-dd")),new("$c",category.Text),new("$p",priority.Text),new("$s",status.Text),new("$t",title.Text.Trim()),new("$d",description.Text.Trim()),new("$rb",reportedBy.Text.Trim()),new("$a",assigned.Text.Trim()),new("$due",due.Checked?due.Value.ToString("yyyy-MM-dd"):DBNull.Value),new("$res",resolution.Text.Trim()),new("$cost",cost.Value),new("$closed",(status.Text=="Završeno"||status.Text=="Zatvoreno")?DateTime.Today.ToString("yyyy-MM-dd"):DBNull.Value)};
        if(id==0)
        {
            id=Database.Execute("INSERT INTO service_requests(building_id,reported_at,category,priority,status,title,description,reported_by,assigned_to,due_date,resolution,cost,closed_at) VALUES($b,$r,$c,$p,$s,$t,$d,$rb,$a,$due,$res,$cost,$closed)",p);
            AddHistoryRow(status.Text,"Kreiran radni nalog");
        }
        else
        {
            // closed_at keeps an existing closing date when an order is saved again while still
            // closed, takes today's date on first closing, and is cleared when the status goes
            // back to an open state.
            Database.Execute("UPDATE service_requests SET building_id=$b,reported_at=$r,category=$c,priority=$p,status=$s,title=$t,description=$d,reported_by=$rb,assigned_to=$a,due_date=$due,resolution=$res,cost=$cost,closed_at=CASE WHEN $closed IS NULL THEN NULL ELSE COALESCE(closed_at,$closed) END WHERE id="+id,p);
            if(oldStatus!=status.Text) AddHistoryRow(status.Text,"Promena statusa: "+oldStatus+" → "+status.Text);
        }
        // Only a button click passes a sender. When Save is called through EnsureSaved, the sender
        // is null, so the dialog stays open for the child action that triggered it.
        Database.Audit("SAVE","ServiceRequest",id,title.Text); if(s!=null)DialogResult=DialogResult.OK; LoadChildren();
    }
    private void LoadChildren()
    {
        if(id==0){history.DataSource=null;attachments.DataSource=null;return;}
        history.DataSource=Database.Query("SELECT id,created_at AS Datum,status AS Status,comment AS Beleška,user_name AS Korisnik FROM service_request_history WHERE service_request_id=$id ORDER BY created_at DESC,id DESC",new Microsoft.Data.Sqlite.SqliteParameter("$id",id));
        attachments.DataSource=Database.Query("SELECT id,file_name AS Naziv,category AS Kategorija,created_at AS Dodato,file_path AS Putanja FROM service_request_attachments WHERE service_request_id=$id ORDER BY created_at DESC",new Microsoft.Data.Sqlite.SqliteParameter("$id",id));
        Ui.HideId(history);Ui.HideId(attachments);
    }
    /// <summary>
    /// If validation fails, id stays 0, and every caller checks for that and returns.
    /// </summary>
    private void EnsureSaved(){if(id==0)Save(null,EventArgs.Empty);}
    private void AddHistoryRow(string st,string comment)
    {
        Database.Execute("INSERT INTO service_request_history(service_request_id,status,comment,user_name) VALUES($id,$s,$c,$u)",new("$id",id),new("$s",st),new("$c",comment),new("$u",Session.UserName));
    }
    private void AddHistory(object? s,EventArgs e)
    {
        EnsureSaved(); if(id==0)return;
        // InputBox returns an empty string on cancel, which the check below treats as no note.
        var comment=Microsoft.VisualBasic.Interaction.InputBox("Unesite belešku:","Istorija radnog naloga","");
        if(string.IsNullOrWhiteSpace(comment))return;
        // The note records the status currently selected in the form.
        AddHistoryRow(status.Text,comment); LoadChildren();
    }
    private void ChangeStatus(object? s,EventArgs e)
    {
        EnsureSaved(); if(id==0)return;
        // LoadRecord replaces any field edits not yet saved with the stored values, including the
        // new status.
        using var f=new QuickStatusForm(id); if(Ui.ShowDialogCentered(f)==DialogResult.OK){LoadRecord();LoadChildren();}
    }
    private void AddAttachment(object? s,EventArgs e)
    {
        EnsureSaved(); if(id==0)return;
        using var d=new OpenFileDialog{Filter="Svi podržani fajlovi|*.jpg;*.jpeg;*.png;*.pdf;*.doc;*.docx;*.xls;*.xlsx|Svi fajlovi|*.*",Multiselect=true};
        if(d.ShowDialog()!=DialogResult.OK)return;
        // Each order has its own folder under the data directory, created if missing.
        var dir=Path.Combine(Database.DataDirectory,"attachments",id.ToString());Directory.CreateDirectory(dir);
        foreach(var src in d.FileNames)
        {
            // The copied file's name starts with a timestamp down to milliseconds, so repeated
            // uploads of the same file name get separate copies.
            var target=Path.Combine(dir,$"{DateTime.Now:yyyyMMddHHmmssfff}_{Path.GetFileName(src)}");File.Copy(src,target,true);
            // The extension check is lower-cased, so ".JPG" counts as a photo; every other
            // extension is filed as a document.
            Database.Execute("INSERT INTO service_request_attachments(service_request_id,file_name,file_path,category) VALUES($id,$n,$p,$c)",new("$id",id),new("$n",Path.GetFileName(src)),new("$p",target),new("$c",new[]{".jpg",".jpeg",".png"}.Contains(Path.GetExtension(src).ToLower())?"Fotografija":"Dokument"));
        }
        LoadChildren();
    }
    private void OpenAttachment(object? s,EventArgs e)
    {
        long aid=Ui.SelectedId(attachments);if(aid==0)return;
        var p=Database.Scalar("SELECT file_path FROM service_request_attachments WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",aid))?.ToString();
        // Nothing happens when the stored file is missing from disk.
        if(!string.IsNullOrWhiteSpace(p)&&File.Exists(p))Services.FileStorageService.OpenFile(p);
    }
    private void DeleteAttachment(object? s,EventArgs e)
    {
        long aid=Ui.SelectedId(attachments);if(aid==0||!Ui.ConfirmDelete())return;
        // The path must be read before the row is deleted, because the delete removes the only
        // record of it.
        var path=Database.Scalar("SELECT file_path FROM service_request_attachments WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",aid))?.ToString();
        Database.Execute("DELETE FROM service_request_attachments WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",aid));
        // A failed file delete is ignored, so the attachment row stays removed even if the file
        // remains on disk.
        if(!string.IsNullOrWhiteSpace(path)&&File.Exists(path))try{File.Delete(path);}catch{}
        LoadChildren();
    }
}

internal sealed class QuickStatusForm : Form
{
    private readonly long id;
    private readonly ComboBox status=Ui.Combo("Novo","Prihvaćeno","Dodeljeno","U radu","Na čekanju","Završeno","Zatvoreno");
    private readonly TextBox comment=Ui.TextBox(340,true);
    public QuickStatusForm(long id)
    {
        this.id=id;Text="Promena statusa";Width=560;Height=330;Ui.ApplyForm(this);
        // The dialog starts with the order's stored status preselected.
        status.Text=Database.Scalar("SELECT status FROM service_requests WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",id))?.ToString();
        var t=Ui.FormTable();Ui.Row(t,"Novi status",status);Ui.Row(t,"Beleška",comment);
        t.Controls.Add(Ui.Button("Sačuvaj",Save,120,true),1,t.RowCount++);Controls.Add(t);
    }
    private void Save(object? s,EventArgs e)
    {
        // The status update and its history row are sent together. SQLite's date('now') is the
        // current UTC date, and it is set as the closing date only when none exists yet. Moving
        // back to an open status clears the closing date.
        DatabaseExtensions.ExecuteBatch(("UPDATE service_requests SET status=$s,closed_at=CASE WHEN $s IN ('Završeno','Zatvoreno') THEN COALESCE(closed_at,date('now')) ELSE NULL END WHERE id=$id",new Microsoft.Data.Sqlite.SqliteParameter[]{new("$s",status.Text),new("$id",id)}),
            ("INSERT INTO service_request_history(service_request_id,status,comment,user_name) VALUES($id,$s,$c,$u)",new Microsoft.Data.Sqlite.SqliteParameter[]{new("$id",id),new("$s",status.Text),new("$c",comment.Text.Trim()),new("$u",Session.UserName)}));
        DialogResult=DialogResult.OK;
    }
}
