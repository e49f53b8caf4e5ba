/*
 * Runs a loopback WebSocket host whose recognition route reads binary frames as little-endian
 * 16-bit samples, carrying an odd byte over to the next message, and sends a partial description
 * after each 8000 samples and a final one after each 16000. When transLang is given, the final is
 * followed by a translated one, and the next seq begins. Text frames get a PayloadInvalid error.
 * The transcript route finds the meeting by trimmed hostCode, sends its title, and replays its
 * lines every LineInterval while a receive loop waits for the client to close. StartAsync builds
 * the routes before the instance exists, so their lambdas read the server variable that is
 * assigned after the host has started. Port is read from the bound address, so a requested port of
 * 0 yields a free one, and every open socket is aborted when the host begins stopping.
 */
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace PCSubtitle.Stubs.RecognitionServer;

/// <summary>
/// Stand-in, not part of the product: one Kestrel host on 127.0.0.1 serving the recognition gateway
/// at /asr and the meeting transcript at /transcript over ws://. It checks no signature and keeps no
/// state between connections; every answer is computed from what the connection sends and the
/// meetings file. Refusals are HTTP statuses with the reason in the X-Gateway-Failure header.
/// </summary>
public sealed class StandInServer : IAsyncDisposable
{
    private const int SampleRate = 16000;
    private const int SegmentSamples = SampleRate;
    private const int PartialSamples = SampleRate / 2;

    private readonly WebApplication _app;
    private readonly StandInOptions _options;
    private int _disposed;

    private StandInServer(WebApplication app, StandInOptions options, int port)
    {
        _app = app;
        _options = options;
        Port = port;
    }

    public int Port { get; }

    public static async Task<StandInServer> StartAsync(StandInOptions options)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, options.Port));
        builder.Services.Configure<HostOptions>(host => host.ShutdownTimeout = TimeSpan.FromSeconds(1));
        var app = builder.Build();
        app.UseWebSockets();
        StandInServer? server = null;
        app.Map("/asr", context => server!.HandleAsrAsync(context));
        app.Map("/transcript", context => server!.HandleTranscriptAsync(context));
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        server = new StandInServer(app, options, new Uri(address).Port);
        return server;
    }

    /// <summary>
    /// Completes when the host stops, on Ctrl+C or SIGTERM.
    /// </summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private CancellationToken Stopping => _app.Lifetime.ApplicationStopping;

    private async Task HandleAsrAsync(HttpContext context)
    {
        var query = context.Request.Query;
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        if (!long.TryParse(query["time"], NumberStyles.None, CultureInfo.InvariantCulture, out _)
            || string.IsNullOrWhiteSpace(query["skey"]))
        {
            Refuse(context, StatusCodes.Status401Unauthorized, "AuthenticationFailed");
            return;
        }

        var language = query["lang"].ToString();
        string? target = query.ContainsKey("transLang") ? query["transLang"].ToString() : null;
        if (!_options.Languages.Contains(language) || (target is not null && !_options.Languages.Contains(target)))
        {
            Refuse(context, StatusCodes.Status403Forbidden, "UnsupportedLanguage");
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        using var stopping = Stopping.Register(socket.Abort);
        var segment = new List<short>(SegmentSamples);
        var sequence = 1L;
        int? pendingByte = null;
        var buffer = new byte[16384];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
                return;
            }

            if (result.MessageType == WebSocketMessageType.Text)
            {
                await SendAsync(socket, new { kind = "error", code = "PayloadInvalid", status = 400 });
                continue;
            }

            for (var index = 0; index < result.Count; index++)
            {
                if (pendingByte is not { } low)
                {
                    pendingByte = buffer[index];
                    continue;
                }

                pendingByte = null;
                segment.Add((short)(low | (buffer[index] << 8)));
                if (segment.Count == PartialSamples)
                {
                    await SendAsync(socket, Subtitle("asr", Describe(language, sequence, segment), false, sequence));
                }
                else if (segment.Count == SegmentSamples)
                {
                    await SendAsync(socket, Subtitle("asr", Describe(language, sequence, segment), true, sequence));
                    if (target is not null)
                    {
                        await SendAsync(socket, Subtitle("trans", Describe(target, sequence, segment), true, sequence));
                    }

                    segment.Clear();
                    sequence++;
                }
            }
        }
    }

    private async Task HandleTranscriptAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var hostCode = context.Request.Query["hostCode"].ToString().Trim();
        var meeting = _options.Meetings.FirstOrDefault(candidate => candidate.HostCode == hostCode);
        if (meeting is null)
        {
            Refuse(context, StatusCodes.Status404NotFound, "MeetingNotFound");
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        using var stopping = Stopping.Register(socket.Abort);
        await SendAsync(socket, new { kind = "meeting", title = meeting.Title });
        using var clientClosed = new CancellationTokenSource();
        var stream = StreamMeetingAsync(socket, meeting, clientClosed.Token);
        var buffer = new byte[1024];
        try
        {
            while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
            {
            }
        }
        catch (WebSocketException)
        {
            // The client went away without a close; the stream below ends on its own send failure.
        }

        clientClosed.Cancel();
        await stream;
        if (socket.State == WebSocketState.CloseReceived)
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
        }
    }

    /// <summary>
    /// Plays the meeting's lines in a loop, each as a partial original (its first half of words),
    /// the final original and, when given, the final translation, all under one seq. A meeting with
    /// no lines ends at once with a normal close.
    /// </summary>
    private async Task StreamMeetingAsync(WebSocket socket, StandInMeeting meeting, CancellationToken clientClosed)
    {
        try
        {
            if (meeting.Lines.Count == 0)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "meeting ended", CancellationToken.None);
                return;
            }

            for (var sequence = 1L; ; sequence++)
            {
                var (original, translation) = meeting.Lines[(int)((sequence - 1) % meeting.Lines.Count)];
                var words = original.Split(' ');
                var partial = words.Length > 1 ? string.Join(' ', words[..(words.Length / 2)]) : original;
                foreach (var message in new[]
                {
                    Subtitle("asr", partial, false, sequence),
                    Subtitle("asr", original, true, sequence),
                    translation is null ? null : Subtitle("trans", translation, true, sequence),
                })
                {
                    if (message is null)
                    {
                        continue;
                    }

                    clientClosed.ThrowIfCancellationRequested();
                    await SendAsync(socket, message);
                }

                await Task.Delay(_options.LineInterval, clientClosed);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or WebSocketException)
        {
            // The client closed or the server is stopping.
        }
    }

    private static void Refuse(HttpContext context, int status, string reason)
    {
        context.Response.StatusCode = status;
        context.Response.Headers["X-Gateway-Failure"] = reason;
    }

    private static object Subtitle(string kind, string text, bool final, long sequence) => new
    {
        kind,
        text,
        final,
        seq = sequence,
        ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    };

    /// <summary>
    /// The "recognised" text of a stretch of audio: its duration and RMS level, in the given language.
    /// </summary>
    private static string Describe(string language, long sequence, List<short> samples)
    {
        var sum = 0d;
        foreach (var sample in samples)
        {
            sum += (double)sample * sample;
        }

        var rms = Math.Sqrt(sum / Math.Max(samples.Count, 1));
        var level = rms > 0 ? Math.Max(20 * Math.Log10(rms / 32768), -96) : -96;
        var seconds = (samples.Count / (double)SampleRate).ToString("0.0", CultureInfo.InvariantCulture);
        var decibels = level.ToString("0", CultureInfo.InvariantCulture);
        return language switch
        {
            "en" => $"Segment {sequence}: {seconds} s of audio at {decibels} dBFS",
            "de" => $"Abschnitt {sequence}: {seconds} s Audio bei {decibels} dBFS",
            _ => $"第{sequence}段：{seconds}秒音频，电平{decibels}dBFS",
        };
    }

    private static Task SendAsync(WebSocket socket, object message) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true,
            CancellationToken.None);
}
