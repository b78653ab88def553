/*
 * Tracks screen size, mode, focus and pause so drawing code can skip work, and resets the layout
 * and HUD flags whenever any of them changes.
 */
namespace Cyrorix.Silksong.Core;

internal sealed class DisplayPresentation
{
    private int width, height, mode, paintedFrame;
    private bool initialized, focused, paused, layout, painted;

    internal bool Drawable => width > 0 && height > 0 && !paused;
    internal bool Interactive => Drawable && focused;

    internal bool Observe(int newWidth, int newHeight, int newMode, bool newFocus, bool newPause)
    {
        if (initialized && width == newWidth && height == newHeight && mode == newMode
            && focused == newFocus && paused == newPause) return false;
        initialized = true;
        width = newWidth;
        height = newHeight;
        mode = newMode;
        focused = newFocus;
        paused = newPause;
        layout = painted = false;
        return true;
    }

    internal bool AllowLayout(bool isLayout)
    {
        if (!Drawable) return false;
        if (isLayout) layout = true;
        // Once a layout pass has been seen since the last change, later non-layout calls are
        // allowed too.
        return layout;
    }

    /// <summary>
    /// A HUD painted at frame 10 counts as recent at frames 10 and 11, but not at 12.
    /// </summary>
    internal bool HudPaintedRecently(int frame)
        => Drawable && painted && (paintedFrame == frame || paintedFrame + 1 == frame);

    internal void HudPainted(int frame)
    {
        painted = Drawable;
        paintedFrame = frame;
    }

    internal void ResetHud() => painted = false;
}
