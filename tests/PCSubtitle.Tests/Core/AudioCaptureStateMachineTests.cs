/*
 * Checks the capture state machine's transitions and the device selection rules. The first test
 * walks a single machine through a sequence of calls in which each Try method returns whether the
 * move was accepted, so every false asserts a move refused from the current state. The second test
 * resolves devices from a fixed list and checks that a missing or unavailable choice is replaced
 * by the system default only when asked to, and which sources may recover when no samples arrive.
 */
using PCSubtitle.Core.Audio;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Tests.Core;

public sealed class AudioCaptureStateMachineTests
{
    [Fact]
    public void CaptureStartsPausesResumesAndStops()
    {
        var machine = new AudioCaptureStateMachine();

        // Pause is refused before capture has started.
        Assert.False(machine.TryPause());
        Assert.True(machine.TryStart());
        // A second start is refused while the first is still Starting. MarkStarted then moves the
        // machine on, and Start stays refused.
        Assert.False(machine.TryStart());
        Assert.Equal(AudioCaptureState.Starting, machine.State);
        machine.MarkStarted();
        Assert.False(machine.TryStart());
        Assert.True(machine.TryPause());
        Assert.False(machine.TryPause());
        // Resume returns to Starting rather than straight to running, and a second resume is
        // refused until MarkStarted is called.
        Assert.True(machine.TryResume());
        Assert.Equal(AudioCaptureState.Starting, machine.State);
        Assert.False(machine.TryResume());
        machine.MarkStarted();
        // After the device is lost, Pause is refused but Start is accepted again.
        machine.MarkDeviceLost();
        Assert.Equal(AudioCaptureState.DeviceUnavailable, machine.State);
        Assert.False(machine.TryPause());
        Assert.True(machine.TryStart());
        // Stop is accepted even from a faulted state, and a second Stop is refused.
        machine.MarkFaulted();
        Assert.True(machine.TryStop());
        Assert.False(machine.TryStop());
        Assert.Equal(AudioCaptureState.Stopped, machine.State);
    }

    [Fact]
    public void DeviceResolutionNeverSwitchesSilentlyToAnotherDevice()
    {
        // In this list mic-2 is the microphone returned as the default, and mic-3, whose last flag
        // is false, cannot be selected.
        var devices = new[]
        {
            new AudioDeviceDescriptor("mic-1", "Mic 1", AudioSourceKind.Microphone, false, true),
            new AudioDeviceDescriptor("mic-2", "Mic 2", AudioSourceKind.Microphone, true, true),
            new AudioDeviceDescriptor("mic-3", "Mic 3", AudioSourceKind.Microphone, false, false),
            new AudioDeviceDescriptor("out-1", "Speakers", AudioSourceKind.SystemOutputLoopback, false, true)
        };

        Assert.Equal(("mic-1", AudioDeviceResolutionKind.Selected), Pick(AudioDeviceSelectionResolver.Resolve(AudioSourceKind.Microphone, "mic-1", devices)));
        // Choosing mic-3 gives NoDevice instead of switching quietly to mic-2; only
        // followSystemDefault allows the switch.
        Assert.Equal((null, AudioDeviceResolutionKind.NoDevice), Pick(AudioDeviceSelectionResolver.Resolve(AudioSourceKind.Microphone, "mic-3", devices)));
        Assert.Equal(("mic-2", AudioDeviceResolutionKind.DefaultSelected), Pick(AudioDeviceSelectionResolver.Resolve(AudioSourceKind.Microphone, "mic-3", devices, followSystemDefault: true)));
        // A null or whitespace choice resolves to the default device.
        Assert.Equal(("mic-2", AudioDeviceResolutionKind.DefaultSelected), Pick(AudioDeviceSelectionResolver.Resolve(AudioSourceKind.Microphone, null, devices)));
        Assert.Equal(("out-1", AudioDeviceResolutionKind.DefaultSelected), Pick(AudioDeviceSelectionResolver.Resolve(AudioSourceKind.SystemOutputLoopback, " ", devices)));
        Assert.Equal((null, AudioDeviceResolutionKind.NoDevice), Pick(AudioDeviceSelectionResolver.Resolve(AudioSourceKind.SystemOutputLoopback, null, devices, followSystemDefault: true)));

        // Recovery from missing samples applies only to a microphone with the flag set, and never
        // to loopback.
        Assert.True(AudioCallbackHealthPolicy.ShouldRecoverFromNoSamples(AudioSourceKind.Microphone, true));
        Assert.False(AudioCallbackHealthPolicy.ShouldRecoverFromNoSamples(AudioSourceKind.Microphone, false));
        Assert.False(AudioCallbackHealthPolicy.ShouldRecoverFromNoSamples(AudioSourceKind.SystemOutputLoopback, true));
    }

    /// <summary>
    /// Pick reduces a resolution to its device id and kind, so a tuple comparison covers both.
    /// </summary>
    private static (string? Id, AudioDeviceResolutionKind Kind) Pick(AudioDeviceResolution resolution) => (resolution.Device?.Id, resolution.Kind);
}
