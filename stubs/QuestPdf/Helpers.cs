// Stand-in for QuestPDF (not the real library): the page size and the colours the callers use.
// Colours are "#RRGGBB" strings (Material palette tones).
namespace QuestPDF.Helpers;

/// <summary>Размеры страниц в пунктах.</summary>
public static class PageSizes
{
    public static readonly (float Width, float Height) A4 = (595.28f, 841.89f);
}

/// <summary>Цвета палитры.</summary>
public static class Colors
{
    public static class Green
    {
        public const string Darken2 = "#388E3C";
    }

    public static class Grey
    {
        public const string Lighten4 = "#F5F5F5";
        public const string Lighten2 = "#E0E0E0";
        public const string Medium = "#9E9E9E";
        public const string Darken1 = "#757575";
        public const string Darken2 = "#616161";
        public const string Darken3 = "#424242";
    }
}
