namespace PCSubtitle.Core.Models;

/// <summary>
/// Spacing between history lines on the interpretation screen.
/// </summary>
public enum InterpretationHistoryDensity
{
    Compact = 0,
    Comfortable = 1,
    Spacious = 2
}
