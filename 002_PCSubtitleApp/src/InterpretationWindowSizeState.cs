/*
 * Tracks the selected window size mode and remembers the mode active before full screen, so that
 * mode can be restored on exit.
 */
namespace PCSubtitle.App;

/// <summary>해석창 화면 크기 버튼의 한 묶음 선택 상태만 담당한다.</summary>
internal sealed class InterpretationWindowSizeState
{
    public InterpretationWindowSizeMode Current { get; private set; } = InterpretationWindowSizeMode.Custom;
    public InterpretationWindowSizeMode BeforeFullScreen { get; private set; } = InterpretationWindowSizeMode.Custom;
    public bool IsFullScreen => Current == InterpretationWindowSizeMode.FullScreen;
    public bool CanPersistGeometry => !IsFullScreen;

    public void Select(InterpretationWindowSizeMode mode)
    {
        if (mode == InterpretationWindowSizeMode.FullScreen)
        {
            // Re-selecting full screen keeps the remembered mode rather than overwriting it with
            // FullScreen.
            if (!IsFullScreen)
                BeforeFullScreen = Current;
            Current = mode;
            return;
        }

        Current = mode;
    }

    public InterpretationWindowSizeMode ExitFullScreen()
    {
        // Outside full screen, Current is returned unchanged.
        if (IsFullScreen)
            Current = BeforeFullScreen;
        return Current;
    }
}
