/*
 * Lists units whose total charges exceed their non-reversed payments, either for all buildings or
 * for one, and offers a PDF reminder for the selected unit and a CSV export of the list.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using eZajednica.Data;
using eZajednica.Reports;
namespace eZajednica.Forms;
internal sealed class RemindersPanel : UserControl
{
 private readonly DataGridView grid=Ui.Grid();private readonly ComboBox building=Ui.Combo();
 /// <summary>
 /// The 0 'Sve zgrade' row means all buildings. ORDER BY id places it ahead of buildings with
 /// positive ids.
 /// </summary>
 public RemindersPanel(){var tp=Ui.Toolbar(new Label{Text="Zgrada",AutoSize=true,Padding=new Padding(0,10,0,0)},building,Ui.Button("Prikaži dužnike",(_,_)=>LoadData(),140,false),Ui.Button("PDF opomena",Pdf,130),Ui.Button("Izvoz CSV",Csv,110,false));Controls.Add(grid);Controls.Add(tp);var b=Database.Query("SELECT 0 id,'Sve zgrade' name UNION ALL SELECT id,name FROM buildings WHERE is_active=1 ORDER BY id");building.DisplayMember="name";building.ValueMember="id";building.DataSource=b;LoadData();}
 /// <summary>
 /// Dug is total charges minus non-reversed payments, rounded to 2 places; charges of 150 and
 /// payments of 100 give 50. Only units with a positive difference are listed. $id=0 turns off the
 /// building filter.
 /// </summary>
 private void LoadData(){long b=Convert.ToInt64(building.SelectedValue??0);grid.DataSource=Database.Query("SELECT u.id,b.name AS Zgrada,u.type||' '||u.number AS Deo,COALESCE(p.full_name,'') AS Vlasnik,COALESCE(p.email,'') AS Email,ROUND(COALESCE(c.z,0)-COALESCE(pay.u,0),2) AS Dug FROM units u JOIN buildings b ON b.id=u.building_id LEFT JOIN (SELECT unit_id,SUM(amount) z FROM charges GROUP BY unit_id)c ON c.unit_id=u.id LEFT JOIN (SELECT unit_id,SUM(amount) u FROM payments WHERE is_reversed=0 GROUP BY unit_id)pay ON pay.unit_id=u.id LEFT JOIN ownerships o ON o.unit_id=u.id AND o.is_primary=1 AND o.valid_to IS NULL LEFT JOIN persons p ON p.id=o.person_id WHERE ($id=0 OR u.building_id=$id) AND COALESCE(c.z,0)-COALESCE(pay.u,0)>0 ORDER BY Dug DESC",new Microsoft.Data.Sqlite.SqliteParameter("$id",b));Ui.HideId(grid);}
 /// <summary>
 /// Uses the selected unit's id; the suggested file name includes that id and today's date.
 /// </summary>
 private void Pdf(object? s,EventArgs e){long id=Ui.SelectedId(grid);if(id==0)return;using var sfd=new SaveFileDialog{Filter="PDF dokument|*.pdf",FileName=$"Opomena_{id}_{DateTime.Now:yyyyMMdd}.pdf"};if(sfd.ShowDialog()==DialogResult.OK){try{PdfReportService.CreateReminder(id,sfd.FileName);MessageBox.Show("PDF je kreiran.");}catch(Exception ex){Ui.Error(ex);}}}
 private void Csv(object? s, EventArgs e)
    {
        if (grid.DataSource is not DataTable dt)
            return;

        using var sfd = new SaveFileDialog
        {
            Filter = "CSV|*.csv",
            FileName = "Duznici.csv"
        };

        if (sfd.ShowDialog() != DialogResult.OK)
            return;

        // The hidden id column is left out of the export.
        var columns = dt.Columns
            .Cast<DataColumn>()
            .Where(c => c.ColumnName != "id")
            .ToArray();

        var header = string.Join(
            ";",
            columns.Select(c => c.ColumnName));

        // The header comes first, and semicolons inside values are replaced with commas so they do
        // not split fields.
        var lines = new[] { header }.Concat(
            dt.AsEnumerable().Select(r =>
                string.Join(
                    ";",
                    columns.Select(c =>
                        r[c]?.ToString()?.Replace(";", ",") ?? ""))));

        try { File.WriteAllLines(
            sfd.FileName,
            lines,
            System.Text.Encoding.UTF8); }
        catch (Exception ex) { Ui.Error(ex); }
    }
}
