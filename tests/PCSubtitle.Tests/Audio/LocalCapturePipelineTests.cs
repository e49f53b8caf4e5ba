using System.Buffers.Binary;
using System.Collections.Concurrent;
using PCSubtitle.Core.Audio;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;
using PCSubtitle.Infrastructure.Audio;
using PCSubtitle.Infrastructure.Backend;
using PCSubtitle.Stubs.RecognitionServer;
using PCSubtitle.Tests.Backend;
using static PCSubtitle.Tests.Backend.BackendTestSupport;

namespace PCSubtitle.Tests.Audio;

public sealed class LocalCapturePipelineTests
{
    private static readonly TimeSpan Tick = RealtimeAudioOutputPipeline.FramePeriod;
    private const double ToneHz = 440;
    private const string SessionId = "local-session";

    /// <summary>Sequences of the paced frames that carry silence; the others carry the tone.</summary>
    internal static readonly int[] SilentSequences = [3, 4];

    /// <summary>
    /// Runs synthetic capture through the path WindowsAudioCaptureService joins (callback packets
    /// into the bounded queue, the consumer's converter and chunker, the realtime pipeline) into
    /// the given sink: 300 ms of a 48 kHz stereo float tone, five ticks, 200 ms more, two ticks.
    /// The sink thus gets seven frames, numbered 0 to 6; 3 and 4 are silence. Any
    /// ILocalPcmFrameSink can stand here, for example a SwitchablePcmFrameSink bound to a
    /// recognition session. Returns the level of the last converted packet.
    /// </summary>
    internal static async Task<AudioLevel> RunToneThroughCapturePathAsync(
        ILocalPcmFrameSink sink,
        AudioUplinkDiagnostics diagnostics)
    {
        var clock = new ManualMonotonicClock();
        var queue = new BoundedAudioPacketBuffer<byte[]>(32);
        var converter = new AudioFormatConverter(new InputAudioFormat(48000, 2, 32, AudioSampleEncoding.Float32));
        var chunker = new Pcm16FrameChunker();
        await using var pipeline = new RealtimeAudioOutputPipeline(sink, diagnostics, clock);
        await pipeline.StartAsync(SessionId, CancellationToken.None);

        var level = Deliver(StereoTonePackets(firstSample: 0, sampleCount: 14400));
        await clock.TickAsync(Tick, 5);
        level = Deliver(StereoTonePackets(firstSample: 14400, sampleCount: 9600));
        await clock.TickAsync(Tick, 2);
        await pipeline.StopAsync(CancellationToken.None);
        return level;

        AudioLevel Deliver(IEnumerable<byte[]> packets)
        {
            foreach (var packet in packets)
            {
                Assert.True(queue.TryWriteLatest(packet, out var evicted));
                Assert.Null(evicted);
            }
            var last = new AudioLevel(0, 0);
            while (queue.Reader.TryRead(out var packet))
            {
                queue.MarkRead();
                var converted = converter.Convert(packet);
                last = converted.Level;
                foreach (var frame in chunker.Push(converted.Pcm16))
                {
                    pipeline.WriteRealFrame(frame);
                }
            }
            return last;
        }
    }

    /// <summary>
    /// The k-th 16 kHz sample of the converted tone: the channel mean 0.4 sin, averaged over the
    /// three 48 kHz samples that end at 3k, so centred on 3k - 1. Valid from k = 1.
    /// </summary>
    internal static short ExpectedToneSample(int k)
    {
        var gain = Math.Sin(3 * Math.PI * ToneHz / 48000) / (3 * Math.Sin(Math.PI * ToneHz / 48000));
        return (short)Math.Round(0.4 * gain * Math.Sin(2 * Math.PI * ToneHz * (3 * k - 1) / 48000) * 32767);
    }

    [Fact]
    public async Task StereoFloatToneReachesTheBoundRecognitionSessionAsOrderedMonoFramesWithSilenceInTheGap()
    {
        await using var server = await StandInServer.StartAsync(
            new StandInOptions(0, StandInOptions.AllLanguages, [], TimeSpan.Zero));
        var settings = new AppSettings
        {
            RecognitionServerHost = $"ws://127.0.0.1:{server.Port}",
            RecognitionLanguage = "zh",
        };
        var diagnostics = new AudioUplinkDiagnostics();
        var switchable = new SwitchablePcmFrameSink(diagnostics);
        await using var session = CreateLocalSession(
            new InMemoryRecognitionClientParameterStore { Value = SigningKey }, switchable);
        var subtitles = new ConcurrentQueue<BackendSubtitleEvent>();
        session.SubtitleReceived += (_, subtitle) => subtitles.Enqueue(subtitle);
        await session.StartAsync(LocalOptions(settings), CancellationToken.None);
        // Records the frames the pipeline hands on that the bound session accepted.
        var sink = new RecordingSink(switchable);

        var level = await RunToneThroughCapturePathAsync(sink, diagnostics);

        var frames = sink.Frames;
        Assert.Equal(Enumerable.Range(0, 7).Select(i => (long)i), frames.Select(frame => frame.Sequence));
        Assert.All(frames, frame =>
        {
            Assert.Equal(SessionId, frame.LocalSessionId);
            Assert.Equal(3200, frame.Data.Length);
        });
        Assert.All(SilentSequences, sequence => Assert.All(frames[sequence].Data.ToArray(), value => Assert.Equal(0, value)));
        var tone = frames.Where(frame => !SilentSequences.Contains((int)frame.Sequence))
            .SelectMany(frame => Samples(frame.Data.Span))
            .ToArray();
        Assert.Equal(8000, tone.Length);
        for (var k = 1; k < tone.Length; k++)
        {
            Assert.InRange(tone[k] - ExpectedToneSample(k), -2, 2);
        }
        Assert.InRange(level.Peak, 0.59, 0.6);
        Assert.InRange(level.Rms, 0.29, 0.34);
        Assert.InRange(AudioLevelMeter.ToDisplayPercent(level.Peak), 92, 93);

        var snapshot = diagnostics.Snapshot();
        Assert.Equal((5L, 2L, 0L), (snapshot.PacerRealFrames, snapshot.PacerSilenceFrames, snapshot.PacerAlive));

        // The stand-in describes its first half second as received: frames 0 to 4, three of tone
        // (-11 dBFS alone) and then the two of silence, which bring the level to -13 dBFS.
        await WaitUntilAsync(() => !subtitles.IsEmpty);
        var partial = Assert.Single(subtitles);
        Assert.False(partial.IsFinal);
        Assert.Equal("第1段：0.5秒音频，电平-13dBFS", partial.Text);
    }

    [Fact]
    public async Task PacerSendsOneFramePerTickOldestFirstAndNeverBursts()
    {
        var sink = new RecordingSink();
        var diagnostics = new AudioUplinkDiagnostics();
        var clock = new ManualMonotonicClock();
        var paced = new ConcurrentQueue<bool>();
        await using var pipeline = new RealtimeAudioOutputPipeline(sink, diagnostics, clock);
        pipeline.FramePaced += status => paced.Enqueue(status.IsSilence);
        await pipeline.StartAsync(SessionId, CancellationToken.None);

        // Seven frames for a buffer of five: the two oldest are dropped.
        for (byte marker = 1; marker <= 7; marker++)
        {
            pipeline.WriteRealFrame(Enumerable.Repeat(marker, 3200).ToArray());
        }
        // Three and a half periods late: one frame, two missed ticks, and the grid is kept.
        await clock.TickAsync(TimeSpan.FromMilliseconds(350));
        Assert.Single(sink.Frames);
        Assert.Equal(3, sink.Frames[0].Data.Span[0]);
        await clock.TickAsync(TimeSpan.FromMilliseconds(50));
        Assert.Equal(4, sink.Frames[1].Data.Span[0]);

        // Clear drops what waits, so the next tick is silence.
        pipeline.Clear();
        await clock.TickAsync(Tick);

        Assert.Equal(new[] { false, false, true }, paced);
        Assert.All(sink.Frames[2].Data.ToArray(), value => Assert.Equal(0, value));
        var snapshot = diagnostics.Snapshot();
        Assert.Equal(2, snapshot.PacerMissedTicks);
        Assert.Equal(2, snapshot.CaptureBufferDroppedOldest);
        Assert.Equal(5, snapshot.CaptureBufferHighWatermark);
        Assert.Equal(0, snapshot.CaptureBufferDepth);
        Assert.Equal(1, snapshot.PacerAlive);

        await pipeline.StopAsync(CancellationToken.None);
        Assert.Equal(0, diagnostics.Snapshot().PacerAlive);
        Assert.Equal(3, sink.Frames.Count);
    }

    [Fact]
    public void ConverterReadsEveryIntegerWidthCarriesSplitBlocksAndRefusesTheRest()
    {
        // 0.2 s of 44.1 kHz mono whose values are exact in 16 bits, so every width and float
        // decode to the same samples and must give identical output.
        var values = Enumerable.Range(0, 8820)
            .Select(n => (int)Math.Round(Math.Sin(2 * Math.PI * 300 * n / 44100) * 12000))
            .ToArray();
        var encodings = new (InputAudioFormat Format, byte[] Bytes)[]
        {
            (new(44100, 1, 32, AudioSampleEncoding.Float32), Encode(values, 4, (v, b) => BinaryPrimitives.WriteSingleLittleEndian(b, v / 32768f))),
            (new(44100, 1, 16, AudioSampleEncoding.Pcm16), Encode(values, 2, (v, b) => BinaryPrimitives.WriteInt16LittleEndian(b, (short)v))),
            (new(44100, 1, 24, AudioSampleEncoding.Pcm16), Encode(values, 3, (v, b) => { b[0] = (byte)(v << 8); b[1] = (byte)v; b[2] = (byte)(v >> 8); })),
            (new(44100, 1, 32, AudioSampleEncoding.Pcm16), Encode(values, 4, (v, b) => BinaryPrimitives.WriteInt32LittleEndian(b, v << 16)))
        };
        var reference = new AudioFormatConverter(encodings[0].Format).Convert(encodings[0].Bytes).Pcm16;
        Assert.InRange(reference.Length / 2, 3199, 3201);
        foreach (var (format, bytes) in encodings)
        {
            var converter = new AudioFormatConverter(format);
            var chunker = new Pcm16FrameChunker();
            var frames = new List<byte[]>();
            // Pieces of 7 bytes split nearly every sample block.
            for (var offset = 0; offset < bytes.Length; offset += 7)
            {
                frames.AddRange(chunker.Push(converter.Convert(bytes.AsSpan(offset, Math.Min(7, bytes.Length - offset))).Pcm16));
            }
            Assert.Equal(reference.Take(frames.Count * 3200), frames.SelectMany(frame => frame));
        }

        // Going up in rate, the samples between two inputs are interpolated.
        var upsampled = new AudioFormatConverter(new InputAudioFormat(8000, 1, 16, AudioSampleEncoding.Pcm16))
            .Convert(Encode([1000, 3000, 5000], 2, (v, b) => BinaryPrimitives.WriteInt16LittleEndian(b, (short)v))).Pcm16;
        Assert.Equal(new short[] { 1000, 2000, 3000, 4000, 5000 }, Samples(upsampled));

        // A residue dropped at a pause is not joined to the audio after it.
        var pauseChunker = new Pcm16FrameChunker();
        Assert.Empty(pauseChunker.Push(new byte[3000]));
        pauseChunker.DiscardResidual();
        Assert.Empty(pauseChunker.Push(Enumerable.Repeat((byte)9, 3000).ToArray()));
        Assert.All(Assert.Single(pauseChunker.Push(Enumerable.Repeat((byte)9, 200).ToArray())), value => Assert.Equal(9, value));

        Assert.Throws<NotSupportedException>(() => new AudioFormatConverter(new(48000, 2, 8, AudioSampleEncoding.Pcm16)));
        Assert.Throws<NotSupportedException>(() => new AudioFormatConverter(new(48000, 2, 64, AudioSampleEncoding.Float32)));
        Assert.Throws<NotSupportedException>(() => new AudioFormatConverter(new(48000, 0, 16, AudioSampleEncoding.Pcm16)));
    }

    [Fact]
    public async Task PacketQueueKeepsTheNewestAndHandsBackWhatItEvicts()
    {
        var queue = new BoundedAudioPacketBuffer<string>(2);

        Assert.True(queue.TryWriteLatest("a", out var evicted) && evicted is null);
        Assert.True(queue.TryWriteLatest("b", out evicted) && evicted is null);
        Assert.True(queue.TryWriteLatest("c", out evicted));
        Assert.Equal("a", evicted);
        // A packet taken and marked read frees its place.
        Assert.True(queue.Reader.TryRead(out var read));
        queue.MarkRead();
        Assert.Equal("b", read);
        Assert.True(queue.TryWriteLatest("d", out evicted) && evicted is null);
        Assert.Equal(2, queue.HighWatermark);

        queue.Complete();
        Assert.False(queue.TryWriteLatest("e", out evicted));
        Assert.Null(evicted);
        var drained = new List<string>();
        await foreach (var packet in queue.Reader.ReadAllAsync())
        {
            drained.Add(packet);
        }
        Assert.Equal(new[] { "c", "d" }, drained);
    }

    private static IEnumerable<byte[]> StereoTonePackets(int firstSample, int sampleCount)
    {
        var bytes = new byte[sampleCount * 8];
        for (var i = 0; i < sampleCount; i++)
        {
            var sine = Math.Sin(2 * Math.PI * ToneHz * (firstSample + i) / 48000);
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 8), (float)(0.6 * sine));
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 8 + 4), (float)(0.2 * sine));
        }
        // Callback buffers of 3998 bytes end inside a sample block.
        return bytes.Chunk(3998);
    }

    private static byte[] Encode(int[] values, int width, Action<int, Span<byte>> write)
    {
        var bytes = new byte[values.Length * width];
        for (var i = 0; i < values.Length; i++)
        {
            write(values[i], bytes.AsSpan(i * width, width));
        }
        return bytes;
    }

    private static short[] Samples(ReadOnlySpan<byte> pcm16)
    {
        var samples = new short[pcm16.Length / 2];
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm16[(i * 2)..]);
        }
        return samples;
    }

    /// <summary>
    /// Keeps every frame written to it, or, with a next sink, passes each frame on and keeps the
    /// ones that sink accepted.
    /// </summary>
    private sealed class RecordingSink(ILocalPcmFrameSink? next = null) : ILocalPcmFrameSink
    {
        private readonly ConcurrentQueue<PcmAudioFrame> _frames = new();

        public IReadOnlyList<PcmAudioFrame> Frames => _frames.ToArray();

        public bool TryWrite(PcmAudioFrame frame)
        {
            if (next is not null && !next.TryWrite(frame))
            {
                return false;
            }

            _frames.Enqueue(frame);
            return true;
        }
    }
}
