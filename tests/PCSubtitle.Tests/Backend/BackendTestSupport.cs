using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;
using PCSubtitle.Infrastructure.Audio;
using PCSubtitle.Infrastructure.Backend;

namespace PCSubtitle.Tests.Backend;

/// <summary>
/// Credential Manager is Windows-only, so the tests keep client parameters in memory. Failure, when
/// set, is thrown by every call, as a broken platform store would.
/// </summary>
internal sealed class InMemoryRecognitionClientParameterStore : IRecognitionClientParameterStore
{
    public string? Value { get; set; }

    public Exception? Failure { get; set; }

    public bool IsConfigured() => Failure is null ? Value is not null : throw Failure;

    public string Read() => Failure is null ? Value ?? "" : throw Failure;

    public void Write(string value) => Value = Failure is null ? value : throw Failure;

    public bool Delete()
    {
        var removed = Value is not null;
        Value = null;
        return removed;
    }
}

internal sealed class NullPrivacySafeLogger : IPrivacySafeLogger
{
    public void Information(string eventName, string message)
    {
    }

    public void Warning(string eventName, string message)
    {
    }

    public void LogError(string eventName, string message, Exception? exception = null)
    {
    }
}

/// <summary>
/// Builds sessions the way App.xaml.cs does, from settings and a parameter store.
/// </summary>
internal static class BackendTestSupport
{
    public static readonly string SigningKey = Convert.ToBase64String(Enumerable.Range(1, 32).Select(value => (byte)value).ToArray());

    public static RecognitionBackendSession CreateLocalSession(IRecognitionClientParameterStore store, SwitchablePcmFrameSink sink)
    {
        var validator = new RecognitionClientParameterValidator();
        var parameters = store.Load();
        Assert.True(validator.TryValidate(parameters, out _));
        var client = new AliyunParaformerRealtimeBackendClient(validator.CreateValidatedProvider(parameters!));
        return new RecognitionBackendSession(client, sink,
            new ClientParameterRecognitionBackendCapabilityValidator(), new NullPrivacySafeLogger());
    }

    /// <summary>
    /// Session options as App.xaml.cs makes them: a remote transcript always asks for translation,
    /// local recognition follows the translation setting and carries the recognition server host.
    /// </summary>
    public static BackendSessionOptions RemoteOptions(AppSettings settings) => new(
        settings.InstallationId,
        Guid.NewGuid().ToString("D"),
        settings.RecognitionEngine,
        settings.RecognitionLanguage,
        settings.TranslationTargetLanguage,
        true,
        new AudioStreamFormat(16000, 1, 16, "pcm_s16le"));

    public static BackendSessionOptions LocalOptions(AppSettings settings) => RemoteOptions(settings) with
    {
        TranslationEnabled = settings.TranslationEnabled,
        RecognitionServerHost = settings.RecognitionServerHost,
    };

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the backend.");
            await Task.Delay(20);
        }
    }
}
