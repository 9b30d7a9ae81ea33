/*
 * Shows a WinForms panel listing active buildings with their charged, paid and outstanding totals,
 * with the units of the chosen building listed underneath. Typing in the search box reruns the
 * building query. A change of the current building row reloads the unit grid and sets
 * selectedBuildingId, which RefreshAll reads to restore the selection after a reload.
 * LoadBuildings also keeps a copy of its result in currentBuildings, and print and every export
 * take their rows from that copy rather than from the grid. Double-clicking a unit, or the toolbar
 * button, passes the unit's building and unit ids to the callback given to the constructor.
 */
using eZajednica.Data;
using eZajednica.Reports;
using Microsoft.Data.Sqlite;
using System.Data;

namespace eZajednica.Forms;

internal sealed class BuildingFinancialOverviewPanel : UserControl
{
    /// <summary>
    /// Called as (building id, unit id), in that order, by OpenSelectedUnit.
    /// </summary>
    readonly Action<long, long> openUnitLedger;
    /// <summary>
    /// Zero means no building is selected; LoadUnits sets it, and LoadBuildings resets it when the
    /// filter matches nothing.
    /// </summary>
    long selectedBuildingId;
    readonly TextBox search = Ui.TextBox(260);
    readonly DataGridView buildings = Ui.Grid();
    readonly DataGridView units = Ui.Grid();
    readonly Label selectedBuilding = new()
    {
        Dock = DockStyle.Top,
        Height = 34,
        Padding = new Padding(10, 8, 10, 0),
        Font = new("Segoe UI", 10, FontStyle.Bold),
        ForeColor = Ui.Navy,
        Text = "Posebni delovi"
    };
    readonly Label totalDebit = SummaryLabel();
    readonly Label totalCredit = SummaryLabel();
    readonly Label totalBalance = SummaryLabel();
    /// <summary>
    /// Copy of the last building query, so reports stay independent of the grid binding.
    /// </summary>
    DataTable currentBuildings = new();

    public BuildingFinancialOverviewPanel(Action<long, long> openUnitLedger)
    {
        this.openUnitLedger = openUnitLedger;
        BackColor = Ui.Light;
        search.PlaceholderText = "Pretraga po nazivu, adresi ili gradu";
        search.TextChanged += (_, _) => LoadBuildings();
        buildings.SelectionChanged += (_, _) => LoadUnits();
        // A header double-click reports RowIndex -1 and is ignored.
        buildings.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) LoadUnits(); };
        units.CellDoubleClick += (_, _) => OpenSelectedUnit();

        var toolbar = Ui.Toolbar(
            new Label { Text = "Finansijsko stanje svih zgrada", AutoSize = true, Font = new("Segoe UI", 12, FontStyle.Bold), ForeColor = Ui.Navy, Padding = new(0, 7, 14, 0) },
            search,
            Ui.Button("Osveži", (_, _) => RefreshAll(), 92),
            Ui.Button("Otvori karticu", (_, _) => OpenSelectedUnit(), 132, true),
            Ui.Button("Štampa", (_, _) => PrintOverview(), 92),
            Ui.Button("Word", (_, _) => ExportWord(), 88),
            Ui.Button("Excel", (_, _) => ExportExcel(), 88),
            Ui.Button("PDF", (_, _) => ExportPdf(), 78),
            Ui.Button("CSV", (_, _) => ExportCsv(), 78)
        );

        var summary = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 94,
            MinimumSize = new(0, 94),
            ColumnCount = 3,
            RowCount = 1,
            Padding = new(8, 7, 8, 7),
            BackColor = Ui.Light,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize
        };
        // Three equal columns, one per summary card.
        for (var i = 0; i < 3; i++) summary.ColumnStyles.Add(new(SizeType.Percent, 33.333F));
        summary.RowStyles.Add(new(SizeType.Percent, 100));
        summary.Controls.Add(SummaryCard("UKUPNO DUGUJE", totalDebit), 0, 0);
        summary.Controls.Add(SummaryCard("UKUPNO POTRAŽUJE", totalCredit), 1, 0);
        summary.Controls.Add(SummaryCard("UKUPAN SALDO", totalBalance), 2, 0);

        var buildingPanel = PanelWithTitle("Pregled po zgradama", buildings);
        var unitPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(8) };
        unitPanel.Controls.Add(units);
        unitPanel.Controls.Add(selectedBuilding);
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 260,
            Panel1MinSize = 150,
            Panel2MinSize = 120,
            BackColor = Ui.Light,
            FixedPanel = FixedPanel.None
        };
        // Keeps the upper pane at about 55% of the height, clamped so both minimum pane sizes
        // still fit; e.g. a height of 600 gives 330, inside the bounds 150 to
        // 600-120-SplitterWidth. Heights under 290 leave the splitter where it is.
        split.SizeChanged += (_, _) =>
        {
            if (split.Height < 290) return;
            var distance = Math.Clamp((int)(split.Height * 0.55), split.Panel1MinSize, Math.Max(split.Panel1MinSize, split.Height - split.Panel2MinSize - split.SplitterWidth));
            if (split.SplitterDistance != distance) split.SplitterDistance = distance;
        };
        split.Panel1.Controls.Add(buildingPanel);
        split.Panel2.Controls.Add(unitPanel);

        // The fill control is added first and the top-docked ones after it, so the split takes
        // only the space left; the toolbar, added last, sits at the very top with the summary
        // below it.
        Controls.Add(split);
        Controls.Add(summary);
        Controls.Add(toolbar);
        LoadBuildings();
    }

    static Label SummaryLabel() => new()
    {
        Dock = DockStyle.Fill,
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new("Segoe UI", 13, FontStyle.Bold),
        ForeColor = Ui.Navy,
        Padding = new(6, 0, 6, 0)
    };

    static Control SummaryCard(string title, Label value)
    {
        var p = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new(5), Padding = new(12, 7, 12, 7), ColumnCount = 1, RowCount = 2, GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
        p.RowStyles.Add(new(SizeType.Absolute, 24));
        p.RowStyles.Add(new(SizeType.Percent, 100));
        p.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.BottomLeft, Font = new("Segoe UI", 8, FontStyle.Bold), ForeColor = Color.DimGray }, 0, 0);
        p.Controls.Add(value, 0, 1);
        return p;
    }

    static Control PanelWithTitle(string title, Control content)
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(8) };
        content.Dock = DockStyle.Fill;
        p.Controls.Add(content);
        p.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 34, Padding = new(2, 7, 0, 0), Font = new("Segoe UI", 10, FontStyle.Bold), ForeColor = Ui.Navy });
        return p;
    }

    /// <summary>
    /// The id is saved first because reloading can move the current row, and LoadUnits then
    /// overwrites selectedBuildingId.
    /// </summary>
    void RefreshAll()
    {
        var id = selectedBuildingId;
        LoadBuildings();
        if (id > 0) SelectBuilding(id);
    }

    void LoadBuildings()
    {
        // An empty query makes $q='' true, so every active building is listed; otherwise name,
        // address or city must contain the text.
        var q = search.Text.Trim();
        // Balance is charges whose status is not 'Stornirano' (a null status still counts) minus
        // payments not reversed, rounded to two decimals.
        const string balanceSql =
            "ROUND(COALESCE((SELECT SUM(c.amount) FROM charges c WHERE c.building_id=b.id AND COALESCE(c.status,'')<>'Stornirano'),0)-" +
            "COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.building_id=b.id AND p.is_reversed=0),0),2)";
        // Positive balances come first, then zero, then negative, each group by absolute size
        // descending, then by name; e.g. balances 50, -200, 0, 300 come out as 300, 50, 0, -200.
        var data = Database.Query($@"SELECT b.id,b.name AS Zgrada,b.address AS Adresa,b.city AS Grad,
            ROUND(COALESCE((SELECT SUM(c.amount) FROM charges c WHERE c.building_id=b.id AND COALESCE(c.status,'')<>'Stornirano'),0),2) AS Duguje,
            ROUND(COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.building_id=b.id AND p.is_reversed=0),0),2) AS Potrazuje,
            {balanceSql} AS Saldo
            FROM buildings b WHERE b.is_active=1 AND ($q='' OR b.name LIKE $like OR COALESCE(b.address,'') LIKE $like OR COALESCE(b.city,'') LIKE $like)
            ORDER BY CASE WHEN Saldo>0 THEN 0 WHEN Saldo<0 THEN 2 ELSE 1 END,ABS(Saldo) DESC,b.name",
            new SqliteParameter("$q", q), new SqliteParameter("$like", $"%{q}%"));
        currentBuildings = data.Copy();
        buildings.DataSource = data;
        Ui.HideId(buildings);
        FormatMoney(buildings, "Duguje", "Potrazuje", "Saldo");
        // Totals add the already rounded per-building values, so the cards match the sum of the
        // listed rows.
        decimal debit = 0, credit = 0;
        foreach (DataRow row in data.Rows)
        {
            debit += Convert.ToDecimal(row["Duguje"]);
            credit += Convert.ToDecimal(row["Potrazuje"]);
        }
        // The sign of the balance picks the colour; e.g. 1200.50 charged and 1000 paid gives
        // 200.50, a positive balance.
        var balance = debit - credit;
        totalDebit.Text = $"{debit:N2} RSD";
        totalCredit.Text = $"{credit:N2} RSD";
        totalBalance.Text = $"{balance:N2} RSD";
        totalBalance.ForeColor = balance > 0 ? Ui.Red : balance < 0 ? Ui.Green : Ui.Navy;
        // With no rows there is no current row to trigger LoadUnits, so the unit grid and caption
        // are cleared here.
        if (data.Rows.Count == 0)
        {
            selectedBuildingId = 0;
            units.DataSource = null;
            selectedBuilding.Text = "Nema zgrada za izabrani kriterijum";
        }
    }

    void LoadUnits()
    {
        // Covers the case where the building grid is not bound or has no row.
        if (buildings.CurrentRow == null || !buildings.Columns.Contains("id"))
        {
            selectedBuildingId = 0;
            units.DataSource = null;
            return;
        }
        selectedBuildingId = Convert.ToInt64(buildings.CurrentRow.Cells["id"].Value);
        var name = Convert.ToString(buildings.CurrentRow.Cells["Zgrada"].Value) ?? "";
        selectedBuilding.Text = $"Posebni delovi — {name}";
        // Same balance rule as for buildings, but summed per unit.
        const string balanceSql =
            "ROUND(COALESCE((SELECT SUM(c.amount) FROM charges c WHERE c.unit_id=u.id AND COALESCE(c.status,'')<>'Stornirano'),0)-" +
            "COALESCE((SELECT SUM(py.amount) FROM payments py WHERE py.unit_id=u.id AND py.is_reversed=0),0),2)";
        // The subquery picks at most one open ownership per unit (no valid_to), preferring the
        // primary one, then the highest id, so the join never repeats a unit; a unit with no such
        // ownership shows the placeholder owner text. Only units with status 'Aktivan' are listed.
        var data = Database.Query($@"SELECT u.id,u.building_id,u.type AS Tip,u.number AS [Poseban deo],COALESCE(p.full_name,'Nije evidentiran') AS Vlasnik,
            ROUND(COALESCE((SELECT SUM(c.amount) FROM charges c WHERE c.unit_id=u.id AND COALESCE(c.status,'')<>'Stornirano'),0),2) AS Duguje,
            ROUND(COALESCE((SELECT SUM(py.amount) FROM payments py WHERE py.unit_id=u.id AND py.is_reversed=0),0),2) AS Potrazuje,
            {balanceSql} AS Saldo
            FROM units u LEFT JOIN ownerships o ON o.id=(SELECT o2.id FROM ownerships o2 WHERE o2.unit_id=u.id AND o2.valid_to IS NULL ORDER BY o2.is_primary DESC,o2.id DESC LIMIT 1)
            LEFT JOIN persons p ON p.id=o.person_id WHERE u.building_id=$b AND u.status='Aktivan'
            ORDER BY CASE WHEN Saldo>0 THEN 0 WHEN Saldo<0 THEN 2 ELSE 1 END,ABS(Saldo) DESC,u.type,u.number",
            new SqliteParameter("$b", selectedBuildingId));
        units.DataSource = data;
        Ui.HideId(units);
        // building_id stays in the grid, hidden, because OpenSelectedUnit reads it from the row.
        if (units.Columns.Contains("building_id")) units.Columns["building_id"]!.Visible = false;
        FormatMoney(units, "Duguje", "Potrazuje", "Saldo");
    }

    /// <summary>
    /// Columns that are not in the grid are skipped; the rest show two decimals, right-aligned.
    /// </summary>
    static void FormatMoney(DataGridView grid, params string[] columns)
    {
        foreach (var c in columns)
        {
            if (!grid.Columns.Contains(c)) continue;
            grid.Columns[c]!.DefaultCellStyle.Format = "N2";
            grid.Columns[c]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
    }

    string ReportSubtitle()
    {
        // Reuses the summary card texts, so the subtitle shows the totals from the last load.
        var filter = string.IsNullOrWhiteSpace(search.Text) ? "Sve aktivne zgrade" : $"Filter: {search.Text.Trim()}";
        return $"{filter} • Duguje: {totalDebit.Text} • Potražuje: {totalCredit.Text} • Saldo: {totalBalance.Text} • Datum: {DateTime.Now:dd.MM.yyyy.}";
    }

    /// <summary>
    /// Reports take the snapshot minus its id columns, so they follow the last query's filter and
    /// order.
    /// </summary>
    DataTable ExportTable() => TableExportService.WithoutTechnicalColumns(currentBuildings, "id", "building_id");

    void PrintOverview()
    {
        // Any failure while building the preview is shown as a message instead of being thrown.
        try { PrintReportService.ShowPreview(FindForm(), "Finansijsko stanje svih zgrada", ReportSubtitle(), ExportTable()); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Štampa", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    void ExportPdf()
    {
        using var d = new SaveFileDialog { Filter = "PDF dokument (*.pdf)|*.pdf", FileName = $"Finansijsko_stanje_zgrada_{DateTime.Now:yyyyMMdd}.pdf" };
        var owner = FindForm();
        // The dialog is tied to the parent form when there is one; a cancelled dialog ends the
        // export with no file written.
        if ((owner == null ? d.ShowDialog() : d.ShowDialog(owner)) != DialogResult.OK) return;
        try { PdfReportService.CreateTableReport("Finansijsko stanje svih zgrada", ReportSubtitle(), ExportTable(), d.FileName); TableExportService.ShowSaved(d.FileName); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "PDF izvoz", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    void ExportCsv() => ExportFile("CSV dokument (*.csv)|*.csv", "csv", TableExportService.ExportCsv);
    void ExportWord() => ExportFile("Word dokument (*.doc)|*.doc", "doc", TableExportService.ExportWord);
    void ExportExcel() => ExportFile("Excel dokument (*.xls)|*.xls", "xls", TableExportService.ExportExcel);

    /// <summary>
    /// The exporter is given the table, title, subtitle and chosen path in that order, and the
    /// saved-file notice runs only if it returns without an exception.
    /// </summary>
    void ExportFile(string filter, string extension, Action<DataTable, string, string, string> exporter)
    {
        using var d = new SaveFileDialog { Filter = filter, FileName = $"Finansijsko_stanje_zgrada_{DateTime.Now:yyyyMMdd}.{extension}" };
        var owner = FindForm();
        if ((owner == null ? d.ShowDialog() : d.ShowDialog(owner)) != DialogResult.OK) return;
        try { exporter(ExportTable(), "Finansijsko stanje svih zgrada", ReportSubtitle(), d.FileName); TableExportService.ShowSaved(d.FileName); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Izvoz izveštaja", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    void OpenSelectedUnit()
    {
        // With no unit row selected nothing is opened.
        if (units.CurrentRow == null) return;
        openUnitLedger(Convert.ToInt64(units.CurrentRow.Cells["building_id"].Value), Convert.ToInt64(units.CurrentRow.Cells["id"].Value));
    }

    /// <summary>
    /// If the id is no longer listed, for example because the filter excludes it, the selection is
    /// left as the reload set it.
    /// </summary>
    void SelectBuilding(long id)
    {
        foreach (DataGridViewRow row in buildings.Rows)
        {
            if (Convert.ToInt64(row.Cells["id"].Value) != id) continue;
            row.Selected = true;
            // CurrentCell must be a visible cell, so the first visible one in the row is used.
            buildings.CurrentCell = row.Cells.Cast<DataGridViewCell>().First(c => c.Visible);
            break;
        }
    }
}
