namespace PCSubtitle.Core.Models;

/// <summary>
/// Health of the captured input while capture runs.
/// </summary>
public enum AudioInputHealthState
{
    Ok = 0,
    Paused,
    SendingSilence,
    Restarting,
    Recovered,
    Degraded
}
