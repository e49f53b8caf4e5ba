namespace PCSubtitle.Core.Contracts;

/// <summary>
/// Logs events by name and a message the caller has already stripped of subtitle text and personal
/// data; an exception is logged by its type and HResult only.
/// </summary>
public interface IPrivacySafeLogger
{
    void Information(string eventName, string message);

    void Warning(string eventName, string message);

    void LogError(string eventName, string message, Exception? exception = null);
}
