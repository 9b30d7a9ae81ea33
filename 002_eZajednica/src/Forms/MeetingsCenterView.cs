/*
 * Manages owners' assembly meetings in a WinForms UI backed by SQLite. A list view searches
 * meetings, shows per-meeting counts of present attendees and decisions, and opens a modal
 * workspace for a new or existing meeting. The workspace edits the meeting row. Once that row has
 * an id, it lists attendees and decisions, each edited in a smaller dialog that writes its own
 * table and returns DialogResult.OK so the caller reloads its grids. Adding or removing an
 * attendee recomputes the present quorum from attendee shares and writes it back to the meeting.
 */
using System;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using eZajednica.Data;
using eZajednica.Reports;
namespace eZajednica.Forms;
public sealed class MeetingsCenterView:UserControl{
    readonly DataGridView meetings=Ui.Grid();readonly TextBox search=Ui.TextBox(240);
    /// <summary>
    /// A positive openId opens that meeting's workspace straight away. This is how other screens
    /// can jump to a specific meeting.
    /// </summary>
    public MeetingsCenterView(long openId=0){
        var bar=Ui.Toolbar(new Label{Text="Pretraga",AutoSize=true,Padding=new Padding(0,10,0,0)},search,
            Ui.Button("Pretraži",(_,_)=>LoadData(),110),
            Ui.Button("Nova skupština",(_,_)=>Open(),140,true),
            Ui.Button("Otvori centar",(_,_)=>Open(Ui.SelectedId(meetings)),140),
            Ui.Button("PDF zapisnik",Pdf,130),Ui.Button("Obriši",Delete,110));
        Controls.Add(meetings);Controls.Add(bar);
        meetings.CellDoubleClick+=(_,_)=>Open(Ui.SelectedId(meetings));
        LoadData();
        // The dialog is deferred until the control has a window handle instead of being shown from
        // inside the constructor, while the view is still being built.
        if(openId>0)HandleCreated+=(_,_)=>Open(openId);
    }
    /// <summary>
    /// The trimmed search text is wrapped in % wildcards and matched against both the meeting title
    /// and the building name. An empty box becomes '%%', which lists every meeting with a non-null
    /// title or building name. Newest meeting dates come first.
    /// </summary>
    void LoadData(){meetings.DataSource=Database.Query("""
        SELECT m.id,b.name AS Zgrada,m.meeting_date AS Datum,m.title AS Naslov,m.type AS Tip,m.status AS Status,
        m.quorum_present AS 'Kvorum %',(SELECT COUNT(*) FROM meeting_attendees a WHERE a.meeting_id=m.id AND a.is_present=1) AS Prisutnih,
        (SELECT COUNT(*) FROM decisions d WHERE d.meeting_id=m.id) AS Odluka
        FROM meetings m JOIN buildings b ON b.id=m.building_id WHERE m.title LIKE $q OR b.name LIKE $q ORDER BY m.meeting_date DESC
        """,new SqliteParameter("$q","%"+search.Text.Trim()+"%"));Ui.HideId(meetings);}
    /// <summary>
    /// The list is reloaded when the dialog returns OK or when an existing meeting was opened.
    /// Attendee and decision edits inside the workspace write to the database without the dialog
    /// itself returning OK.
    /// </summary>
    void Open(long id=0){using var f=new MeetingWorkspaceForm(id);if(Ui.ShowDialogCentered(f)==DialogResult.OK||id>0)LoadData();}
    /// <summary>
    /// The suggested file name carries today's date, not the meeting date. Nothing happens when no
    /// row is selected, and report errors are shown rather than thrown.
    /// </summary>
    void Pdf(object?s,EventArgs e){long id=Ui.SelectedId(meetings);if(id==0)return;using SaveFileDialog d=new(){Filter="PDF dokument|*.pdf",FileName=$"Zapisnik_{DateTime.Now:yyyyMMdd}.pdf"};if(d.ShowDialog()==DialogResult.OK){try{PdfReportService.CreateMeetingMinutes(id,d.FileName);MessageBox.Show("Zapisnik je kreiran.");}catch(Exception ex){Ui.Error(ex);}}}
    /// <summary>
    /// Only the meeting row is deleted here, after confirmation. The grid is then reloaded from the
    /// database.
    /// </summary>
    void Delete(object?s,EventArgs e){long id=Ui.SelectedId(meetings);if(id>0&&Ui.ConfirmDelete()){Database.Execute("DELETE FROM meetings WHERE id=$id",new SqliteParameter("$id",id));LoadData();}}
}
/// <summary>
/// An id of 0 means the meeting is not yet stored. The id field becomes non-zero after the first
/// save, and the attendee, decision and PDF actions depend on that.
/// </summary>
public sealed class MeetingWorkspaceForm:Form{
    long id;readonly SearchLookup building=new("Izaberite zgradu...",SearchLookup.Buildings());
    readonly DateTimePicker date=Ui.Date(false);readonly TextBox location=Ui.TextBox(260),title=Ui.TextBox(260),agenda=Ui.TextBox(500,true),minutes=Ui.TextBox(500,true);
    readonly ComboBox type=Ui.Combo("Redovna","Vanredna","Pisano izjašnjavanje"),status=Ui.Combo("Planirana","Pozivi poslati","Održana","Zaključena","Otkazana");
    readonly NumericUpDown quorumRequired=Ui.Number(100,2),quorumPresent=Ui.Number(100,2);
    readonly DataGridView attendees=Ui.Grid(),decisions=Ui.Grid();readonly TabControl tabs=new(){Dock=DockStyle.Fill};
    public MeetingWorkspaceForm(long id=0){this.id=id;Text=id==0?"Nova skupština":"Centar skupštine";Width=1050;Height=760;Ui.ApplyForm(this);
        var main=new TabPage("Osnovni podaci");var f=Ui.FormTable();
        Ui.Row(f,"Stambena zajednica *",building);Ui.Row(f,"Datum",date);Ui.Row(f,"Mesto",location);Ui.Row(f,"Tip",type);Ui.Row(f,"Status",status);
        Ui.Row(f,"Naslov *",title);Ui.Row(f,"Potreban kvorum %",quorumRequired);Ui.Row(f,"Ostvaren kvorum %",quorumPresent);
        Ui.Row(f,"Dnevni red",agenda);Ui.Row(f,"Tok sednice / zapisnik",minutes);main.Controls.Add(f);
        var prisutni=new TabPage("Prisutni i punomoćja");prisutni.Controls.Add(attendees);
        prisutni.Controls.Add(Ui.Toolbar(Ui.Button("Dodaj prisutnog",(_,_)=>OpenAttendee(),140,true),Ui.Button("Izmeni",(_,_)=>OpenAttendee(Ui.SelectedId(attendees)),110),Ui.Button("Obriši",DeleteAttendee,110),Ui.Button("Preračunaj kvorum",(_,_)=>CalculateQuorum(),160)));
        var odluke=new TabPage("Odluke i glasanje");odluke.Controls.Add(decisions);
        odluke.Controls.Add(Ui.Toolbar(Ui.Button("Nova odluka",(_,_)=>OpenDecision(),130,true),Ui.Button("Izmeni",(_,_)=>OpenDecision(Ui.SelectedId(decisions)),110),Ui.Button("Obriši",DeleteDecision,110),Ui.Button("PDF zapisnik",Pdf,130)));
        tabs.TabPages.AddRange(new[]{main,prisutni,odluke});
        Controls.Add(tabs);Controls.Add(new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=55,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8),Controls={Ui.Button("Sačuvaj",Save,120,true),Ui.Button("Otkaži",(_,_)=>Close(),110)}});
        // Child grids are loaded even for a new meeting. With id 0 this clears them instead of
        // querying.
        if(id>0)LoadRecord();LoadChildren();
    }
    /// <summary>
    /// A date that fails to parse leaves the default value and falls back to today. Both quorum
    /// values are capped at 100 before they are assigned to the numeric inputs.
    /// </summary>
    void LoadRecord(){var t=Database.Query("SELECT * FROM meetings WHERE id=$id",new SqliteParameter("$id",id));if(t.Rows.Count==0)return;var r=t.Rows[0];building.SelectedId=Convert.ToInt64(r["building_id"]);DateTime.TryParse(r["meeting_date"].ToString(),out var d);date.Value=d==default?DateTime.Today:d;location.Text=r["location"].ToString();type.Text=r["type"].ToString();status.Text=r["status"].ToString();title.Text=r["title"].ToString();agenda.Text=r["agenda"].ToString();minutes.Text=r["minutes"].ToString();quorumRequired.Value=Math.Min(100,Convert.ToDecimal(r["quorum_required"]));quorumPresent.Value=Math.Min(100,Convert.ToDecimal(r["quorum_present"]));}            
    /// <summary>
    /// The update statement splices the numeric id into the SQL, while all field values go through
    /// parameters. On insert, the value returned by Database.Execute becomes the meeting id.
    /// Setting DialogResult on a modal form closes it, so that is done only for a real button
    /// click. An implicit save passes a null sender and keeps the workspace open. The confirmation
    /// box appears only on the first tab, so saves triggered from the other tabs stay quiet.
    /// </summary>
    void Save(object? s,EventArgs e){if(building.SelectedId==0||string.IsNullOrWhiteSpace(title.Text)){MessageBox.Show("Zgrada i naslov su obavezni.");return;}var (insertSql,updateSql)=("""INSERT INTO meetings(building_id,meeting_date,location,type,status,title,agenda,minutes,quorum_required,quorum_present) VALUES($b,$d,$l,$t,$s,$n,$a,$m,$qr,$qp)""","""UPDATE meetings SET building_id=$b,meeting_date=$d,location=$l,type=$t,status=$s,title=$n,agenda=$a,minutes=$m,quorum_required=$qr,quorum_present=$qp WHERE id=@id""");var pars=new SqliteParameter[]{new("$b",building.SelectedId),new("$d",date.Value.ToString("yyyy-MM-dd")),new("$l",location.Text.Trim()),new("$t",type.Text),new("$s",status.Text),new("$n",title.Text.Trim()),new("$a",agenda.Text.Trim()),new("$m",minutes.Text.Trim()),new("$qr",quorumRequired.Value),new("$qp",quorumPresent.Value)};if(id==0)id=Database.Execute(insertSql,pars);else Database.Execute(updateSql.Replace("@id",id.ToString()),pars);Database.Audit("SAVE","Meeting",id,title.Text);if(s!=null)DialogResult=DialogResult.OK;if(tabs.SelectedIndex==0)MessageBox.Show("Skupština je sačuvana.");LoadChildren();}
    /// <summary>
    /// Child records need a meeting id, so a new meeting is saved first. If validation fails, id
    /// stays 0 and the callers return.
    /// </summary>
    void EnsureSaved(){if(id==0)Save(null,EventArgs.Empty);}
    void LoadChildren(){if(id==0){attendees.DataSource=null;decisions.DataSource=null;return;}attendees.DataSource=Database.Query("SELECT id,attendee_name AS Ime,representation AS Svojstvo,share AS 'Udeo %',CASE is_present WHEN 1 THEN 'Da' ELSE 'Ne' END AS Prisutan,notes AS Napomena FROM meeting_attendees WHERE meeting_id=$id ORDER BY attendee_name",new SqliteParameter("$id",id));decisions.DataSource=Database.Query("SELECT id,title AS Odluka,required_majority AS 'Potrebna većina %',votes_for AS ZA,votes_against AS PROTIV,votes_abstain AS UZDRŽANI,result AS Rezultat FROM decisions WHERE meeting_id=$id ORDER BY id",new SqliteParameter("$id",id));Ui.HideId(attendees);Ui.HideId(decisions);}
    /// <summary>
    /// After a saved attendee change, the grid reloads and the quorum is recomputed, because the
    /// attendee's share or presence may have changed.
    /// </summary>
    void OpenAttendee(long x=0){EnsureSaved();if(id==0)return;using AttendeeForm f=new(id,x);if(Ui.ShowDialogCentered(f)==DialogResult.OK){LoadChildren();CalculateQuorum();}}
    void DeleteAttendee(object?s,EventArgs e){long x=Ui.SelectedId(attendees);if(x>0&&Ui.ConfirmDelete()){Database.Execute("DELETE FROM meeting_attendees WHERE id=$id",new SqliteParameter("$id",x));LoadChildren();CalculateQuorum();}}
    /// <summary>
    /// The quorum is the sum of shares of attendees marked present, capped at 100 on screen and in
    /// the table. For example, present shares of 30.5, 25 and 20 plus an absent 10 give 75.5.
    /// Present shares of 60 and 55 give 115, which is stored as 100. No attendees give 0 through
    /// COALESCE.
    /// </summary>
    void CalculateQuorum(){ if(id==0)return;decimal v=Convert.ToDecimal(Database.Scalar("SELECT COALESCE(SUM(share),0) FROM meeting_attendees WHERE meeting_id=$id AND is_present=1",new SqliteParameter("$id",id))??0);quorumPresent.Value=Math.Min(100,v);Database.Execute("UPDATE meetings SET quorum_present=$q WHERE id=$id",new("$q",Math.Min(100,v)),new("$id",id));}
    void OpenDecision(long x=0){EnsureSaved();if(id==0)return;using DecisionForm f=new(id,x);if(Ui.ShowDialogCentered(f)==DialogResult.OK)LoadChildren();}
    void DeleteDecision(object?s,EventArgs e){long x=Ui.SelectedId(decisions);if(x>0&&Ui.ConfirmDelete()){Database.Execute("DELETE FROM decisions WHERE id=$id",new SqliteParameter("$id",x));LoadChildren();}}
    /// <summary>
    /// Unlike the list view, the file name here uses the meeting date. An unsaved meeting is saved
    /// first.
    /// </summary>
    void Pdf(object?s,EventArgs e){EnsureSaved();if(id==0)return;using SaveFileDialog d=new(){Filter="PDF dokument|*.pdf",FileName=$"Zapisnik_{date.Value:yyyyMMdd}.pdf"};if(d.ShowDialog()==DialogResult.OK){try{PdfReportService.CreateMeetingMinutes(id,d.FileName);MessageBox.Show("PDF zapisnik je kreiran.");}catch(Exception ex){Ui.Error(ex);}}}
}
/// <summary>
/// Edits one attendee row of a given meeting. An id of 0 inserts a new row.
/// </summary>
internal sealed class AttendeeForm:Form{
    readonly long meeting,id;readonly SearchLookup unit,person=new("Pretraži vlasnika...",SearchLookup.Persons());readonly TextBox name=Ui.TextBox(260),notes=Ui.TextBox(300,true);readonly ComboBox representation=Ui.Combo("Vlasnik","Punomoćnik","Zakupac","Gost");readonly NumericUpDown share=Ui.Number(100,2);readonly CheckBox present=new(){Text="Prisutan",Checked=true,AutoSize=true};
    /// <summary>
    /// The meeting's building id, or 0 if the meeting row is missing, is passed to the unit lookup
    /// so it offers units of that building. The save button goes in the second column of a newly
    /// appended table row.
    /// </summary>
    public AttendeeForm(long meeting,long id=0){this.meeting=meeting;this.id=id;long b=Convert.ToInt64(Database.Scalar("SELECT building_id FROM meetings WHERE id=$id",new SqliteParameter("$id",meeting))??0);unit=new("Poseban deo...",SearchLookup.Units(b));Text="Prisustvo";Width=650;Height=500;Ui.ApplyForm(this);var f=Ui.FormTable();Ui.Row(f,"Vlasnik iz evidencije",person);Ui.Row(f,"Poseban deo",unit);Ui.Row(f,"Ime i prezime *",name);Ui.Row(f,"Svojstvo",representation);Ui.Row(f,"Udeo %",share);Ui.Row(f,"Prisustvo",present);Ui.Row(f,"Napomena / punomoćje",notes);f.Controls.Add(Ui.Button("Sačuvaj",Save,120,true),1,f.RowCount++);Controls.Add(f);
        // Picking a registered person copies their full name into the name box. The name can still
        // be edited, and only the typed name is required.
        person.SelectionChanged+=(_,_)=>{if(person.SelectedId>0){var t=Database.Query("SELECT full_name FROM persons WHERE id=$id",new SqliteParameter("$id",person.SelectedId));if(t.Rows.Count>0)name.Text=t.Rows[0][0].ToString()!;}};if(id>0)LoadRecord();}
    /// <summary>
    /// NULL person or unit ids load as 0, which the save maps back to NULL. This keeps unselected
    /// lookups round-tripping as NULL.
    /// </summary>
    void LoadRecord(){var r=Database.Query("SELECT * FROM meeting_attendees WHERE id=$id",new SqliteParameter("$id",id)).Rows[0];person.SelectedId=r["person_id"]==DBNull.Value?0:Convert.ToInt64(r["person_id"]);unit.SelectedId=r["unit_id"]==DBNull.Value?0:Convert.ToInt64(r["unit_id"]);name.Text=r["attendee_name"].ToString();representation.Text=r["representation"].ToString();share.Value=Math.Min(100,Convert.ToDecimal(r["share"]));present.Checked=Convert.ToInt32(r["is_present"])==1;notes.Text=r["notes"].ToString();}
    /// <summary>
    /// As in the workspace, the update inlines the numeric id while the values are parameters.
    /// Presence is stored as 1 or 0, which the quorum sum and the attendee grid both test.
    /// </summary>
    void Save(object? s,EventArgs e){if(string.IsNullOrWhiteSpace(name.Text)){MessageBox.Show("Unesite ime prisutnog.");return;}var q=id==0?"INSERT INTO meeting_attendees(meeting_id,unit_id,person_id,attendee_name,representation,share,is_present,notes) VALUES($m,$u,$p,$n,$r,$s,$i,$o)":$"UPDATE meeting_attendees SET unit_id=$u,person_id=$p,attendee_name=$n,representation=$r,share=$s,is_present=$i,notes=$o WHERE id={id}";Database.Execute(q,new("$m",meeting),new("$u",unit.SelectedId==0?DBNull.Value:unit.SelectedId),new("$p",person.SelectedId==0?DBNull.Value:person.SelectedId),new("$n",name.Text.Trim()),new("$r",representation.Text),new("$s",share.Value),new("$i",present.Checked?1:0),new("$o",notes.Text.Trim()));DialogResult=DialogResult.OK;}
}
/// <summary>
/// Edits one decision of a given meeting. Vote figures are entered as percentages.
/// </summary>
internal sealed class DecisionForm:Form{
    readonly long meeting,id;readonly TextBox title=Ui.TextBox(260),text=Ui.TextBox(420,true);readonly NumericUpDown majority=Ui.Number(100,2),yes=Ui.Number(100,2),no=Ui.Number(100,2),abstain=Ui.Number(100,2);readonly ComboBox result=Ui.Combo("Usvojena","Nije usvojena","Odložena");
    /// <summary>
    /// Handlers are attached before LoadRecord, so loading values also fires AutoResult. LoadRecord
    /// sets the stored result last, which overrides it.
    /// </summary>
    public DecisionForm(long meeting,long id=0){this.meeting=meeting;this.id=id;Text="Odluka i glasanje";Width=700;Height=560;Ui.ApplyForm(this);var f=Ui.FormTable();Ui.Row(f,"Naslov odluke *",title);Ui.Row(f,"Tekst odluke",text);Ui.Row(f,"Potrebna većina %",majority);Ui.Row(f,"ZA %",yes);Ui.Row(f,"PROTIV %",no);Ui.Row(f,"UZDRŽANI %",abstain);Ui.Row(f,"Rezultat",result);f.Controls.Add(Ui.Button("Sačuvaj",Save,120,true),1,f.RowCount++);Controls.Add(f);yes.ValueChanged+=(_,_)=>AutoResult();no.ValueChanged+=(_,_)=>AutoResult();if(id>0)LoadRecord();}
    void LoadRecord(){var r=Database.Query("SELECT * FROM decisions WHERE id=$id",new SqliteParameter("$id",id)).Rows[0];title.Text=r["title"].ToString();text.Text=r["text"].ToString();majority.Value=Math.Min(100,Convert.ToDecimal(r["required_majority"]));yes.Value=Math.Min(100,Convert.ToDecimal(r["votes_for"]));no.Value=Math.Min(100,Convert.ToDecimal(r["votes_against"]));abstain.Value=Math.Min(100,Convert.ToDecimal(r["votes_abstain"]));result.Text=r["result"].ToString();}
    /// <summary>
    /// Only the share of votes for is compared with the required majority, although a change to the
    /// votes against also triggers this. With a majority of 50, a vote of 50 for is adopted and
    /// 49.99 is not. A manually chosen result stays until either vote value changes again.
    /// </summary>
    void AutoResult()=>result.Text=yes.Value>=majority.Value?"Usvojena":"Nije usvojena";
    /// <summary>
    /// The result text is saved as shown, whether it was computed or picked by hand. The figures
    /// for, against and abstaining are not checked to add up to any total.
    /// </summary>
    void Save(object? s,EventArgs e){if(string.IsNullOrWhiteSpace(title.Text)){MessageBox.Show("Unesite naslov odluke.");return;}var q=id==0?"INSERT INTO decisions(meeting_id,title,text,required_majority,votes_for,votes_against,votes_abstain,result) VALUES($m,$t,$x,$r,$y,$n,$a,$o)":$"UPDATE decisions SET title=$t,text=$x,required_majority=$r,votes_for=$y,votes_against=$n,votes_abstain=$a,result=$o WHERE id={id}";Database.Execute(q,new("$m",meeting),new("$t",title.Text.Trim()),new("$x",text.Text.Trim()),new("$r",majority.Value),new("$y",yes.Value),new("$n",no.Value),new("$a",abstain.Value),new("$o",result.Text));DialogResult=DialogResult.OK;}
}
