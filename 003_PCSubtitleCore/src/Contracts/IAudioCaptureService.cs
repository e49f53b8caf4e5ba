using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Contracts;

/// <summary>
/// Local audio capture as the program drives it: the endpoint and its format are checked first,
/// then capture starts, pauses, resumes and stops, while status, level and device changes are
/// reported through the events.
/// </summary>
public interface IAudioCaptureService
{
    AudioCaptureStatus Status { get; }

    event EventHandler? DevicesChanged;
    event EventHandler? SelectedDeviceDisconnected;
    event EventHandler<AudioCaptureStatus>? StatusChanged;
    event EventHandler<AudioLevel>? LevelChanged;

    Task<IReadOnlyList<AudioDeviceDescriptor>> GetDevicesAsync(CancellationToken cancellationToken = default);

    Task BeginFormatDiscoveryAsync(AudioDeviceDescriptor device, CancellationToken cancellationToken = default);

    Task StartAsync(AudioDeviceDescriptor device, CancellationToken cancellationToken = default);

    Task StartAsync(AudioDeviceSelection selection, CancellationToken cancellationToken = default);

    Task PauseAsync(CancellationToken cancellationToken = default);

    Task ResumeAsync(CancellationToken cancellationToken = default);

    Task<bool> SetLevelMonitoringEnabledAsync(
        bool enabled,
        AudioDeviceSelection? selection = null,
        CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
