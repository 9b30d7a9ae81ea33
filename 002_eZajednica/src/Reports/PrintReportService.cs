/*
 * Builds and shows a print preview of a DataTable report with a title and subtitle. ShowPreview
 * first copies the source into a string-only table without any "id" column, formatting dates and
 * floating-point numbers as text. It then hands that table to a TablePrintSession, which owns the
 * PrintDocument, fonts and formats and lays out pages. The layout repeats a title block and a
 * column header on every page and pages through the rows. Row position and page number live in the
 * session and carry over between PrintPage calls. BeginPrint resets them at the start of each
 * print run.
 */
namespace eZajednica.Reports;

public static class PrintReportService
{
    public static void ShowPreview(System.Windows.Forms.IWin32Window? owner, string title, string subtitle, System.Data.DataTable source)
    {
        // Both checks throw rather than open an empty preview: the first for a table with no
        // columns at all, the second for one whose only column was an "id" column removed below.
        if (source.Columns.Count == 0)
            throw new InvalidOperationException("Izveštaj nema kolone za štampu.");

        var table = CreatePrintableTable(source);
        if (table.Columns.Count == 0)
            throw new InvalidOperationException("Izveštaj nema vidljive kolone za štampu.");

        // The preview is declared after the session, so it is disposed first; the session's
        // document and fonts outlive the dialog that renders them.
        using var session = new TablePrintSession(title, subtitle, table);
        using var preview = new System.Windows.Forms.PrintPreviewDialog
        {
            Document = session.Document,
            Width = 1180,
            Height = 820,
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
            Text = "Pregled štampe – " + title,
            UseAntiAlias = true
        };
        if (owner is null) preview.ShowDialog();
        else preview.ShowDialog(owner);
    }

    /// <summary>
    /// Every target column is typed string, so later width and height measurements see exactly the
    /// formatted text that gets drawn. Columns are matched by name, so a table whose only column is
    /// "Id" in any casing yields zero columns.
    /// </summary>
    private static System.Data.DataTable CreatePrintableTable(System.Data.DataTable source)
    {
        var target = new System.Data.DataTable();
        var columns = source.Columns.Cast<System.Data.DataColumn>()
            .Where(c => !string.Equals(c.ColumnName, "id", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        foreach (var column in columns)
            target.Columns.Add(column.ColumnName, typeof(string));

        foreach (System.Data.DataRow sourceRow in source.Rows)
        {
            var row = target.NewRow();
            foreach (var column in columns)
                row[column.ColumnName] = FormatValue(sourceRow[column], column.ColumnName);
            target.Rows.Add(row);
        }

        return target;
    }

    /// <summary>
    /// Rules apply in order. Null or DBNull gives an empty string. A column whose name contains
    /// "Datum" is reformatted only when the value's text parses as a date; otherwise it falls
    /// through. decimal, double and float get two decimals with group separators in the current
    /// culture, e.g. 1234.5 becomes "1,234.50" under en-US. Integers and everything else use plain
    /// Convert.ToString.
    /// </summary>
    private static string FormatValue(object? value, string column)
    {
        if (value is null || value == DBNull.Value) return string.Empty;

        if (column.Contains("Datum", StringComparison.OrdinalIgnoreCase) && DateTime.TryParse(Convert.ToString(value), out var date))
            return date.ToString("dd.MM.yyyy.");

        if (value is decimal || value is double || value is float)
            return Convert.ToDecimal(value).ToString("N2");

        return Convert.ToString(value) ?? string.Empty;
    }

    /// <summary>
    /// Holds per-run layout state (rowIndex, pageNumber, widths) across the PrintPage callbacks of
    /// one print run. Also owns every GDI+ font and format it creates, releasing them in Dispose.
    /// </summary>
    private sealed class TablePrintSession : IDisposable
    {
        private readonly string title;
        private readonly string subtitle;
        private readonly System.Data.DataTable table;
        private readonly System.Drawing.Font titleFont = new("Segoe UI", 15, System.Drawing.FontStyle.Bold);
        private readonly System.Drawing.Font subtitleFont = new("Segoe UI", 8.5f);
        private readonly System.Drawing.Font headerFont = new("Segoe UI", 8, System.Drawing.FontStyle.Bold);
        private readonly System.Drawing.Font cellFont = new("Segoe UI", 8);
        private readonly System.Drawing.Font footerFont = new("Segoe UI", 7.5f);
        private readonly System.Drawing.StringFormat cellFormat = new()
        {
            Alignment = System.Drawing.StringAlignment.Near,
            LineAlignment = System.Drawing.StringAlignment.Center,
            Trimming = System.Drawing.StringTrimming.EllipsisCharacter,
            FormatFlags = System.Drawing.StringFormatFlags.NoWrap
        };
        private readonly System.Drawing.StringFormat numericFormat = new()
        {
            Alignment = System.Drawing.StringAlignment.Far,
            LineAlignment = System.Drawing.StringAlignment.Center,
            Trimming = System.Drawing.StringTrimming.EllipsisCharacter,
            FormatFlags = System.Drawing.StringFormatFlags.NoWrap
        };
        private readonly System.Drawing.StringFormat centerFormat = new()
        {
            Alignment = System.Drawing.StringAlignment.Center,
            LineAlignment = System.Drawing.StringAlignment.Center,
            Trimming = System.Drawing.StringTrimming.EllipsisCharacter,
            FormatFlags = System.Drawing.StringFormatFlags.NoWrap
        };
        private int rowIndex;
        private int pageNumber;
        /// <summary>
        /// Column widths, computed lazily on the first page of a run and reused, so every page
        /// keeps the same column layout.
        /// </summary>
        private float[] widths = Array.Empty<float>();

        public System.Drawing.Printing.PrintDocument Document { get; } = new();

        public TablePrintSession(string title, string subtitle, System.Data.DataTable table)
        {
            this.title = title;
            this.subtitle = subtitle;
            this.table = table;
            Document.DocumentName = title;
            Document.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(35, 35, 45, 45);
            // The landscape choice is fixed when the session is built, from the column count after
            // "id" removal; six or more columns print landscape.
            Document.DefaultPageSettings.Landscape = table.Columns.Count >= 6;
            Document.BeginPrint += BeginPrint;
            Document.PrintPage += PrintPage;
        }

        /// <summary>
        /// A print run starts here, e.g. the preview render or printing from the preview. Without
        /// this reset a second run would start at the last row and continue the page numbers.
        /// </summary>
        private void BeginPrint(object? sender, System.Drawing.Printing.PrintEventArgs e)
        {
            rowIndex = 0;
            pageNumber = 0;
            widths = Array.Empty<float>();
        }

        private void PrintPage(object? sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            // pageNumber is incremented before the null-Graphics exit, so that page still counts.
            pageNumber++;
            var g = e.Graphics;
            if (g is null)
            {
                e.HasMorePages = false;
                return;
            }
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var area = e.MarginBounds;
            float y = area.Top;

            g.DrawString(title, titleFont, System.Drawing.Brushes.Black, area.Left, y);
            y += titleFont.GetHeight(g) + 5;
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                // The subtitle area is capped at 42 units high; longer wrapped text is clipped to
                // that rectangle.
                var height = Math.Min(42, MeasureWrappedHeight(g, subtitle, subtitleFont, area.Width));
                g.DrawString(subtitle, subtitleFont, System.Drawing.Brushes.DimGray, new System.Drawing.RectangleF(area.Left, y, area.Width, height));
                y += height + 8;
            }

            using (var rule = new System.Drawing.Pen(System.Drawing.Color.FromArgb(190, 200, 210), 1))
                g.DrawLine(rule, area.Left, y, area.Right, y);
            y += 8;

            if (widths.Length == 0)
                widths = CalculateColumnWidths(g, area.Width);

            DrawHeader(g, area.Left, y, 30);
            y += 30;
            // Room for the footer is reserved at the bottom so rows never overlap it.
            var footerHeight = footerFont.GetHeight(g) + 14;
            var bottom = area.Bottom - footerHeight;

            // A row that would cross the reserved footer line is left for the next page; rowIndex
            // is not advanced, so that row opens the next page under a fresh header.
            while (rowIndex < table.Rows.Count)
            {
                var rowHeight = CalculateRowHeight(g, table.Rows[rowIndex]);
                if (y + rowHeight > bottom)
                {
                    e.HasMorePages = true;
                    DrawFooter(g, area);
                    return;
                }
                DrawRow(g, table.Rows[rowIndex], area.Left, y, rowHeight, rowIndex);
                y += rowHeight;
                rowIndex++;
            }

            e.HasMorePages = false;
            DrawFooter(g, area);
        }

        /// <summary>
        /// Each column's natural width is its header width plus 18 padding, raised by up to the
        /// first 150 rows. Any single value counts for at most 260. Name rules then cap compact
        /// columns at 95 and raise wide ones to at least 150, with 55 as the overall minimum. The
        /// widths are then scaled proportionally to fill availableWidth.
        /// </summary>
        private float[] CalculateColumnWidths(System.Drawing.Graphics g, float availableWidth)
        {
            var measured = new float[table.Columns.Count];
            for (var c = 0; c < table.Columns.Count; c++)
            {
                var column = table.Columns[c];
                var width = g.MeasureString(column.ColumnName, headerFont).Width + 18;
                foreach (System.Data.DataRow row in table.Rows.Cast<System.Data.DataRow>().Take(150))
                {
                    var valueWidth = g.MeasureString(Convert.ToString(row[c]) ?? string.Empty, cellFont).Width + 18;
                    width = Math.Max(width, Math.Min(valueWidth, 260));
                }
                if (IsCompactColumn(column.ColumnName)) width = Math.Min(width, 95);
                if (IsWideColumn(column.ColumnName)) width = Math.Max(width, 150);
                measured[c] = Math.Max(55, width);
            }

            var total = measured.Sum();
            // Falls back to equal shares if nothing measured positive.
            if (total <= 0) return Enumerable.Repeat(availableWidth / table.Columns.Count, table.Columns.Count).ToArray();
            var scaled = measured.Select(w => availableWidth * w / total).ToArray();

            // Keep readable minimum widths while preserving horizontal fit.
            for (var i = 0; i < scaled.Length; i++) scaled[i] = Math.Max(48, scaled[i]);
            var scaledTotal = scaled.Sum();
            for (var i = 0; i < scaled.Length; i++) scaled[i] = scaled[i] * availableWidth / scaledTotal;
            return scaled;
        }

        /// <summary>
        /// Row height is the tallest wrapped cell plus 8, measured in column width minus 10 (at
        /// least 20). Each cell's contribution is capped at 46, and the row is never below 24.
        /// Because of the 46 cap, a row always fits on a normal page.
        /// </summary>
        private float CalculateRowHeight(System.Drawing.Graphics g, System.Data.DataRow row)
        {
            float height = 24;
            for (var c = 0; c < table.Columns.Count; c++)
            {
                var value = Convert.ToString(row[c]) ?? string.Empty;
                var cellHeight = MeasureWrappedHeight(g, value, cellFont, Math.Max(20, widths[c] - 10));
                height = Math.Max(height, Math.Min(46, cellHeight + 8));
            }
            return height;
        }

        private void DrawHeader(System.Drawing.Graphics g, float x, float y, float height)
        {
            using var headerBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(229, 235, 242));
            using var gridPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(170, 181, 194));
            for (var c = 0; c < table.Columns.Count; c++)
            {
                var rect = new System.Drawing.RectangleF(x, y, widths[c], height);
                g.FillRectangle(headerBrush, rect);
                g.DrawRectangle(gridPen, rect.X, rect.Y, rect.Width, rect.Height);
                g.DrawString(table.Columns[c].ColumnName, headerFont, System.Drawing.Brushes.Black, Inset(rect, 5, 2), centerFormat);
                x += widths[c];
            }
        }

        private void DrawRow(System.Drawing.Graphics g, System.Data.DataRow row, float x, float y, float height, int index)
        {
            using var alternateBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(248, 250, 252));
            using var gridPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(205, 213, 222));
            for (var c = 0; c < table.Columns.Count; c++)
            {
                var rect = new System.Drawing.RectangleF(x, y, widths[c], height);
                // index is the row's position in the whole table, not on the page, so striping
                // continues unbroken across page breaks.
                if (index % 2 == 1) g.FillRectangle(alternateBrush, rect);
                g.DrawRectangle(gridPen, rect.X, rect.Y, rect.Width, rect.Height);
                // Columns named by IsNumericColumn are right-aligned; all others are left-aligned,
                // and both trim with an ellipsis on one line.
                var format = IsNumericColumn(table.Columns[c].ColumnName) ? numericFormat : cellFormat;
                g.DrawString(Convert.ToString(row[c]) ?? string.Empty, cellFont, System.Drawing.Brushes.Black, Inset(rect, 5, 2), format);
                x += widths[c];
            }
        }

        private void DrawFooter(System.Drawing.Graphics g, System.Drawing.Rectangle area)
        {
            // The footer text is measured and drawn so its right edge and bottom edge sit on the
            // margin bounds.
            var footer = $"Lumenra • eZajednica     Strana {pageNumber}";
            var size = g.MeasureString(footer, footerFont);
            g.DrawString(footer, footerFont, System.Drawing.Brushes.DimGray, area.Right - size.Width, area.Bottom - size.Height);
        }

        /// <summary>
        /// Width and height never drop below 1, so very narrow columns still give DrawString a
        /// valid rectangle.
        /// </summary>
        private static System.Drawing.RectangleF Inset(System.Drawing.RectangleF rect, float horizontal, float vertical) =>
            new(rect.X + horizontal, rect.Y + vertical, Math.Max(1, rect.Width - horizontal * 2), Math.Max(1, rect.Height - vertical * 2));

        private static readonly System.Drawing.StringFormat WrapFormat = new() { Trimming = System.Drawing.StringTrimming.EllipsisCharacter };
        /// <summary>
        /// Measures text wrapped to the given width with a 1000-unit height limit; it is used to
        /// size rows and the subtitle, not to draw them.
        /// </summary>
        private static float MeasureWrappedHeight(System.Drawing.Graphics g, string text, System.Drawing.Font font, float width) =>
            g.MeasureString(text, font, new System.Drawing.SizeF(Math.Max(1, width), 1000), WrapFormat).Height;

        private static bool IsNumericColumn(string name) =>
            name.Contains("Saldo", StringComparison.OrdinalIgnoreCase) || name.Contains("Zaduž", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Upla", StringComparison.OrdinalIgnoreCase) || name.Contains("Iznos", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Broj delova", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Name matches are substring and case-insensitive except for "Tip", "Vrsta" and "Ulaz",
        /// which must match whole. A name that is both compact and wide is capped at 95 first and
        /// then raised to 150, so the wide rule wins.
        /// </summary>
        private static bool IsCompactColumn(string name) =>
            name.Contains("Datum", StringComparison.OrdinalIgnoreCase) || name.Equals("Tip", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Vrsta", StringComparison.OrdinalIgnoreCase) || name.Equals("Ulaz", StringComparison.OrdinalIgnoreCase) || name.Contains("Broj", StringComparison.OrdinalIgnoreCase);

        private static bool IsWideColumn(string name) =>
            name.Contains("Opis", StringComparison.OrdinalIgnoreCase) || name.Contains("Vlasnik", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Naziv", StringComparison.OrdinalIgnoreCase) || name.Contains("Adresa", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The Document is disposed along with the fonts and formats created here. The static
        /// WrapFormat is shared across sessions and is not disposed.
        /// </summary>
        public void Dispose()
        {
            Document.Dispose();
            titleFont.Dispose();
            subtitleFont.Dispose();
            headerFont.Dispose();
            cellFont.Dispose();
            footerFont.Dispose();
            cellFormat.Dispose();
            numericFormat.Dispose();
            centerFormat.Dispose();
        }
    }
}
