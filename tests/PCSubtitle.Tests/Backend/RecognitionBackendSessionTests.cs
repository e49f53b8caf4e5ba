using System.Collections.Concurrent;
using PCSubtitle.Core.Models;
using PCSubtitle.Infrastructure.Audio;
using PCSubtitle.Infrastructure.Backend;
using PCSubtitle.Stubs.RecognitionServer;
using static PCSubtitle.Tests.Backend.BackendTestSupport;

namespace PCSubtitle.Tests.Backend;

public class RecognitionBackendSessionTests
{
    [Fact]
    public async Task PcmWrittenToTheSinkComesBackAsOriginalsAndTranslationsUntilDisposed()
    {
        // Port 0 lets the server choose a free port, which is read back through server.Port.
        await using var server = await StandInServer.StartAsync(
            new StandInOptions(0, StandInOptions.AllLanguages, [], TimeSpan.Zero));
        var settings = new AppSettings
        {
            RecognitionServerHost = $"ws://127.0.0.1:{server.Port}",
            RecognitionLanguage = "zh",
            TranslationTargetLanguage = "en",
            TranslationEnabled = true,
        };
        var store = new InMemoryRecognitionClientParameterStore { Value = SigningKey };
        var sink = new SwitchablePcmFrameSink();
        var session = CreateLocalSession(store, sink);
        var subtitles = new ConcurrentQueue<BackendSubtitleEvent>();
        var states = new ConcurrentQueue<BackendSessionState>();
        session.SubtitleReceived += (_, subtitle) => subtitles.Enqueue(subtitle);
        session.StateChanged += (_, state) => states.Enqueue(state);

        // StartAsync makes the session the sink's target. Before this call, frames written to the
        // sink would have no receiver.
        await session.StartAsync(LocalOptions(settings), CancellationToken.None);
        Assert.Same(session, sink.Target);
        // Two seconds of a 440 Hz tone at amplitude 8000 (-15 dBFS), in 100 ms frames.
        for (var frame = 0; frame < 20; frame++)
        {
            // At 16 kHz mono 16-bit, 100 ms is 1600 samples × 2 bytes = 3200 bytes. The phase uses
            // frame*1600+sample so the tone runs on without a break from one frame to the next.
            var pcm = new byte[3200];
            for (var sample = 0; sample < 1600; sample++)
            {
                // A peak of 8000/32768 ≈ 0.244 is about -12.2 dBFS. The RMS of a sine is 0.707 of
                // its peak, which gives about -15.2 dBFS.
                var value = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (frame * 1600 + sample) / 16000.0));
                BitConverter.TryWriteBytes(pcm.AsSpan(sample * 2), value);
            }

            Assert.True(sink.TryWrite(new PcmAudioFrame("local", frame, pcm)));
        }

        await WaitUntilAsync(() => subtitles.Count(s => s.Kind == BackendSubtitleKind.Translation) == 2);
        var originals = subtitles.Where(s => s.Kind == BackendSubtitleKind.Original).ToList();
        Assert.Contains(originals, s => !s.IsFinal);
        Assert.Equal(["第1段：1.0秒音频，电平-15dBFS", "第2段：1.0秒音频，电平-15dBFS"],
            originals.Where(s => s.IsFinal).Select(s => s.Text));
        var translation = subtitles.First(s => s.Kind == BackendSubtitleKind.Translation);
        Assert.Equal("Segment 1: 1.0 s of audio at -15 dBFS", translation.Text);
        Assert.Equal("第1段：1.0秒音频，电平-15dBFS", translation.TranslationSourceText);
        // Every event received has a different LocalEventSequence.
        Assert.Equal(subtitles.Count, subtitles.Select(s => s.LocalEventSequence).Distinct().Count());
        Assert.Contains(BackendSessionState.Recognizing, states);

        await session.DisposeAsync();
        Assert.Null(sink.Target);
        // After disposal the sink has no target, TryWrite returns false, and the last state
        // reported is Stopped.
        Assert.False(sink.TryWrite(new PcmAudioFrame("local", 20, new byte[3200])));
        Assert.Equal(BackendSessionState.Stopped, states.Last());
    }

    [Fact]
    public async Task GatewayRefusalMapsToTheMessageKeyTheProgramShows()
    {
        // The server accepts only "cn" and "en". The recognition language "de" maps to "de" and is
        // refused, while the target "none" adds no translation language.
        await using var server = await StandInServer.StartAsync(
            new StandInOptions(0, new HashSet<string> { "cn", "en" }, [], TimeSpan.Zero));
        var settings = new AppSettings
        {
            RecognitionServerHost = $"ws://127.0.0.1:{server.Port}",
            RecognitionLanguage = "de",
            TranslationTargetLanguage = "none",
            TranslationEnabled = true,
        };
        var sink = new SwitchablePcmFrameSink();
        await using var session = CreateLocalSession(
            new InMemoryRecognitionClientParameterStore { Value = SigningKey }, sink);

        var refused = await Assert.ThrowsAsync<RecognitionBackendException>(
            () => session.StartAsync(LocalOptions(settings), CancellationToken.None));

        Assert.Equal(403, refused.StatusCode);
        Assert.Equal("UnsupportedOfficialSpeechLanguage", RecognitionBackendFailureMapper.MessageKeyFor(
            RecognitionBackendFailureMapper.Map(refused.StatusCode, refused.BackendFailureCode, refused.ProviderStatusCode)));
        // A failed start must not leave the session attached to the sink.
        Assert.Null(sink.Target);
    }
}
