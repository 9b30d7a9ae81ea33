// Stand-in for QuestPDF: the layout behind Api.cs. Each element measures itself for a width; the page content is cut
// into blocks (column items, table rows, text lines) that flow over as many pages as needed, with header and footer on
// every page and a table's header row repeated; then each page is drawn with PDFsharp in DejaVu fonts.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>A piece of content that cannot be split; Keep is the height that must follow it on the same page.</summary>
sealed class Block
{
    public float H, Keep; public bool Soft; public Block? Header; public Action<XGraphics, float, float>? Draw;
    public Block Shift(float dx)
    {
        var draw = Draw;
        return dx == 0 ? this : new Block { H = H, Keep = Keep, Soft = Soft, Header = Header?.Shift(dx), Draw = draw == null ? null : (g, x, y) => draw(g, x + dx, y) };
    }
}

abstract class Element
{
    public abstract float Natural(float w);
    public abstract float Height(float w);
    public abstract void Draw(XGraphics g, float x, float y, float w, float h);
    public virtual IEnumerable<Block> Blocks(float w) { var h = Height(w); yield return new Block { H = h, Draw = (g, x, y) => Draw(g, x, y, w, h) }; }
}

/// <summary>A slot with (outside in) width/alignment, background and border, padding, then its child.</summary>
sealed class Container : Element, IContainer
{
    public readonly float[] Pad = new float[4], Border = new float[4]; // left, top, right, bottom
    public string BorderColor = "#000000"; public string? Background; public int Align; public float? Fixed; public Element? Child;
    int rank;
    float PH => Pad[0] + Pad[2];
    float PV => Pad[1] + Pad[3];

    /// <summary>Sets a property here, or in a nested slot when it belongs inside what is already set.</summary>
    public Container Mod(int r, Action<Container> set)
    {
        var c = this;
        if (r < rank) Child = c = new Container();
        c.rank = r; set(c); return c;
    }

    public override float Natural(float w) => Fixed is float f ? Math.Min(f, w) : (Child?.Natural(w - PH) ?? 0) + PH;
    float BoxWidth(float w) => Align != 0 || Fixed != null ? Natural(w) : w;
    float Offset(float w) => Align == 2 ? (w - BoxWidth(w)) / 2 : Align == 3 ? w - BoxWidth(w) : 0;
    public override float Height(float w) => PV + (Child?.Height(BoxWidth(w) - PH) ?? 0);

    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        var bw = BoxWidth(w); x += Offset(w);
        if (Background != null) g.DrawRectangle(new XSolidBrush(Pdf.Color(Background)), x, y, bw, h);
        if (Border[0] > 0) g.DrawLine(new XPen(Pdf.Color(BorderColor), Border[0]), x, y, x, y + h);
        if (Border[1] > 0) g.DrawLine(new XPen(Pdf.Color(BorderColor), Border[1]), x, y, x + bw, y);
        if (Border[2] > 0) g.DrawLine(new XPen(Pdf.Color(BorderColor), Border[2]), x + bw, y, x + bw, y + h);
        if (Border[3] > 0) g.DrawLine(new XPen(Pdf.Color(BorderColor), Border[3]), x, y + h, x + bw, y + h);
        Child?.Draw(g, x + Pad[0], y + Pad[1], bw - PH, h - PV);
    }

    public override IEnumerable<Block> Blocks(float w)
    {
        // A slot with a background or any border is kept as one block that never breaks across
        // pages, while QuestPDF can split such decorated content over several pages.
        if (Child == null || Background != null || Border.Any(b => b > 0)) return base.Blocks(w);
        var dx = Offset(w) + Pad[0];
        var inner = Child.Blocks(BoxWidth(w) - PH).Select(b => b.Shift(dx));
        if (Pad[1] > 0) inner = inner.Prepend(new Block { H = Pad[1] });
        return Pad[3] > 0 ? inner.Append(new Block { H = Pad[3] }) : inner;
    }
}

sealed class Run { public string Text = ""; public int Kind; public TextStyle Style = new(); } // Kind: 1 page number, 2 total pages

sealed class TextElement : Element
{
    public readonly List<Run> Spans = new(); public int Align;
    sealed record Piece(string S, XFont Font, string Color, float X);
    sealed class Line { public readonly List<Piece> Pieces = new(); public float W, X, Size; }

    List<Line> Layout(float w)
    {
        var lines = new List<Line>(); Line? line = null;
        foreach (var s in Spans)
        {
            var (font, color, size) = Pdf.Resolve(s.Style);
            if (line == null) lines.Add(line = new Line { Size = size });
            var text = s.Kind == 1 ? Pdf.Page.ToString() : s.Kind == 2 ? Pdf.Total.ToString() : s.Text.Replace("\r", "");
            foreach (Match m in Regex.Matches(text, @"\n|[^ \n]+ *| +"))
            {
                if (m.Value == "\n") { lines.Add(line = new Line { Size = size }); continue; }
                var word = m.Value;
                while (word.Length > 0)
                {
                    var cut = word.Length; var tw = Pdf.Measure(word.TrimEnd(' '), font);
                    if (line.Pieces.Count > 0 && line.X + tw > w + 0.01f) { lines.Add(line = new Line { Size = size }); if (word.Trim().Length == 0) break; continue; }
                    while (tw > w && cut > 1) tw = Pdf.Measure(word.Substring(0, --cut), font); // a word wider than the line
                    var part = word.Substring(0, cut); word = word.Substring(cut);
                    line.Pieces.Add(new Piece(part, font, color, line.X));
                    line.W = line.X + tw; line.X += Pdf.Measure(part, font); line.Size = Math.Max(line.Size, size);
                }
            }
        }
        return lines;
    }

    public override float Natural(float w) => Layout(w).Select(l => l.W).DefaultIfEmpty(0).Max();
    public override float Height(float w) => Layout(w).Sum(l => l.Size * 1.2f);
    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        foreach (var line in Layout(w)) { DrawLine(g, line, x, y, w); y += line.Size * 1.2f; }
    }
    public override IEnumerable<Block> Blocks(float w) => Layout(w).Select(l => new Block { H = l.Size * 1.2f, Draw = (g, x, y) => DrawLine(g, l, x, y, w) });
    void DrawLine(XGraphics g, Line line, float x, float y, float w)
    {
        var dx = Align == 2 ? (w - line.W) / 2 : Align == 3 ? w - line.W : 0;
        foreach (var p in line.Pieces) g.DrawString(p.S, p.Font, new XSolidBrush(Pdf.Color(p.Color)), x + dx + p.X, y + line.Size * 0.95f, XStringFormats.BaseLineLeft);
    }
}

sealed class ColumnElement : Element
{
    public readonly List<Container> Items = new(); public float Spacing;
    public override float Natural(float w) => Items.Select(i => i.Natural(w)).DefaultIfEmpty(0).Max();
    public override float Height(float w) => Items.Sum(i => i.Height(w)) + Spacing * Math.Max(0, Items.Count - 1);
    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        foreach (var i in Items) { var ih = i.Height(w); i.Draw(g, x, y, w, ih); y += ih + Spacing; }
    }
    public override IEnumerable<Block> Blocks(float w)
    {
        for (var n = 0; n < Items.Count; n++)
        {
            if (n > 0 && Spacing > 0) yield return new Block { H = Spacing, Soft = true };
            foreach (var b in Items[n].Blocks(w)) yield return b;
        }
    }
}

sealed class RowElement : Element
{
    public readonly List<(Container C, float Constant, float Relative)> Items = new();
    public static float[] Widths(IList<(float Constant, float Relative)> defs, float w)
    {
        float rest = w - defs.Sum(d => d.Constant), rel = defs.Sum(d => d.Relative);
        return defs.Select(d => d.Constant + (rel > 0 ? rest * d.Relative / rel : 0)).ToArray();
    }
    float[] W(float w) => Widths(Items.Select(i => (i.Constant, i.Relative)).ToList(), w);
    public override float Natural(float w) => w;
    public override float Height(float w) { var ws = W(w); return Items.Select((i, n) => i.C.Height(ws[n])).DefaultIfEmpty(0).Max(); }
    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        var ws = W(w);
        for (var n = 0; n < Items.Count; n++) { Items[n].C.Draw(g, x, y, ws[n], h); x += ws[n]; }
    }
}

sealed class TableElement : Element
{
    public readonly List<(float, float)> Columns = new(); public readonly List<Container> Head = new(), Cells = new();
    public override float Natural(float w) => w;
    public override float Height(float w) => Blocks(w).Sum(b => b.H);
    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        foreach (var b in Blocks(w)) { b.Draw!(g, x, y); y += b.H; }
    }
    public override IEnumerable<Block> Blocks(float w)
    {
        var ws = RowElement.Widths(Columns, w); var n = ws.Length;
        if (n == 0) yield break;
        var rows = Enumerable.Range(0, (Cells.Count + n - 1) / n).Select(r => Cells.Skip(r * n).Take(n).ToList()).ToList();
        Block Row(List<Container> cells, Block? header)
        {
            var h = cells.Select((c, i) => c.Height(ws[i])).DefaultIfEmpty(0).Max();
            return new Block { H = h, Header = header, Draw = (g, x, y) => { for (var i = 0; i < cells.Count; i++) { cells[i].Draw(g, x, y, ws[i], h); x += ws[i]; } } };
        }
        Block? head = null;
        if (Head.Count > 0) { head = Row(Head, null); if (rows.Count > 0) head.Keep = Row(rows[0], null).H; yield return head; }
        foreach (var r in rows) yield return Row(r, head);
    }
}

sealed class ImageElement(byte[] data) : Element
{
    XImage? image;
    XImage Image => image ??= XImage.FromStream(Rgb());
    /// <summary>PDFsharp reads no 1-bit palette PNGs (as QRCoder writes them): redrawn as a 24-bit PNG.</summary>
    Stream Rgb()
    {
        using var source = new System.Drawing.Bitmap(new MemoryStream(data));
        using var rgb = new System.Drawing.Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(rgb)) g.DrawImage(source, 0, 0, source.Width, source.Height);
        var png = new MemoryStream(); rgb.Save(png, System.Drawing.Imaging.ImageFormat.Png); png.Position = 0; return png;
    }
    public override float Natural(float w) => w;
    public override float Height(float w) => w * Image.PixelHeight / Image.PixelWidth;
    public override void Draw(XGraphics g, float x, float y, float w, float h) => g.DrawImage(Image, x, y, w, Height(w));
}

/// <summary>DejaVu Sans from Debian's fonts-dejavu-core, so that šđčćž are written right.</summary>
sealed class DejaVuFonts : IFontResolver
{
    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(isBold ? "DejaVuSans-Bold" : "DejaVuSans");
    public byte[]? GetFont(string faceName) => File.ReadAllBytes($"/usr/share/fonts/truetype/dejavu/{faceName}.ttf");
}

static class Pdf
{
    public static int Page, Total; public static TextStyle Default = new();
    static readonly Dictionary<(float, bool), XFont> fonts = new();
    static XGraphics? measure;

    public static (XFont, string, float) Resolve(TextStyle s)
    {
        float size = s.Size ?? Default.Size ?? 12; bool bold = s.Bold ?? Default.Bold ?? false;
        if (!fonts.TryGetValue((size, bold), out var font)) fonts[(size, bold)] = font = new XFont("DejaVu Sans", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        return (font, s.Color ?? Default.Color ?? "#000000", size);
    }
    public static float Measure(string s, XFont font) => (float)(measure ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards)).MeasureString(s, font).Width;
    public static XColor Color(string hex) { var v = Convert.ToInt32(hex.TrimStart('#'), 16); return XColor.FromArgb(255, v >> 16 & 255, v >> 8 & 255, v & 255); }
}

static class PdfWriter
{
    public static void Write(List<PageDescriptor> pages, string path)
    {
        GlobalFontSettings.FontResolver ??= new DejaVuFonts();
        var laid = pages.Select(p => (p, Paginate(p))).ToList();
        Pdf.Total = laid.Sum(l => l.Item2.Count); Pdf.Page = 0;
        using var doc = new PdfDocument();
        foreach (var (p, list) in laid)
            foreach (var blocks in list)
            {
                Pdf.Page++; Pdf.Default = p.Style;
                var page = doc.AddPage(); page.Width = XUnit.FromPoint(p.Width); page.Height = XUnit.FromPoint(p.Height);
                using var g = XGraphics.FromPdfPage(page);
                float m = p.MarginSize, w = p.Width - 2 * m, hh = p.Head.Height(w), fh = p.Foot.Height(w);
                p.Head.Draw(g, m, m, w, hh);
                foreach (var (b, y) in blocks) b.Draw?.Invoke(g, m + p.Body.Pad[0], m + hh + p.Body.Pad[1] + y);
                p.Foot.Draw(g, m, p.Height - m - fh, w, fh);
            }
        doc.Save(path);
    }

    /// <summary>Puts the content's blocks on pages (the content's own padding on every page); a block that does not fit
    /// starts a new page, with its table's header row.</summary>
    static List<List<(Block, float)>> Paginate(PageDescriptor p)
    {
        Pdf.Default = p.Style;
        var pad = p.Body.Pad;
        float w = p.Width - 2 * p.MarginSize, room = p.Height - 2 * p.MarginSize - p.Head.Height(w) - p.Foot.Height(w) - pad[1] - pad[3], y = 0;
        var pages = new List<List<(Block, float)>> { new() };
        foreach (var b in p.Body.Child?.Blocks(w - pad[0] - pad[2]) ?? [])
        {
            var page = pages[pages.Count - 1];
            if (b.Soft && page.Count == 0) continue;
            // A block taller than the whole room is still placed at the top of a fresh page and
            // drawn past the footer and the page edge, while QuestPDF stops with a layout
            // exception when content can never fit.
            if (page.Count > 0 && y + b.H + b.Keep > room)
            {
                pages.Add(page = new()); y = 0;
                if (b.Soft) continue;
                if (b.Header != null) { page.Add((b.Header, 0)); y = b.Header.H; }
            }
            page.Add((b, y)); y += b.H;
        }
        return pages;
    }
}
