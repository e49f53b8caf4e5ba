namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Composed text of one side of a group; the first <see cref="FinalLength"/> characters are final.
/// </summary>
public sealed record InterpretationDisplayText(string Text, int FinalLength);

/// <summary>
/// One display group of the interpretation screen: its original and translation, and the time of its
/// earliest entry.
/// </summary>
public sealed record InterpretationDisplayGroup(
    long SequenceId,
    DateTimeOffset Timestamp,
    InterpretationDisplayText Original,
    InterpretationDisplayText Translation);

/// <summary>
/// What the screen shows after a push: the closed history groups, the current group, and whether the
/// history changed.
/// </summary>
public sealed record InterpretationDisplayChange(
    IReadOnlyList<InterpretationDisplayGroup> History,
    InterpretationDisplayGroup? Current,
    bool HistoryChanged);
