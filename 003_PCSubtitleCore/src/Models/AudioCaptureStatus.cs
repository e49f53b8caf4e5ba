/*
 * Immutable capture status: state, message key, optional session ID, input health defaulting to
 * Ok, and a silence-substitution flag.
 */
namespace PCSubtitle.Core.Models;

public sealed record AudioCaptureStatus(
    AudioCaptureState State,
    string MessageKey,
    string? LocalSessionId = null,
    AudioInputHealthState InputHealth = AudioInputHealthState.Ok,
    bool UsingSilenceSubstitution = false);
