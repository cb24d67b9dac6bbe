/*
 * Computes the version text once from the assembly's attributes and builds the title suffix and
 * window title from it.
 */
using System.Reflection;

namespace QualaTec.App.Services;

/// <summary>Application version shown in window title (from assembly InformationalVersion or AssemblyVersion).</summary>
public static class AppVersion
{
    /// <summary>Normalized version for UI, e.g. 1.12.0.</summary>
    public static string Display { get; } = ResolveDisplay();

    public static string TitleSuffix => "v" + Display;

    public static string WindowTitle => "QualaTec " + TitleSuffix;

    private static string ResolveDisplay()
    {
        var assembly = typeof(AppVersion).Assembly;
        // An informational version such as "1.12.0+abc123" is preferred and becomes "1.12.0" after
        // trimming.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return TrimBuildMetadata(informational);

        var assemblyVersion = assembly.GetName().Version;
        // Without an informational version only Major.Minor.Build is used, and "0.0.0" if even the
        // assembly version is missing.
        return assemblyVersion is null ? "0.0.0" : $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
    }

    private static string TrimBuildMetadata(string value)
    {
        var plus = value.IndexOf('+');
        return plus < 0 ? value : value[..plus];
    }
}
