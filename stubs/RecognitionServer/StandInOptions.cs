namespace PCSubtitle.Stubs.RecognitionServer;

/// <summary>
/// Stand-in server settings: the port (0 picks a free one), the source languages the gateway serves,
/// the meetings file and the pause between streamed transcript lines.
/// </summary>
public sealed record StandInOptions(
    int Port,
    IReadOnlySet<string> Languages,
    IReadOnlyList<StandInMeeting> Meetings,
    TimeSpan LineInterval)
{
    public static readonly IReadOnlySet<string> AllLanguages = new HashSet<string> { "cn", "en", "de" };

    /// <summary>
    /// Reads --port, --languages, --transcript and --interval-ms; unknown arguments are refused.
    /// </summary>
    public static StandInOptions Parse(string[] args)
    {
        var port = 55667;
        IReadOnlySet<string> languages = AllLanguages;
        IReadOnlyList<StandInMeeting> meetings = [];
        var interval = TimeSpan.FromSeconds(1);
        for (var index = 0; index < args.Length; index += 2)
        {
            var value = index + 1 < args.Length
                ? args[index + 1]
                : throw new ArgumentException($"{args[index]} needs a value.");
            switch (args[index])
            {
                case "--port":
                    port = int.Parse(value);
                    break;
                case "--languages":
                    languages = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
                    break;
                case "--transcript":
                    meetings = StandInMeeting.Read(File.ReadAllLines(value));
                    break;
                case "--interval-ms":
                    interval = TimeSpan.FromMilliseconds(int.Parse(value));
                    break;
                default:
                    throw new ArgumentException($"Unknown argument {args[index]}.");
            }
        }

        return new StandInOptions(port, languages, meetings, interval);
    }
}

/// <summary>
/// One meeting of the transcript file: a line "@HOSTCODE Title" starts it, and each following line
/// is "original" or "original|translation". Blank lines and lines starting with # are skipped.
/// </summary>
public sealed record StandInMeeting(string HostCode, string Title, IReadOnlyList<(string Original, string? Translation)> Lines)
{
    public static IReadOnlyList<StandInMeeting> Read(IEnumerable<string> lines)
    {
        var meetings = new List<StandInMeeting>();
        List<(string, string?)>? current = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('@'))
            {
                var parts = line[1..].Split(' ', 2, StringSplitOptions.TrimEntries);
                current = [];
                meetings.Add(new StandInMeeting(parts[0], parts.Length > 1 ? parts[1] : parts[0], current));
                continue;
            }

            if (current is null)
            {
                throw new FormatException("A transcript line comes before the first @HOSTCODE line.");
            }

            var pair = line.Split('|', 2, StringSplitOptions.TrimEntries);
            current.Add((pair[0], pair.Length > 1 ? pair[1] : null));
        }

        return meetings;
    }
}
