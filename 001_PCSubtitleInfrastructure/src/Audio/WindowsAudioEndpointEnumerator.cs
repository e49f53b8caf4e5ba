using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Infrastructure.Audio;

/// <summary>
/// Lists the active capture endpoints (microphones) without a capture service, marking the current
/// Multimedia default. Each endpoint is disposed as soon as it has been described.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsAudioEndpointEnumerator
{
    public static IReadOnlyList<AudioDeviceDescriptor> GetCaptureDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        string? defaultId = null;
        if (enumerator.TryGetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia, out var defaultDevice))
        {
            using var defaultDeviceToDispose = defaultDevice;
            defaultId = defaultDevice.ID;
        }
        var devices = new List<AudioDeviceDescriptor>();
        using var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        foreach (var endpoint in endpoints)
        {
            using var device = endpoint;
            devices.Add(new AudioDeviceDescriptor(
                device.ID,
                device.FriendlyName,
                AudioSourceKind.Microphone,
                string.Equals(device.ID, defaultId, StringComparison.Ordinal),
                device.State == DeviceState.Active));
        }
        return devices;
    }
}
