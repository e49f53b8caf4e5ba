namespace PCSubtitle.Core.Models;

/// <summary>
/// How a capture device was chosen: the saved one, the default, or none at all.
/// </summary>
public enum AudioDeviceResolutionKind
{
    NoDevice = 0,
    Selected,
    DefaultSelected
}
