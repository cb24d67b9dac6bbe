/*
 * Writes timestamped, level-tagged lines to one log file per process, chosen by the day the file
 * is first used. The first read of LogFilePath picks a writable logs folder from a candidate list,
 * deletes dated files past the retention window, writes a header and caches the path. Every later
 * write reuses that cached path and appends one line under a shared lock. Messages from
 * Microsoft.Extensions.Logging enter through WriteFromLogger and get the same line format as
 * direct calls.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace QualaTec.App.Services;

public static class AppLog
{
    /// <summary>
    /// Guards every file append so lines from different threads are written whole, one after
    /// another.
    /// </summary>
    private static readonly object Lock = new();
    private static string? _logFilePath;
    private static string? _logsDirectory;

    /// <summary>Keep log files for this many days (including today).</summary>
    public const int RetentionDays = 7;

    /// <summary>
    /// The first read creates the file and writes its header, which in turn resolves LogsDirectory;
    /// the result is cached for the life of the process.
    /// </summary>
    public static string LogFilePath => _logFilePath ??= CreateLogFile();

    public static string LogsDirectory => _logsDirectory ??= ResolveLogsDirectory();

    /// <summary>
    /// Reading the property discards the value and only forces the file to be created.
    /// </summary>
    public static void EnsureInitialized() => _ = LogFilePath;

    /// <summary>Opens the logs folder in Explorer.</summary>
    public static bool TryOpenLogsFolder()
    {
        try
        {
            var dir = LogsDirectory;
            Directory.CreateDirectory(dir);
            // Shell execution lets the operating system open the folder in its default file
            // browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = dir,
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception ex)
        {
            // Logging the failure also goes through LogFilePath, so it can create the log file if
            // none exists yet.
            Warning("Failed to open logs folder: " + ex.Message);
            return false;
        }
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warning(string message) => Write("WARN", message);

    public static void Error(string message) => Write("ERROR", message);

    /// <summary>
    /// Writes up to three ERROR lines: the summary with optional context, the stack trace when
    /// present, and only the first level of inner exception, type and message without its trace.
    /// </summary>
    public static void Exception(Exception ex, string? context = null)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(context)) sb.Append(context).Append(": ");
        sb.Append(ex.GetType().Name).Append(": ").Append(ex.Message);
        Write("ERROR", sb.ToString());

        if (!string.IsNullOrWhiteSpace(ex.StackTrace))
            Write("ERROR", ex.StackTrace);

        if (ex.InnerException is not null)
            Write("ERROR", "Inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
    }

    internal static void WriteFromLogger(string category, LogLevel level, string message)
    {
        // Levels outside the named cases fall back to their enum name in upper case, so
        // LogLevel.None becomes "NONE".
        var priority = level switch
        {
            LogLevel.Trace => "TRACE",
            LogLevel.Debug => "DEBUG",
            LogLevel.Information => "INFO",
            LogLevel.Warning => "WARN",
            LogLevel.Error => "ERROR",
            LogLevel.Critical => "CRIT",
            _ => level.ToString().ToUpperInvariant(),
        };
        Write(priority, "[" + category + "] " + message);
    }

    private static string ResolveLogsDirectory()
    {
        // Candidates are produced lazily, so enumeration stops at the first folder that passes the
        // write probe and later paths are never created.
        foreach (var candidate in CandidateLogDirectories())
        {
            if (TryUseLogsDirectory(candidate, out var resolved))
                return resolved;
        }

        // Unlike the candidates, this folder gets no write probe, and an exception from
        // CreateDirectory here is not caught.
        var fallback = Path.Combine(Path.GetTempPath(), "QualaTec", "logs");
        Directory.CreateDirectory(fallback);
        return fallback;
    }

    private static IEnumerable<string> CandidateLogDirectories()
    {
        yield return Path.Combine(UserConfigStore.ConfigDirectory, "logs");
        yield return Path.Combine(Path.GetTempPath(), "QualaTec", "logs");
        yield return Path.Combine(AppContext.BaseDirectory, "logs");
    }

    /// <summary>Creates and verifies a writable logs directory.</summary>
    private static bool TryUseLogsDirectory(string directory, out string resolved)
    {
        // The out value always equals the input; only the return value tells success.
        resolved = directory;
        try
        {
            Directory.CreateDirectory(directory);
            // Writing and deleting a probe file shows the folder is really writable, not just
            // creatable.
            var probe = Path.Combine(directory, ".write-test");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            // Any failure counts as unusable, and the caller moves on to the next candidate.
            return false;
        }
    }

    private static string CreateLogFile()
    {
        var dir = LogsDirectory;
        Directory.CreateDirectory(dir);
        // With 7 retention days the cutoff is today minus 6, so on day 10 of a month files from
        // day 4 onward are kept and the file from day 3 is deleted.
        var purged = PurgeOldLogFiles(dir, DateTime.Today.AddDays(-(RetentionDays - 1)));

        // The name uses the date at creation; because the path is cached, a process that runs past
        // midnight keeps appending to the same file.
        var path = Path.Combine(dir, $"qualatec-{DateTime.Now:yyyyMMdd}.log");
        // The header goes through WriteInternal with the local path because LogFilePath is still
        // unset while this method runs.
        WriteInternal(path, "INFO", "=== QualaTec log started ===");
        WriteInternal(path, "INFO", $"Version: {AppVersion.Display} ({AppVersion.TitleSuffix})");
        WriteInternal(path, "INFO", "BaseDirectory: " + AppContext.BaseDirectory);
        WriteInternal(path, "INFO", "LogsDirectory: " + dir);
        WriteInternal(path, "INFO",
            $"Log retention: last {RetentionDays} days" +
            (purged > 0 ? $", purged {purged} old file(s)" : string.Empty));
        return path;
    }

    /// <summary>Removes qualatec-*.log files older than the retention cutoff.</summary>
    internal static int PurgeOldLogFiles(string logsDirectory, DateTime keepFromDateInclusive)
    {
        // A missing folder deletes nothing and reports zero.
        if (!Directory.Exists(logsDirectory)) return 0;

        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(logsDirectory, "qualatec-*.log"))
        {
            try
            {
                // "qualatec-" is 9 characters, so the date starts at index 9 and the minimum
                // length is 17. Names that are shorter or not a valid date are never deleted.
                var name = Path.GetFileNameWithoutExtension(file);
                // qualatec-yyyyMMdd
                if (name.Length < 17
                    || !DateTime.TryParseExact(
                        name.AsSpan(9),
                        "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var fileDate))
                {
                    continue;
                }

                // Files dated on or after the cutoff day are kept; only the date parts are
                // compared.
                if (fileDate.Date >= keepFromDateInclusive.Date)
                    continue;

                File.Delete(file);
                // Counts only deletions that succeeded; a failed delete is skipped by the catch
                // and not counted.
                removed++;
            }
            catch
            {
                // ignore individual file errors
            }
        }

        return removed;
    }

    private static void Write(string level, string message)
    {
        // Every public write goes through LogFilePath, so whichever call comes first creates the
        // file.
        WriteInternal(LogFilePath, level, message);
    }

    private static void WriteInternal(string path, string level, string message)
    {
        lock (Lock)
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}";
            // The file is opened, appended and closed for each line, so nothing is lost in a
            // buffer if the process stops.
            File.AppendAllText(path, line, Encoding.UTF8);
        }
    }
}
