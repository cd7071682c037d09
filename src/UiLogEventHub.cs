/*
 * Forwards log messages to an in-process event so a UI can show them. UiLoggerProvider hands out a
 * UiLogger for each category. Each logger filters and formats entries and passes them to the
 * shared UiLogEventHub, whose LogReceived event any subscriber can handle.
 */
using Microsoft.Extensions.Logging;

namespace SyncClient
{
    public sealed class UiLogEventHub
    {
        public event EventHandler<UiLogEntry>? LogReceived;

        internal void Publish(UiLogEntry entry)
        {
            // Raised synchronously on the thread that logged; with no subscriber the entry is
            // dropped.
            LogReceived?.Invoke(this, entry);
        }
    }

    public sealed class UiLogEntry : EventArgs
    {
        public UiLogEntry(DateTime timestamp, LogLevel logLevel, string categoryName, string message, Exception? exception)
        {
            Timestamp = timestamp;
            LogLevel = logLevel;
            CategoryName = categoryName;
            Message = message;
            Exception = exception;
        }

        public DateTime Timestamp { get; }

        public LogLevel LogLevel { get; }

        public string CategoryName { get; }

        public string Message { get; }

        public Exception? Exception { get; }
    }

    public sealed class UiLoggerProvider : ILoggerProvider
    {
        private readonly UiLogEventHub _logEventHub;

        public UiLoggerProvider(UiLogEventHub logEventHub)
        {
            _logEventHub = logEventHub;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new UiLogger(categoryName, _logEventHub);
        }

        public void Dispose()
        {
        }

        private sealed class UiLogger : ILogger
        {
            private readonly string _categoryName;
            private readonly UiLogEventHub _logEventHub;

            public UiLogger(string categoryName, UiLogEventHub logEventHub)
            {
                _categoryName = categoryName;
                _logEventHub = logEventHub;
            }

            public IDisposable BeginScope<TState>(TState state)
            {
                // Scopes are accepted but ignored: one shared no-op instance is returned, so scope
                // data never reaches the entries.
                return NullScope.Instance;
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                // Trace and Debug are dropped, while Information and above pass.
                return logLevel >= LogLevel.Information;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(logLevel))
                {
                    return;
                }

                // Entity Framework Core command logging is hidden unless it is Error or Critical,
                // so executed SQL logged at Information does not flood the view.
                if (_categoryName.StartsWith("Microsoft.EntityFrameworkCore.Database.Command", StringComparison.Ordinal) && logLevel < LogLevel.Error)
                {
                    return;
                }

                var message = formatter(state, exception);
                // An entry whose formatter gives blank text is still shown if it carries an
                // exception, using the exception's full text; otherwise it is skipped below.
                if (string.IsNullOrWhiteSpace(message) && exception is not null)
                {
                    message = exception.ToString();
                }

                if (string.IsNullOrWhiteSpace(message))
                {
                    return;
                }

                // The timestamp is local time, taken when the entry is logged.
                _logEventHub.Publish(new UiLogEntry(DateTime.Now, logLevel, _categoryName, message, exception));
            }
        }

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();

            public void Dispose()
            {
            }
        }
    }
}
