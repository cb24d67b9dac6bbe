using System.Runtime.CompilerServices;

namespace QualaTec.App.Services;

/// <summary>
/// Touch <see cref="AppLog"/> before App.xaml.cs runs so startup is logged even when OnStartup fails early (e.g. XAML).
/// </summary>
internal static class BootstrapLogging
{
    /// <summary>
    /// Runs when the module loads, before App startup, so the log file exists even if later startup
    /// code fails.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        try
        {
            AppLog.EnsureInitialized();
        }
        catch
        {
            /* never crash module load */
        }
    }
}
