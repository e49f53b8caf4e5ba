#nullable enable

using System;
using PCSubtitle.Core.Licensing;

namespace PCSubtitle.Core.Models;

/// <summary>
/// G6 local-only Mock license settings. These settings never contact any service or
/// enforce subscription/licence/entitlement/payment/MDRM/Widevine/media-pipeline controls.
/// </summary>
public sealed record MockLicenseSettings
{
    /// <summary>
    /// Record properties use init accessors, so a changed state means building a new instance with
    /// a with-expression.
    /// </summary>
    public MockLicenseState State { get; init; }

    public bool IsOffline { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// Kept as a long and defaults to 0 when not set, like every other property here.
    /// </summary>
    public long AcceptedIssueSequence { get; init; }

    public LicensedFeature Features { get; init; }

    public LicensedLanguage Languages { get; init; }
}
