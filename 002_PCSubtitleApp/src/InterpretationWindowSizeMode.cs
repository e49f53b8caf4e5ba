/*
 * Names the size choices for the interpretation window.
 */
namespace PCSubtitle.App;

internal enum InterpretationWindowSizeMode
{
    Standard,
    Large,
    WorkArea,
    FullScreen,
    Custom
}
