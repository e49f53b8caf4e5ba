namespace PCSubtitle.Core.Models;

/// <summary>
/// Centralises the UI-visible session-state and active-epoch presentation rules.
/// </summary>
/// <remarks>
/// <para>
/// A locally paused card always shows
/// <see cref="BackendSessionState.Paused"/> regardless of the backend state or
/// whether audio is still being captured. <c>Recognizing</c> and <c>ActiveCapturing</c>
/// are presented as <see cref="BackendSessionState.ActiveCapturing"/> while audio
/// is capturing, and as <see cref="BackendSessionState.Finalizing"/> when audio
/// stops; every other backend state is passed through unchanged. A subtitle event is
/// presented only when its epoch equals the locally active epoch and the card is
/// not locally paused — so a stale or misordered event is suppressed.
/// </para>
/// </remarks>
public static class BackendVisibleStateResolver
{
    /// <summary>
    /// Paused wins over every backend state and capture flag, so it is checked first.
    /// </summary>
    public static BackendSessionState Resolve(BackendSessionState backendState, bool userPaused, bool isAudioCapturing)
    {
        // Checking this after the switch would let an active backend hide a local pause.
        if (userPaused)
        {
            return BackendSessionState.Paused;
        }

        // Without live audio, an active backend state is shown as finalizing rather than
        // capturing.
        return backendState switch
        {
            BackendSessionState.Recognizing or BackendSessionState.ActiveCapturing => isAudioCapturing
                ? BackendSessionState.ActiveCapturing
                : BackendSessionState.Finalizing,
            _ => backendState
        };
    }

    /// <summary>
    /// Returns whether <paramref name="eventEpoch"/> is current enough to present
    /// for the supplied local paused state and active epoch.
    /// </summary>
    /// <remarks>
    /// A locally paused card suppresses subtitle presentation regardless of epoch;
    /// otherwise an event is presented only when its epoch matches the locally
    /// active epoch. This suppresses events carrying a stale or misordered epoch.
    /// </remarks>
    public static bool CanPresentSubtitle(bool userPaused, long eventEpoch, long currentEpoch) =>
        !userPaused && eventEpoch == currentEpoch;
}
