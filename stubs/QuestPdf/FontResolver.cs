// Stand-in for QuestPDF (not the real library): PDFsharp 6 finds no fonts by itself on Linux, so
// this resolver looks up TrueType files in the system font folders (the Windows font folder,
// /usr/share/fonts, /usr/local/share/fonts, ~/.fonts, ~/.local/share/fonts). Whatever family is
// asked for, it takes the first family found of Segoe UI, DejaVu Sans, Liberation Sans and Arial
// (all with Cyrillic); a missing bold or italic file is simulated from the regular one. With none
// of them, any font found is used, a "Sans" one first.
using PdfSharp.Fonts;

namespace QuestPDF.Infrastructure;

/// <summary>Подбирает шрифт среди TrueType-файлов системы.</summary>
internal sealed class SystemFontResolver : IFontResolver
{
    /// <summary>File names (without .ttf) of the regular, bold, italic and bold italic faces.</summary>
    private static readonly string[][] Families =
    [
        ["segoeui", "segoeuib", "segoeuii", "segoeuiz"],
        ["DejaVuSans", "DejaVuSans-Bold", "DejaVuSans-Oblique", "DejaVuSans-BoldOblique"],
        ["LiberationSans-Regular", "LiberationSans-Bold", "LiberationSans-Italic", "LiberationSans-BoldItalic"],
        ["arial", "arialbd", "ariali", "arialbi"],
    ];

    private readonly Dictionary<string, string> _files = FindFonts();

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var face = (bold ? 1 : 0) + (italic ? 2 : 0);
        foreach (var family in Families)
        {
            if (_files.ContainsKey(family[face]))
            {
                return new FontResolverInfo(family[face]);
            }

            if (_files.ContainsKey(family[0]))
            {
                return new FontResolverInfo(family[0], bold, italic);
            }
        }

        var any = _files.Keys.OrderBy(name => name.Contains("Sans", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(name => name, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        return any is null ? null : new FontResolverInfo(any, bold, italic);
    }

    public byte[]? GetFont(string faceName) =>
        _files.TryGetValue(faceName, out var path) ? File.ReadAllBytes(path) : null;

    private static Dictionary<string, string> FindFonts()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] folders =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            "/usr/share/fonts", "/usr/local/share/fonts",
            Path.Combine(home, ".fonts"), Path.Combine(home, ".local", "share", "fonts"),
        ];
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive,
        };
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders.Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*.ttf", options))
            {
                files.TryAdd(Path.GetFileNameWithoutExtension(file), file);
            }
        }

        return files;
    }
}
