using System.Collections.Concurrent;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;
using PCSubtitle.Infrastructure.Backend;
using PCSubtitle.Stubs.RecognitionServer;
using static PCSubtitle.Tests.Backend.BackendTestSupport;

namespace PCSubtitle.Tests.Backend;

public class RemoteTranscriptTests : IDisposable
{
    private readonly string _meetingsFile = Path.GetTempFileName();

    public RemoteTranscriptTests() => File.WriteAllLines(_meetingsFile,
    [
        "# stand-in meetings",
        "@4711 Weekly planning",
        "good morning everyone|大家早上好",
        "the budget is approved|预算已批准",
    ]);

    public void Dispose() => File.Delete(_meetingsFile);

    [Fact]
    public async Task HostCodeLookupYieldsTheTitleAndItsSessionStreamsPausesAndResumes()
    {
        // A 20 ms interval makes the server stream quickly. The server is not declared with await
        // using because the test shuts it down midway to cut the connection, and the finally block
        // disposes it as well.
        var server = await StandInServer.StartAsync(StandInOptions.Parse(
            ["--port", "0", "--transcript", _meetingsFile, "--interval-ms", "20"]));
        var settings = new AppSettings { RemoteTranscriptServerAddress = $"ws://127.0.0.1:{server.Port}" };
        await using var lookup = new RemoteMeetingLookupService(() => settings.RemoteTranscriptServerAddress,
            () => RemoteOptions(settings), new NullPrivacySafeLogger());
        try
        {
            var flow = new MeetingSelectionFlow();
            // The host code has surrounding spaces and the meeting is still found.
            flow.ShowLookupResult(await lookup.LookupAsync(" 4711 "));
            var meeting = flow.ConfirmPendingMeeting();
            Assert.Equal("Weekly planning", meeting.Title);
            var session = Assert.IsType<RemoteTranscriptBackendSession>(lookup.TakePendingSession(meeting));
            // A pending session can be taken only once; the second call returns null.
            Assert.Null(lookup.TakePendingSession(meeting));

            var subtitles = new ConcurrentQueue<BackendSubtitleEvent>();
            var failures = new ConcurrentQueue<BackendFailure>();
            session.SubtitleReceived += (_, subtitle) => subtitles.Enqueue(subtitle);
            session.FailureReceived += (_, failure) => failures.Enqueue(failure);
            await using (session)
            {
                await WaitUntilAsync(() => subtitles.Any(s => s.Kind == BackendSubtitleKind.Translation)
                    && subtitles.Any(s => s is { Kind: BackendSubtitleKind.Original, IsFinal: false }));
                var translation = subtitles.First(s => s.Kind == BackendSubtitleKind.Translation);
                // The translation text comes from the right-hand side of a file pair, and its
                // source text from the left-hand side.
                Assert.Contains(translation.Text, new[] { "大家早上好", "预算已批准" });
                Assert.Contains(translation.TranslationSourceText, new[] { "good morning everyone", "the budget is approved" });

                await session.CompleteAsync();
                var countAtPause = subtitles.Count;
                // After CompleteAsync, a 100 ms wait brings no new subtitles even though the 20 ms
                // interval would otherwise deliver several, and no failure is raised.
                await Task.Delay(100);
                Assert.Equal(countAtPause, subtitles.Count);
                Assert.Empty(failures);

                // StartAsync on the same session resumes it, and more than three new events must
                // then arrive.
                await session.StartAsync(RemoteOptions(settings));
                await WaitUntilAsync(() => subtitles.Count > countAtPause + 3);

                await server.DisposeAsync();
                // Stopping the server produces exactly one failure, with the connection-lost and
                // connection-failed keys and its last field true.
                await WaitUntilAsync(() => !failures.IsEmpty);
                Assert.Equal(new BackendFailure("RemoteTranscriptConnectionLost", "RemoteTranscriptConnectionFailed", true),
                    failures.Single());
            }
        }
        finally
        {
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task LookupFailuresAreInvalidOperationsTheDialogCanShow()
    {
        await using var server = await StandInServer.StartAsync(StandInOptions.Parse(
            ["--port", "0", "--transcript", _meetingsFile]));
        var address = $"ws://127.0.0.1:{server.Port}";
        var settings = new AppSettings();
        await using var lookup = new RemoteMeetingLookupService(() => address,
            () => RemoteOptions(settings), new NullPrivacySafeLogger());

        var rejected = await Assert.ThrowsAsync<RemoteMeetingRejectedException>(() => lookup.LookupAsync("9999"));
        Assert.IsAssignableFrom<InvalidOperationException>(rejected);
        // A rejected lookup leaves no pending session behind.
        Assert.Null(lookup.TakePendingSession(new MeetingLookupResult("Weekly planning")));

        // The lambda reads the address variable itself, so clearing it here changes what the next
        // lookup uses.
        address = "";
        await Assert.ThrowsAsync<InvalidOperationException>(() => lookup.LookupAsync("4711"));
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new UnavailableMeetingLookupService().LookupAsync("4711"));
    }
}
