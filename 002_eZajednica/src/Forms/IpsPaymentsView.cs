/*
 * A Windows Forms view for building IPS payment QR codes from stored charges. The user picks a
 * building, then a unit, then a charge from cascading lookups. Generate reads that charge, builds
 * the payment payload and shows it as a QR image. The PNG bytes are kept in current, which is
 * cleared whenever the charge or charge list changes, so the save actions regenerate before
 * writing.
 */
using eZajednica.Data;using eZajednica.Services;using QuestPDF.Fluent;
namespace eZajednica.Forms;
public sealed class IpsPaymentsView:UserControl{
 /// <summary>
 /// Holds the PNG bytes of the last generated QR, or null when none matches the selected charge.
 /// </summary>
 readonly SearchLookup building=new(),unit=new(),charge=new();byte[]? current;
 readonly PictureBox qr=new(){SizeMode=PictureBoxSizeMode.CenterImage,Dock=DockStyle.Fill,BackColor=Color.White};
 readonly TextBox payload=Ui.TextBox(120,true);
 readonly Label info=new(){Dock=DockStyle.Top,Height=65,Padding=new(8),Font=new("Segoe UI",10,FontStyle.Bold)};
 public IpsPaymentsView(){
  var form=Ui.FormTable();Ui.Row(form,"Zgrada",building);Ui.Row(form,"Poseban deo",unit);Ui.Row(form,"Zaduženje",charge);Ui.Row(form,"IPS sadržaj",payload);
  var bar=Ui.Toolbar(Ui.Button("Generiši QR",(_,_)=>Generate(),130,true),Ui.Button("Sačuvaj PNG",(_,_)=>SavePng(),120,false),Ui.Button("Izvezi PDF",(_,_)=>SavePdf(),120,false));
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45));
  var right=new Panel{Dock=DockStyle.Fill,Padding=new(20)};right.Controls.Add(qr);right.Controls.Add(info);layout.Controls.Add(form,0,0);layout.Controls.Add(right,1,0);
  Controls.Add(layout);Controls.Add(bar);Controls.Add(Ui.Title("IPS QR uplatnice"));
  // Each selection change cascades: building reloads units, which reloads charges. The explicit
  // LoadUnits call fills the lists for the initially bound building.
  building.Bind(Database.Query("SELECT id,name||' • '||address display FROM buildings WHERE is_active=1 ORDER BY name"),"id","display");building.SelectionChanged+=(_,_)=>LoadUnits();unit.SelectionChanged+=(_,_)=>LoadCharges();charge.SelectionChanged+=(_,_)=>current=null;LoadUnits();
 }
 void LoadUnits(){unit.Bind(Database.Query("SELECT id,number||' • '||type display FROM units WHERE building_id=$b ORDER BY number",new Microsoft.Data.Sqlite.SqliteParameter("$b",building.SelectedId)),"id","display");LoadCharges();}
 /// <summary>
 /// current is cleared here because the charge list is replaced, and any earlier QR may belong to a
 /// different charge.
 /// </summary>
 void LoadCharges(){current=null;charge.Bind(Database.Query("SELECT id,category||' • '||printf('%.2f',amount)||' RSD • '||charge_date display FROM charges WHERE unit_id=$u ORDER BY charge_date DESC",new Microsoft.Data.Sqlite.SqliteParameter("$u",unit.SelectedId)),"id","display");}
 void Generate(){
  var t=Database.Query("SELECT c.amount,c.reference_no,c.description,u.number,b.name,b.bank_account FROM charges c JOIN units u ON u.id=c.unit_id JOIN buildings b ON b.id=c.building_id WHERE c.id=$id",new Microsoft.Data.Sqlite.SqliteParameter("$id",charge.SelectedId));
  // Settings are read with the building's own account and name passed as defaults.
  if(t.Rows.Count==0){MessageBox.Show("Izaberite zaduženje.");return;}var r=t.Rows[0];var account=SystemSettingsService.Get("payment_account",Convert.ToString(r["bank_account"])??"");var recipient=SystemSettingsService.Get("payment_recipient",Convert.ToString(r["name"])??"");
  if(string.IsNullOrWhiteSpace(account)){MessageBox.Show("Račun primaoca nije podešen.");return;}
  payload.Text=IpsService.BuildPayload(account,recipient,Convert.ToDecimal(r["amount"]),Convert.ToString(r["description"])??SystemSettingsService.Get("payment_purpose",""),Convert.ToString(r["reference_no"])??"",SystemSettingsService.Get("payment_model","97"),SystemSettingsService.Get("payment_code","289"));
  // The decoded image is copied into a new Bitmap so the memory stream can be disposed right away.
  // The previous image is disposed before it is replaced.
  current=IpsService.GeneratePng(payload.Text,12);using var ms=new MemoryStream(current);using var img=Image.FromStream(ms);qr.Image?.Dispose();qr.Image=new Bitmap(img);info.Text=$"{r["name"]} / {r["number"]}\nIznos: {Convert.ToDecimal(r["amount"]):N2} RSD • Poziv: {r["reference_no"]}";
 }
 /// <summary>
 /// The second null check covers Generate stopping early when no charge is selected or no account
 /// is set.
 /// </summary>
 void SavePng(){if(current==null)Generate();if(current==null)return;using var dlg=new SaveFileDialog{Filter="PNG|*.png",FileName=$"IPS_{building.SelectedId}_{unit.SelectedId}.png"};if(dlg.ShowDialog()==DialogResult.OK)File.WriteAllBytes(dlg.FileName,current);}
 /// <summary>
 /// The bytes are captured in a local so the PDF builder lambda uses this exact QR.
 /// </summary>
 void SavePdf(){if(current==null)Generate();if(current==null)return;using var dlg=new SaveFileDialog{Filter="PDF|*.pdf",FileName=$"IPS_uplatnica_{building.SelectedId}_{unit.SelectedId}.pdf"};if(dlg.ShowDialog()!=DialogResult.OK)return;var bytes=current;
  // Builds one page: a header, the info text, the QR at 240 points wide, and the raw payload in
  // small type.
  Document.Create(c=>c.Page(p=>{p.Margin(35);p.Header().Text("IPS QR uplatnica").FontSize(18).Bold();p.Content().Column(x=>{x.Spacing(10);x.Item().Text(info.Text);x.Item().Width(240).Image(bytes);x.Item().Text(payload.Text).FontSize(8);});p.Footer().AlignCenter().Text(t=>t.Span("eZajednica • TorraNex"));})).GeneratePdf(dlg.FileName);}
}
