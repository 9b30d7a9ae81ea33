/*
 * Two views over buildings and their units. BuildingCenterView lists active buildings matching a
 * search term; selecting one reloads a units tab and an owners tab, and its editor dialogs reload
 * the grids when they return OK. It can open focused on a building, a unit or a person: it
 * resolves the building first and selects rows only after the first load has bound the data.
 * UnitsView lists the units of one building chosen in a combo and reuses the same Units query.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using eZajednica.Data;
namespace eZajednica.Forms;
public sealed class BuildingCenterView:UserControl{
    readonly DataGridView buildings=Ui.Grid(),units=Ui.Grid(),owners=Ui.Grid();readonly TextBox search=Ui.TextBox(240);readonly TabControl tabs=new(){Dock=DockStyle.Fill};
    /// <summary>
    /// An ownership counts as current when valid_to is NULL, empty, or today or later. The
    /// comparison is on text, so it only orders correctly for yyyy-MM-dd values.
    /// </summary>
    const string ActiveOwnership="(o.valid_to IS NULL OR o.valid_to='' OR o.valid_to>=date('now'))";
    /// <summary>
    /// No entity: b stays null and becomes 0 in Select, which matches no row, so the grid's own
    /// default selection is kept.
    /// </summary>
    public BuildingCenterView():this(null,"",0){}
    public BuildingCenterView(long buildingId):this(buildingId,"building",buildingId){}
    /// <summary>
    /// entity is "building", "unit", "person" or empty, and entityId is the id in that table.
    /// </summary>
    public BuildingCenterView(long? buildingId,string entity,long entityId){
        var bar=Ui.Toolbar(new Label{Text="Pretraga",AutoSize=true,Padding=new Padding(0,10,0,0)},search,
            Ui.Button("Pretraži",(_,_)=>LoadBuildings(),110),
            Ui.Button("Nova zgrada",(_,_)=>NewBuilding(),120,true),
            Ui.Button("Izmeni zgradu",(_,_)=>EditBuilding(),130),
            Ui.Button("Novi poseban deo",(_,_)=>EditUnit(0),150),
            Ui.Button("Izmeni poseban deo",(_,_)=>EditUnit(Ui.SelectedId(units)),160));
        tabs.TabPages.Add(new TabPage("Posebni delovi"){Controls={units}});tabs.TabPages.Add(new TabPage("Vlasnici"){Controls={owners}});
        var split=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1};split.RowStyles.Add(new RowStyle(SizeType.Percent,40));split.RowStyles.Add(new RowStyle(SizeType.Percent,60));
        split.Controls.Add(buildings,0,0);split.Controls.Add(tabs,0,1);Controls.Add(split);Controls.Add(bar);
        buildings.SelectionChanged+=(_,_)=>LoadDetails();buildings.CellDoubleClick+=(_,_)=>EditBuilding();units.CellDoubleClick+=(_,_)=>EditUnit(Ui.SelectedId(units));
        // For a unit, the building is looked up from units. For a person, the ActiveOwnership
        // expression yields 1 or 0, so DESC puts current ownerships first, then the newest
        // valid_from, and the first building wins. In every other case buildingId is used.
        var b=entity=="unit"?Database.Scalar("SELECT building_id FROM units WHERE id=$id",new SqliteParameter("$id",entityId))
            :entity=="person"?Database.Scalar("SELECT u.building_id FROM ownerships o JOIN units u ON u.id=o.unit_id WHERE o.person_id=$id ORDER BY "+ActiveOwnership+" DESC,o.valid_from DESC LIMIT 1",new SqliteParameter("$id",entityId)):buildingId;
        // BeginInvoke defers selection until the grids are bound. Selecting the building raises
        // SelectionChanged, which runs LoadDetails, so the units and owners grids already belong
        // to that building before the unit or person row is selected. The person case also
        // switches to the Vlasnici tab.
        Load+=(_,_)=>{LoadBuildings();if(entity=="person")tabs.SelectedIndex=1;BeginInvoke(new Action(()=>{Select(buildings,Convert.ToInt64(b??0));if(entity=="unit")Select(units,entityId);if(entity=="person")Select(owners,entityId);}));};
    }
    /// <summary>
    /// Shared with UnitsView. The Vlasnik column joins the names of current owners with ", ", and
    /// the LEFT JOIN keeps units that have no entrance.
    /// </summary>
    internal static DataTable Units(long buildingId)=>Database.Query("SELECT u.id,u.number Broj,u.payment_reference_code 'Poziv na broj',e.label Ulaz,u.floor Sprat,u.type Tip,u.area 'Površina m²',u.ownership_share 'Udeo %',u.status Status,(SELECT group_concat(p.full_name,', ') FROM ownerships o JOIN persons p ON p.id=o.person_id WHERE o.unit_id=u.id AND "+ActiveOwnership+") Vlasnik FROM units u LEFT JOIN entrances e ON e.id=u.entrance_id WHERE u.building_id=$b ORDER BY u.number",new SqliteParameter("$b",buildingId));
    /// <summary>
    /// Matches on the hidden id column and sets CurrentCell to column 1, because WinForms throws
    /// when the current cell is set to an invisible cell. If no row matches, the selection is left
    /// unchanged.
    /// </summary>
    static void Select(DataGridView g,long id){foreach(DataGridViewRow r in g.Rows)if(Convert.ToInt64(r.Cells["id"].Value)==id){g.CurrentCell=r.Cells[1];return;}}
    /// <summary>
    /// An empty search becomes "%%", which matches every non-NULL name, address or city.
    /// LoadDetails then refreshes both tabs for the current row.
    /// </summary>
    void LoadBuildings(){buildings.DataSource=Database.Query("SELECT id,name Naziv,address Adresa,city Grad,manager_name Upravnik,bank_account 'Tekući račun',contract_to 'Ugovor do' FROM buildings WHERE is_active=1 AND (name LIKE $q OR address LIKE $q OR city LIKE $q) ORDER BY name",new SqliteParameter("$q","%"+search.Text.Trim()+"%"));Ui.HideId(buildings);LoadDetails();}
    void LoadDetails(){long b=Ui.SelectedId(buildings);units.DataSource=Units(b);Ui.HideId(units);
        // Grouping by person shows each current owner once, with all of their units in this
        // building joined into one column.
        owners.DataSource=Database.Query("SELECT p.id,p.full_name 'Ime i prezime',group_concat(u.number,', ') 'Posebni delovi',p.phone Telefon,p.email Email,p.delivery_method 'Način dostave' FROM ownerships o JOIN units u ON u.id=o.unit_id JOIN persons p ON p.id=o.person_id WHERE u.building_id=$b AND "+ActiveOwnership+" GROUP BY p.id ORDER BY p.full_name",new SqliteParameter("$b",b));Ui.HideId(owners);}
    /// <summary>
    /// CanAddBuilding shows its own warning, so a refusal just returns here.
    /// </summary>
    void NewBuilding(){if(!Licensing.LicensePolicy.CanAddBuilding(FindForm()!))return;using var f=new NewBuildingWizardForm();if(Ui.ShowDialogCentered(f,FindForm())==DialogResult.OK)LoadBuildings();}
    /// <summary>
    /// Reloading rebinds the grid, so the edited building is selected again afterwards.
    /// </summary>
    void EditBuilding(){long id=Ui.SelectedId(buildings);if(id==0)return;using var f=new BuildingEditorForm(id);if(Ui.ShowDialogCentered(f,FindForm())!=DialogResult.OK)return;LoadBuildings();Select(buildings,id);}
    /// <summary>
    /// An id of 0 opens UnitForm for a new unit in the selected building.
    /// </summary>
    void EditUnit(long id){long b=Ui.SelectedId(buildings);if(b==0)return;using var f=new UnitForm(b,id);if(Ui.ShowDialogCentered(f,FindForm())==DialogResult.OK)LoadDetails();}
}
public sealed class UnitsView:UserControl{
    readonly ComboBox building=Ui.Combo([]);readonly DataGridView grid=Ui.Grid();
    /// <summary>
    /// Before the combo is bound, SelectedValue is null, which maps to 0.
    /// </summary>
    long BuildingId=>Convert.ToInt64(building.SelectedValue??0);
    public UnitsView(){building.Width=280;
        Controls.Add(grid);Controls.Add(Ui.Toolbar(new Label{Text="Zgrada",AutoSize=true,Padding=new Padding(0,10,3,0)},building,Ui.Button("Novi poseban deo",(_,_)=>Edit(0),150,true),Ui.Button("Izmeni",(_,_)=>Edit(Ui.SelectedId(grid)),110),Ui.Button("Osveži",(_,_)=>LoadData(),110)));
        // DisplayMember and ValueMember are set before DataSource. The change handler is attached
        // after binding, and LoadData is then called once explicitly.
        building.DisplayMember="name";building.ValueMember="id";building.DataSource=Database.Query("SELECT id,name FROM buildings WHERE is_active=1 ORDER BY name");
        building.SelectedIndexChanged+=(_,_)=>LoadData();grid.CellDoubleClick+=(_,_)=>Edit(Ui.SelectedId(grid));LoadData();}
    void LoadData(){grid.DataSource=BuildingCenterView.Units(BuildingId);Ui.HideId(grid);}
    /// <summary>
    /// Without a selected building nothing opens.
    /// </summary>
    void Edit(long id){if(BuildingId==0)return;using var f=new UnitForm(BuildingId,id);if(Ui.ShowDialogCentered(f,FindForm())==DialogResult.OK)LoadData();}
}
