using System.Globalization;
using Microsoft.Extensions.Logging;

namespace NorveNor.Server.Logging;

/// <summary>
/// Appends every log line (time, level, category, message, exception) to the server's log file.
/// </summary>
public sealed class ServerFileLoggerProvider : ILoggerProvider
{
    private readonly System.Threading.Lock _lock = new();
    private readonly StreamWriter _writer;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerFileLoggerProvider"/> class.
    /// </summary>
    /// <param name="logFilePath">The log file; its folder must exist.</param>
    public ServerFileLoggerProvider(string logFilePath)
    {
        LogPath = logFilePath;
        var stream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _writer = new StreamWriter(stream) { AutoFlush = true };
    }

    /// <summary>Gets the log file path.</summary>
    public string LogPath { get; }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>Returns the last <paramref name="count"/> lines of the log, oldest first.</summary>
    /// <param name="count">Number of lines.</param>
    /// <returns>The lines.</returns>
    public IReadOnlyList<string> ReadRecentLines(int count)
    {
        using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        var lines = new Queue<string>(count + 1);
        while (reader.ReadLine() is { } line)
        {
            lines.Enqueue(line);
            if (lines.Count > count)
            {
                lines.Dequeue();
            }
        }

        return lines.ToList();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            _disposed = true;
            _writer.Dispose();
        }
    }

    private void Write(string text)
    {
        using (_lock.EnterScope())
        {
            if (!_disposed)
            {
                _writer.WriteLine(text);
            }
        }
    }

    private sealed class FileLogger(ServerFileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            var line = $"{time} [{logLevel}] {category}: {formatter(state, exception)}";
            provider.Write(exception is null ? line : line + Environment.NewLine + exception);
        }
    }
}
