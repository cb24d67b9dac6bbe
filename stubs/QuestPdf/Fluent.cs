// Stand-in for QuestPDF (not the real library): the fluent surface the callers use. The calls build
// a tree (Box slots holding columns, rows, texts and lines); GeneratePdf lays it out page by page
// with Layout.cs and writes it through PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>PDF-документ из страниц.</summary>
public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = [];

    /// <summary>Описывает документ.</summary>
    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    /// <summary>Раскладывает страницы и сохраняет PDF в файл.</summary>
    public void GeneratePdf(string filePath)
    {
        GlobalFontSettings.FontResolver ??= new SystemFontResolver();
        using var pdf = new PdfDocument();
        foreach (var page in _pages)
        {
            page.Render(pdf);
        }

        pdf.Save(filePath);
    }
}

/// <summary>Страница: размер, поля, стиль текста, шапка, содержимое и подвал.</summary>
public sealed class PageDescriptor
{
    private (float Width, float Height) _size = Helpers.PageSizes.A4;
    private float _margin;
    private TextStyle _style = new();
    private readonly Box _header = new(), _content = new(), _footer = new();

    public void Size((float Width, float Height) size) => _size = size;

    public void Margin(float value) => _margin = value;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(new TextStyle());

    public IContainer Header() => _header;

    public IContainer Content() => _content;

    public IContainer Footer() => _footer;

    /// <summary>
    /// Adds sheets until the content is placed: the header at the top and the footer at the bottom
    /// of every sheet, the content between them, continued on the next sheet where it overflows.
    /// </summary>
    internal void Render(PdfDocument pdf)
    {
        var progress = new Dictionary<object, int>();
        var width = _size.Width - 2 * _margin;
        var bottom = _size.Height - _margin;
        bool done;
        do
        {
            var sheet = pdf.AddPage();
            sheet.Width = XUnit.FromPoint(_size.Width);
            sheet.Height = XUnit.FromPoint(_size.Height);
            using var gfx = XGraphics.FromPdfPage(sheet);
            var measure = new Layout(gfx, false, _style, []);
            var headerHeight = measure.Place(_header, _margin, _margin, width, float.PositiveInfinity).Height;
            var footerHeight = measure.Place(_footer, _margin, 0, width, float.PositiveInfinity).Height;
            new Layout(gfx, true, _style, []).Place(_header, _margin, _margin, width, float.PositiveInfinity);
            new Layout(gfx, true, _style, []).Place(_footer, _margin, bottom - footerHeight, width, float.PositiveInfinity);
            done = new Layout(gfx, true, _style, progress).Place(
                _content, _margin, _margin + headerHeight, width, bottom - footerHeight - _margin - headerHeight).Done;
        }
        while (!done);
    }
}

/// <summary>Столбец: элементы один под другим; между элементами может начаться новый лист.</summary>
public sealed class ColumnDescriptor
{
    internal readonly List<Box> Items = [];
    internal float Gap;

    public IContainer Item()
    {
        var item = new Box();
        Items.Add(item);
        return item;
    }

    public void Spacing(float value) => Gap = value;
}

/// <summary>Строка: элементы слева направо, постоянной ширины или в долях от оставшейся.</summary>
public sealed class RowDescriptor
{
    internal readonly List<(Box Slot, float Size, bool Relative)> Items = [];

    public IContainer RelativeItem(float size = 1) => Add(size, true);

    public IContainer ConstantItem(float size) => Add(size, false);

    private Box Add(float size, bool relative)
    {
        var item = new Box();
        Items.Add((item, size, relative));
        return item;
    }
}

/// <summary>Текст, переносимый по словам в ширину места.</summary>
public sealed class TextDescriptor(string text, XStringAlignment align)
{
    internal readonly string Value = text;
    internal readonly XStringAlignment Align = align;
    internal float? Size;
    internal bool Bold, Oblique;
    internal string? Color;

    public TextDescriptor FontSize(float value)
    {
        Size = value;
        return this;
    }

    /// <summary>Полужирное начертание (пишется жирным шрифтом).</summary>
    public TextDescriptor SemiBold()
    {
        Bold = true;
        return this;
    }

    public TextDescriptor Italic()
    {
        Oblique = true;
        return this;
    }

    public TextDescriptor FontColor(string color)
    {
        Color = color;
        return this;
    }
}

/// <summary>Горизонтальная линия во всю ширину места.</summary>
public sealed class LineDescriptor(float thickness)
{
    internal readonly float Thickness = thickness;
    internal string Color = "#000000";

    public void LineColor(string color) => Color = color;
}

/// <summary>Методы заполнения места: вложенные столбцы, строки, отступы, рамки, фон, текст, линии.</summary>
public static class ContainerExtensions
{
    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
        handler(Set(container, new ColumnDescriptor()));

    public static void Row(this IContainer container, Action<RowDescriptor> handler) =>
        handler(Set(container, new RowDescriptor()));

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer PaddingTop(this IContainer container, float value) => Set(container, new Box { Top = value });

    public static IContainer Padding(this IContainer container, float value) =>
        Set(container, new Box { Top = value, Right = value, Bottom = value, Left = value });

    public static IContainer Border(this IContainer container, float value) => Set(container, new Box { Border = value });

    /// <summary>Цвет рамки, заданной предыдущим <see cref="Border"/>.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        ((Box)container).BorderColor = color;
        return container;
    }

    public static IContainer Background(this IContainer container, string color) => Set(container, new Box { Background = color });

    /// <summary>Выравнивает по правому краю текст, помещённый сюда.</summary>
    public static IContainer AlignRight(this IContainer container) => Set(container, new Box { Align = XStringAlignment.Far });

    /// <summary>Выравнивает по центру текст, помещённый сюда.</summary>
    public static IContainer AlignCenter(this IContainer container) => Set(container, new Box { Align = XStringAlignment.Center });

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) =>
        Set(container, new LineDescriptor(thickness));

    public static TextDescriptor Text(this IContainer container, string text) =>
        Set(container, new TextDescriptor(text, ((Box)container).Align));

    private static T Set<T>(IContainer container, T child) where T : class
    {
        ((Box)container).Child = child;
        return child;
    }
}
