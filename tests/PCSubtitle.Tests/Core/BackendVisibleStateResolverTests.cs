/*
 * Checks how the backend state shown to the user is chosen from the session state and two flags,
 * and when a subtitle may be presented.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.Tests.Core;

public sealed class BackendVisibleStateResolverTests
{
    [Fact]
    public void ResolveShowsPauseFirstAndRecognitionAsCapturingOrFinalizing()
    {
        // A set pause flag wins over Recognizing.
        Assert.Equal(BackendSessionState.Paused, BackendVisibleStateResolver.Resolve(BackendSessionState.Recognizing, true, true));
        Assert.Equal(BackendSessionState.ActiveCapturing, BackendVisibleStateResolver.Resolve(BackendSessionState.Recognizing, false, true));
        // When the second flag is false, ActiveCapturing is shown as Finalizing.
        Assert.Equal(BackendSessionState.Finalizing, BackendVisibleStateResolver.Resolve(BackendSessionState.ActiveCapturing, false, false));
        Assert.Equal(BackendSessionState.Reconnecting, BackendVisibleStateResolver.Resolve(BackendSessionState.Reconnecting, false, true));
        // With the flag false, a subtitle is refused when the two numbers differ and presented
        // when they match.
        Assert.False(BackendVisibleStateResolver.CanPresentSubtitle(false, 1, 2));
        Assert.True(BackendVisibleStateResolver.CanPresentSubtitle(false, 2, 2));
    }
}
