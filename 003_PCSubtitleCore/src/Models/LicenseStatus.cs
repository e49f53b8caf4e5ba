/*
 * Snapshot of a license's state, offline flag, optional expiry and message key. It also carries
 * init-only feature flags, languages and an issue sequence.
 */
using PCSubtitle.Core.Licensing;

namespace PCSubtitle.Core.Models;

public sealed record LicenseStatus(
    MockLicenseState State,
    bool IsOffline,
    DateTimeOffset? ExpiresAt,
    string MessageKey)
{
    public LicensedFeature Features { get; init; }

    public LicensedLanguage Languages { get; init; }

    public long IssueSequence { get; init; }
}
