namespace PCSubtitle.Core.Models;

/// <summary>
/// The meeting displayed on the second step of the host-code selection flow.
/// </summary>
public sealed record MeetingLookupResult(string Title);
