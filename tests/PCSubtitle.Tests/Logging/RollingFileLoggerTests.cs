/*
 * Tests the rolling file logger. Each call writes one line of timestamp, level, event name and
 * message into pcsubtitle.log, with line breaks in the message turned into spaces. An exception is
 * logged only by type name and HResult, so its message stays out of the file. When the file
 * reaches its size limit it is rolled to pcsubtitle.1.log, and only those two files remain.
 */
using PCSubtitle.Core.Contracts;
using PCSubtitle.Infrastructure.Logging;

namespace PCSubtitle.Tests.Logging;

public sealed class RollingFileLoggerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pcsubtitle-log-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void EachCallWritesOneLineAndAnExceptionOnlyByTypeAndHResult()
    {
        IPrivacySafeLogger logger = new RollingFileLogger(_folder, RollingFileLogger.DefaultMaxFileBytes);

        logger.Information("app.started", "Version=1.0");
        // The newline in the message becomes a space, so the entry stays one line.
        logger.Warning("subtitle.bar_stalled", "Gap=3s.\nNext");
        // The exception message must not reach the file; only its type and HResult are written.
        logger.LogError("recognition.start_failed", "Failure=X.", new InvalidDataException("secret subtitle text"));

        var lines = File.ReadAllLines(Path.Combine(_folder, "pcsubtitle.log"));
        Assert.Equal(3, lines.Length);
        Assert.Matches(@"^\d{4}-\d{2}-\d{2}T\S+ INFO app\.started Version=1\.0$", lines[0]);
        Assert.EndsWith("WARN subtitle.bar_stalled Gap=3s. Next", lines[1]);
        Assert.EndsWith("ERROR recognition.start_failed Failure=X. Exception=InvalidDataException;HResult=0x80131501", lines[2]);
        Assert.DoesNotContain("secret", string.Concat(lines));
    }

    [Fact]
    public void TheFileRollsOverAtTheSizeLimit()
    {
        // A 200-byte limit makes the file roll over a few times in ten writes.
        var logger = new RollingFileLogger(_folder, 200);

        for (var index = 0; index < 10; index++)
            logger.Information("subtitle.fresh_receive", $"Index={index};Padding=0123456789012345678901234567890123456789");

        var current = Path.Combine(_folder, "pcsubtitle.log");
        var rolled = Path.Combine(_folder, "pcsubtitle.1.log");
        Assert.InRange(new FileInfo(current).Length, 1, 200);
        Assert.InRange(new FileInfo(rolled).Length, 1, 200);
        Assert.EndsWith("Index=9;Padding=0123456789012345678901234567890123456789", File.ReadAllLines(current)[^1]);
        // After several rollovers only the current and one rolled file remain, both within the
        // limit.
        Assert.Equal(2, Directory.GetFiles(_folder).Length);
    }
}
