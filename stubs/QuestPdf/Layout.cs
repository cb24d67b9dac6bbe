// Stand-in for QuestPDF (not the real library): the layout engine behind the fluent calls. One
// recursive pass places a node in a given width and height, draws it through PDFsharp (or only
// measures it) and tells whether it was placed to the end. A column stops before the item of which
// nothing fits any more (a new sheet starts there); progress is kept per node, so the next sheet
// goes on where this one stopped.
using PdfSharp.Drawing;
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>Место под один элемент с отступами, рамкой, фоном и выравниванием текста.</summary>
internal sealed class Box : IContainer
{
    internal object? Child;
    internal float Top, Right, Bottom, Left, Border;
    internal string? BorderColor, Background;
    internal XStringAlignment Align;
}

/// <summary>Раскладка узлов: рисует, если <c>paint</c>, иначе только измеряет.</summary>
internal sealed class Layout(XGraphics gfx, bool paint, TextStyle style, Dictionary<object, int> progress)
{
    private Layout Measure => new(gfx, false, style, progress);

    /// <summary>Places <paramref name="node"/> at (x, y) in width w with at most avail points of height.</summary>
    internal (float Height, bool Done) Place(object? node, float x, float y, float w, float avail) => node switch
    {
        null => (0, true),
        Box box => PlaceBox(box, x, y, w, avail),
        ColumnDescriptor column => PlaceColumn(column, x, y, w, avail),
        RowDescriptor row => PlaceRow(row, x, y, w, avail),
        _ when progress.ContainsKey(node) => (0, true),
        TextDescriptor text => PlaceText(text, x, y, w),
        LineDescriptor line => PlaceLine(line, x, y, w),
        _ => throw new NotSupportedException(node.GetType().Name),
    };

    private (float, bool) PlaceBox(Box box, float x, float y, float w, float avail)
    {
        var inner = w - box.Left - box.Right;
        var innerAvail = avail - box.Top - box.Bottom;
        if (paint && box.Background is not null)
        {
            var height = box.Top + Measure.Place(box.Child, x + box.Left, y + box.Top, inner, innerAvail).Height + box.Bottom;
            gfx.DrawRectangle(new XSolidBrush(ToColor(box.Background)), new XRect(x, y, w, height));
        }

        var (childHeight, done) = Place(box.Child, x + box.Left, y + box.Top, inner, innerAvail);
        if (paint && box.Border > 0)
        {
            var height = box.Top + childHeight + box.Bottom;
            gfx.DrawRectangle(new XPen(ToColor(box.BorderColor ?? "#000000"), box.Border), new XRect(x, y, w, height));
        }

        return (box.Top + childHeight + box.Bottom, done);
    }

    private (float, bool) PlaceColumn(ColumnDescriptor column, float x, float y, float w, float avail)
    {
        var start = progress.GetValueOrDefault(column);
        var used = 0f;
        for (var i = start; i < column.Items.Count; i++)
        {
            var gap = i > start ? column.Gap : 0;
            // The first item of a sheet is always placed; a later one only when it fits, whole or
            // (a column inside it stopping between its items) in part.
            if (i > start && Measure.Place(column.Items[i], x, 0, w, avail - used - gap).Height > avail - used - gap)
            {
                return Stop(column, i, used);
            }

            var (height, done) = Place(column.Items[i], x, y + used + gap, w, avail - used - gap);
            used += gap + height;
            if (!done)
            {
                return Stop(column, i, used);
            }
        }

        Save(column, column.Items.Count);
        return (used, true);
    }

    private (float, bool) Stop(ColumnDescriptor column, int next, float used)
    {
        Save(column, next);
        return (used, false);
    }

    private (float, bool) PlaceRow(RowDescriptor row, float x, float y, float w, float avail)
    {
        var fixedWidth = row.Items.Where(i => !i.Relative).Sum(i => i.Size);
        var weights = row.Items.Where(i => i.Relative).Sum(i => i.Size);
        var free = Math.Max(0, w - fixedWidth);
        float height = 0;
        var done = true;
        foreach (var (slot, size, relative) in row.Items)
        {
            var width = relative ? free * size / weights : size;
            var (h, d) = Place(slot, x, y, width, avail);
            height = Math.Max(height, h);
            done &= d;
            x += width;
        }

        return (height, done);
    }

    private (float, bool) PlaceText(TextDescriptor text, float x, float y, float w)
    {
        var size = text.Size ?? style.Size;
        var fontStyle = (text.Bold ? XFontStyleEx.Bold : 0) | (text.Oblique ? XFontStyleEx.Italic : 0);
        var font = new XFont(style.Family, size, fontStyle);
        var step = size * style.Height;
        var lines = Wrap(text.Value, font, w);
        if (paint)
        {
            var brush = new XSolidBrush(ToColor(text.Color ?? "#000000"));
            var format = new XStringFormat { Alignment = text.Align, LineAlignment = XLineAlignment.Center };
            for (var i = 0; i < lines.Count; i++)
            {
                gfx.DrawString(lines[i], font, brush, new XRect(x, y + i * step, w, step), format);
            }

            Save(text, 1);
        }

        return (lines.Count * step, true);
    }

    private (float, bool) PlaceLine(LineDescriptor line, float x, float y, float w)
    {
        if (paint)
        {
            var middle = y + line.Thickness / 2;
            gfx.DrawLine(new XPen(ToColor(line.Color), line.Thickness), x, middle, x + w, middle);
            Save(line, 1);
        }

        return (line.Thickness, true);
    }

    /// <summary>Breaks the text into lines at spaces (and inside words longer than the width).</summary>
    private List<string> Wrap(string text, XFont font, float w)
    {
        bool Fits(string s) => gfx.MeasureString(s, font).Width <= w;
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var joined = line.Length == 0 ? word : line + " " + word;
                if (line.Length == 0 || Fits(joined))
                {
                    line = joined;
                }
                else
                {
                    lines.Add(line);
                    line = word;
                }

                while (line.Length > 1 && !Fits(line))
                {
                    var n = line.Length - 1;
                    while (n > 1 && !Fits(line[..n]))
                    {
                        n--;
                    }

                    lines.Add(line[..n]);
                    line = line[n..];
                }
            }

            lines.Add(line);
        }

        return lines;
    }

    private void Save(object node, int value)
    {
        if (paint)
        {
            progress[node] = value;
        }
    }

    private static XColor ToColor(string hex)
    {
        var v = Convert.ToInt32(hex.TrimStart('#'), 16);
        return XColor.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255);
    }
}
