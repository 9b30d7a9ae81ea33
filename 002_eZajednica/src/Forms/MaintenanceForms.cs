/*
 * Lists maintenance plans with their execution history and turns a plan into a work order.
 * Selecting a plan reloads the lower grid with that plan's history. Editing, recording an
 * execution, creating a work order and deleting each end by refreshing the plan list, which also
 * reloads the history.
 */
using eZajednica.Data;
using Microsoft.Data.Sqlite;
using System.Data;
namespace eZajednica.Forms;

/// <summary>
/// Plans fill the top 60% of the view and execution history the bottom 40%.
/// </summary>
public class MaintenanceView:UserControl{
    private readonly DataGridView grid=Ui.Grid();
    private readonly DataGridView history=Ui.Grid();
    public MaintenanceView(){
        var tools=Ui.Toolbar(
            Ui.Button("Novi plan",(s,e)=>Edit(),120,true),
            Ui.Button("Izmeni",(s,e)=>Edit(Ui.SelectedId(grid)),110),
            Ui.Button("Evidentiraj izvršenje",(s,e)=>Perform(),160),
            Ui.Button("Kreiraj radni nalog",(s,e)=>CreateWorkOrder(),160),
            Ui.Button("Obriši",(s,e)=>Delete(),110),
            Ui.Button("Osveži",(s,e)=>RefreshData(),110));
        var split=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1};
        split.RowStyles.Add(new RowStyle(SizeType.Percent,60));
        split.RowStyles.Add(new RowStyle(SizeType.Percent,40));
        var historyPanel=new Panel{Dock=DockStyle.Fill};
        historyPanel.Controls.Add(history);
        historyPanel.Controls.Add(new Label{Text="Istorija izvršenja",Dock=DockStyle.Top,Height=30,Padding=new Padding(8),Font=new Font("Segoe UI",10,FontStyle.Bold)});
        split.Controls.Add(grid,0,0);
        split.Controls.Add(historyPanel,0,1);
        Controls.Add(split);
        Controls.Add(tools);
        Controls.Add(Ui.Title("Plan preventivnog i investicionog održavanja"));
        // The history follows the selected plan, and RefreshData fills both grids at startup.
        grid.DoubleClick+=(s,e)=>Edit(Ui.SelectedId(grid));grid.SelectionChanged+=(s,e)=>LoadHistory();RefreshData();
    }
    private void RefreshData()
    {
        // The inner join leaves out plans whose building row is missing. The contractor column
        // uses the supplier's name, then the free-text contractor, then an empty string, and plans
        // are ordered by next due date.
        grid.DataSource=Database.Query("SELECT m.id,b.name Zgrada,m.title Aktivnost,m.category Kategorija,m.frequency Učestalost,m.last_done_date 'Poslednje izvršenje',m.next_due_date 'Naredni rok',COALESCE(s.name,m.contractor,'') Izvođač,c.title Ugovor,m.estimated_cost 'Procena troška',m.status Status,m.auto_create_work_order 'Auto RN' FROM maintenance_plans m JOIN buildings b ON b.id=m.building_id LEFT JOIN suppliers s ON s.id=m.supplier_id LEFT JOIN contracts c ON c.id=m.contract_id ORDER BY m.next_due_date");
        // The history is reloaded explicitly after the rebind so it matches the row selected
        // afterwards.
        Ui.HideId(grid);LoadHistory();
    }
    private void LoadHistory()
    {
        long id=Ui.SelectedId(grid);
        // Entries with the same performed date are ordered newest id first.
        history.DataSource=Database.Query("SELECT h.id, h.performed_date AS Datum, h.status AS Status, h.description AS Opis, h.cost AS Trošak, s.name AS Dobavljač, h.work_order_id AS 'Radni nalog', h.document_path AS Dokument, h.user_name AS Korisnik FROM maintenance_history h LEFT JOIN suppliers s ON s.id=h.supplier_id WHERE h.maintenance_plan_id=$id ORDER BY h.performed_date DESC, h.id DESC",new SqliteParameter("$id",id));
        Ui.HideId(history);
    }
    private void Edit(long id=0)
    {
        using var f=new MaintenanceForm(id);
        if(Ui.ShowDialogCentered(f,FindForm())==DialogResult.OK)RefreshData();
    }
    private void Perform()
    {
        // An id of 0 is treated as no selection.
        long id=Ui.SelectedId(grid);if(id==0)return;
        using var f=new MaintenanceExecutionForm(id);
        if(Ui.ShowDialogCentered(f,FindForm())==DialogResult.OK)RefreshData();
    }
    private void CreateWorkOrder()
    {
        long id=Ui.SelectedId(grid);if(id==0)return;
        DataTable plan=Database.Query("SELECT building_id,title,category,notes FROM maintenance_plans WHERE id=$id",new SqliteParameter("$id",id));
        if(plan.Rows.Count==0)return;
        DataRow p=plan.Rows[0];
        // The request copies the plan's building, category, title and notes, with fixed priority
        // 'Normalan' and status 'Novo'. Execute's return value is used as its id.
        long wo=Database.Execute("INSERT INTO service_requests(building_id,reported_at,category,priority,status,title,description,reported_by) VALUES($b,date('now'),$c,'Normalan','Novo',$t,$d,$u)",new SqliteParameter("$b",p["building_id"]),new SqliteParameter("$c",p["category"]),new SqliteParameter("$t",p["title"]),new SqliteParameter("$d",p["notes"]),new SqliteParameter("$u",Session.UserName));
        // This history row links the plan to the new request through work_order_id.
        Database.Execute("INSERT INTO maintenance_history(maintenance_plan_id,performed_date,status,description,work_order_id,user_name) VALUES($m,date('now'),'Radni nalog kreiran','Kreiran radni nalog',$w,$u)",new SqliteParameter("$m",id),new SqliteParameter("$w",wo),new SqliteParameter("$u",Session.UserName));
        MessageBox.Show($"Kreiran radni nalog #{wo}.");RefreshData();
    }
    /// <summary>
    /// The plan is deleted only after confirmation, and the audit entry is written afterwards.
    /// </summary>
    private void Delete(){long id=Ui.SelectedId(grid);if(id>0&&Ui.ConfirmDelete()){Database.Execute("DELETE FROM maintenance_plans WHERE id=$id",new SqliteParameter("$id",id));Database.Audit("DELETE","maintenance_plans",id,"Obrisan plan održavanja");RefreshData();}}
}
