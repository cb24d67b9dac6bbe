using Microsoft.Extensions.Logging;

namespace QualaTec.App.Services;

/// <summary>Microsoft.Extensions.Logging → <see cref="AppLog"/> (файл лога программы).</summary>
public sealed class AppLogLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new Logger(categoryName);

    /// <summary>
    /// There is nothing to release. Loggers hold only their category, and AppLog owns the file.
    /// </summary>
    public void Dispose()
    {
    }

    private sealed class Logger(string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported, so the state is dropped.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Trace and Debug are always dropped, whatever the logging filters allow.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            var message = formatter(state, exception);
            // The exception is appended as its ToString() text, stack trace included, in a single
            // write.
            AppLog.WriteFromLogger(category, logLevel, exception is null ? message : message + " " + exception);
        }
    }
}
