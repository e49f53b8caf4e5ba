using System.Globalization;
using System.Text;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Infrastructure.Storage;

namespace PCSubtitle.Infrastructure.Logging;

/// <summary>
/// Appends one line per call (time, level, event, message) to pcsubtitle.log in the data folder's
/// logs directory. When a line would take the file past the size limit, the file becomes
/// pcsubtitle.1.log, replacing the older one, and a new file is started.
/// </summary>
public sealed class RollingFileLogger : IPrivacySafeLogger
{
    public const long DefaultMaxFileBytes = 1024 * 1024;
    private readonly object _gate = new();
    private readonly string _path;
    private readonly string _rolledPath;
    private readonly long _maxFileBytes;

    public RollingFileLogger()
        : this(Path.Combine(AppDataFolder.Path, "logs"), DefaultMaxFileBytes)
    {
    }

    internal RollingFileLogger(string directory, long maxFileBytes)
    {
        _path = Path.Combine(directory, "pcsubtitle.log");
        _rolledPath = Path.Combine(directory, "pcsubtitle.1.log");
        _maxFileBytes = maxFileBytes;
    }

    public void Information(string eventName, string message) => Write("INFO", eventName, message);

    public void Warning(string eventName, string message) => Write("WARN", eventName, message);

    /// <summary>
    /// The exception adds its type and HResult only; its message and stack may hold subtitle text
    /// or personal data and are never written.
    /// </summary>
    public void LogError(string eventName, string message, Exception? exception = null)
        => Write("ERROR", eventName, exception is null
            ? message
            : $"{message} Exception={exception.GetType().Name};HResult=0x{exception.HResult:X8}");

    private void Write(string level, string eventName, string message)
    {
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-dd'T'HH:mm:ss.fffzzz} {level} {eventName} {message.ReplaceLineEndings(" ")}{Environment.NewLine}");
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var file = new FileInfo(_path);
                if (file.Exists && file.Length > 0 && file.Length + Encoding.UTF8.GetByteCount(line) > _maxFileBytes)
                    File.Move(_path, _rolledPath, true);
                File.AppendAllText(_path, line);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A log that cannot be written must not stop capture or recognition; the line is dropped.
            }
        }
    }
}
