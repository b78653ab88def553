/*
 * Decides each frame whether a button shared with the game's own action becomes a rescue taunt. A
 * press that starts while eligible, with the other button up, is held back as Suppressed.
 * Releasing it within duration gives Pressed for one frame and Released on the next. A release
 * that is too late, cancelled or ineligible gives Suppressed, and Native passes input through.
 */
namespace Cyrorix.Silksong.Core;

internal sealed class RescueTauntGesture
{
    private int frame = -1;
    private bool previousHeld;
    private bool pending;
    private bool cancelled;
    private float downAt;
    internal TauntInput Input { get; private set; }

    internal bool Sampled(int currentFrame) => frame == currentFrame;

    internal void Update(int currentFrame, float now, float duration, bool sharedHeld, bool otherHeld, bool eligible)
    {
        // Only the first call in a frame counts, so every caller that frame sees the same Input.
        if (Sampled(currentFrame)) return;
        frame = currentFrame;
        var previouslyPressed = Input == TauntInput.Pressed;
        Input = TauntInput.Native;
        if (sharedHeld)
        {
            if (!previousHeld && eligible && !otherHeld) { pending = true; downAt = now; }
            if (pending && !eligible) cancelled = true;
            if (pending && !otherHeld) Input = TauntInput.Suppressed;
        }
        else if (pending)
        {
            // With duration 0.3 and the press at 10.0, a release at 10.2 gives Pressed and a
            // release at 10.4 gives Suppressed.
            if (!otherHeld) Input = eligible && !cancelled && PartyMath.Finite(now) && now >= downAt &&
                now - downAt < duration ? TauntInput.Pressed : TauntInput.Suppressed;
            pending = cancelled = false;
        }
        // Released is emitted only while the other button is up.
        if (previouslyPressed && Input != TauntInput.Pressed && !otherHeld)
            Input = TauntInput.Released;
        previousHeld = sharedHeld;
    }

    /// <summary>
    /// A held press is marked cancelled, so its release yields Suppressed rather than Pressed.
    /// </summary>
    internal void Cancel()
    {
        if (pending) cancelled = true;
        Input = pending ? TauntInput.Suppressed : TauntInput.Native;
    }
}
