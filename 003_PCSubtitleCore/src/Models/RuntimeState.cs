/*
 * Seven runtime states; Unlicensed is value 0 and so the default.
 */
namespace PCSubtitle.Core.Models;

public enum RuntimeState
{
    Unlicensed,
    Idle,
    Starting,
    Listening,
    RecoveringDevice,
    ReconnectingService,
    Faulted
}
