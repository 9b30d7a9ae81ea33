// Stand-in for QuestPDF (its fluent document API), which NuGet does not serve here. Only the namespaces, types and
// members that eZajednica's PdfReportService and IpsPaymentsView call, written from how they call them; the pages are
// laid out by Layout.cs and written with PDFsharp.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    /// <summary>The library's own licence setting (nothing to do with the product's licence).</summary>
    public static class Settings { public static LicenseType? License { get; set; } }
}

namespace QuestPDF.Infrastructure
{
    public interface IContainer { }
    public enum LicenseType { Community, Professional, Enterprise }

    public sealed class TextStyle
    {
        /// <summary>
        /// Only size, bold and colour are carried here, whereas QuestPDF's TextStyle also holds
        /// font family, italic, underline and other settings that have no counterpart in this stub.
        /// </summary>
        internal float? Size; internal bool? Bold; internal string? Color;
        /// <summary>
        /// Sets the size on this same object and returns it, whereas QuestPDF's style methods leave
        /// the style they are called on unchanged and return a new one.
        /// </summary>
        public TextStyle FontSize(float value) { Size = value; return this; }
    }
}

namespace QuestPDF.Helpers
{
    public sealed class PageSize(float width, float height)
    {
        public float Width { get; } = width;
        public float Height { get; } = height;
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes { public static PageSize A4 => new(595.28f, 841.89f); }

    public static class Colors
    {
        public const string White = "#FFFFFF";
        public static class Blue { public const string Darken3 = "#1565C0"; }
        public static class Red { public const string Darken2 = "#D32F2F"; }
        public static class Green { public const string Darken2 = "#388E3C"; }
        public static class Grey { public const string Lighten2 = "#E0E0E0"; public const string Darken2 = "#616161"; }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        readonly List<PageDescriptor> pages = new();
        public static Document Create(Action<DocumentDescriptor> handler) { var d = new Document(); handler(new DocumentDescriptor(d.pages)); return d; }
        public void GeneratePdf(string path) => PdfWriter.Write(pages, path);
    }

    public sealed class DocumentDescriptor
    {
        readonly List<PageDescriptor> pages;
        internal DocumentDescriptor(List<PageDescriptor> pages) => this.pages = pages;
        public void Page(Action<PageDescriptor> handler) { var p = new PageDescriptor(); handler(p); pages.Add(p); }
    }

    public sealed class PageDescriptor
    {
        internal float Width = 595.28f, Height = 841.89f, MarginSize;
        internal TextStyle Style = new();
        internal readonly Container Head = new(), Body = new(), Foot = new();
        public void Size(PageSize size) { Width = size.Width; Height = size.Height; }
        public void Margin(float value) => MarginSize = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(new TextStyle());
        public IContainer Header() => Head;
        public IContainer Content() => Body;
        public IContainer Footer() => Foot;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement Element = new();
        public void Spacing(float value) => Element.Spacing = value;
        public IContainer Item() { var c = new Container(); Element.Items.Add(c); return c; }
    }

    public sealed class RowDescriptor
    {
        internal readonly RowElement Element = new();
        public IContainer RelativeItem(float size = 1) => Add(0, size);
        public IContainer ConstantItem(float size) => Add(size, 0);
        IContainer Add(float constant, float relative) { var c = new Container(); Element.Items.Add((c, constant, relative)); return c; }
    }

    public sealed class TableDescriptor
    {
        internal readonly TableElement Element = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Element.Columns));
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Element.Head));
        public IContainer Cell() => new TableCellDescriptor(Element.Cells).Cell();
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        readonly List<(float Constant, float Relative)> columns;
        internal TableColumnsDefinitionDescriptor(List<(float, float)> columns) => this.columns = columns;
        public void ConstantColumn(float width) => columns.Add((width, 0));
        public void RelativeColumn(float size = 1) => columns.Add((0, size));
    }

    public sealed class TableCellDescriptor
    {
        readonly List<Container> cells;
        internal TableCellDescriptor(List<Container> cells) => this.cells = cells;
        public IContainer Cell() { var c = new Container(); cells.Add(c); return c; }
    }

    public sealed class TextDescriptor
    {
        readonly TextElement text;
        internal TextDescriptor(TextElement text) => this.text = text;
        public TextSpanDescriptor Span(string? value) => Add(new Run { Text = value ?? "" });
        public TextSpanDescriptor CurrentPageNumber() => Add(new Run { Kind = 1 });
        public TextSpanDescriptor TotalPages() => Add(new Run { Kind = 2 });
        TextSpanDescriptor Add(Run span) { text.Spans.Add(span); return new TextSpanDescriptor(text, span); }
    }

    public sealed class TextSpanDescriptor
    {
        readonly TextElement text; readonly Run span;
        internal TextSpanDescriptor(TextElement text, Run span) { this.text = text; this.span = span; }
        public TextSpanDescriptor Bold() { span.Style.Bold = true; return this; }
        public TextSpanDescriptor FontSize(float value) { span.Style.Size = value; return this; }
        public TextSpanDescriptor FontColor(string color) { span.Style.Color = color; return this; }
        public TextSpanDescriptor AlignCenter() { text.Align = 2; return this; }
    }

    public static class ContainerExtensions
    {
        static Container C(IContainer c) => (Container)c;
        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);
        public static IContainer Padding(this IContainer c, float v) => C(c).Mod(2, x => { x.Pad[0] += v; x.Pad[1] += v; x.Pad[2] += v; x.Pad[3] += v; });
        public static IContainer PaddingVertical(this IContainer c, float v) => C(c).Mod(2, x => { x.Pad[1] += v; x.Pad[3] += v; });
        public static IContainer PaddingTop(this IContainer c, float v) => C(c).Mod(2, x => x.Pad[1] += v);
        public static IContainer Border(this IContainer c, float v) => C(c).Mod(1, x => x.Border[0] = x.Border[1] = x.Border[2] = x.Border[3] = v);
        public static IContainer BorderBottom(this IContainer c, float v) => C(c).Mod(1, x => x.Border[3] = v);
        public static IContainer BorderColor(this IContainer c, string color) { C(c).BorderColor = color; return c; }
        public static IContainer Background(this IContainer c, string color) => C(c).Mod(1, x => x.Background = color);
        public static IContainer AlignRight(this IContainer c) => C(c).Mod(0, x => x.Align = 3);
        public static IContainer AlignCenter(this IContainer c) => C(c).Mod(0, x => x.Align = 2);
        public static IContainer Width(this IContainer c, float v) => C(c).Mod(0, x => x.Fixed = v);
        public static void Image(this IContainer c, byte[] data) => C(c).Child = new ImageElement(data);

        /// <summary>
        /// These content setters overwrite whatever child the slot already holds, whereas QuestPDF
        /// throws a compose exception when a single-child container is given content a second time.
        /// </summary>
        public static TextSpanDescriptor Text(this IContainer c, string? text) { var t = new TextElement(); C(c).Child = t; return new TextDescriptor(t).Span(text); }
        public static void Text(this IContainer c, Action<TextDescriptor> content) { var t = new TextElement(); C(c).Child = t; content(new TextDescriptor(t)); }
        public static void Column(this IContainer c, Action<ColumnDescriptor> handler) { var d = new ColumnDescriptor(); handler(d); C(c).Child = d.Element; }
        public static void Row(this IContainer c, Action<RowDescriptor> handler) { var d = new RowDescriptor(); handler(d); C(c).Child = d.Element; }
        public static void Table(this IContainer c, Action<TableDescriptor> handler) { var d = new TableDescriptor(); handler(d); C(c).Child = d.Element; }
    }
}
