// Stand-in for the game (InputHandler): only the members the plug-in calls; no rendering, physics or game logic.
using UnityEngine;

public class InputHandler : MonoBehaviour
{
    /// <summary>The game shows the cursor in menus and hides and locks it in play.</summary>
    static void SetCursorEnabled(bool isEnabled)
    {
        Cursor.visible = isEnabled;
        Cursor.lockState = isEnabled ? CursorLockMode.None : CursorLockMode.Locked;
    }
        public void StartAcceptingInput() { }
        public void SetSkipMode(object p0) { }
        public bool acceptingInput;
        public global::HeroActions inputActions;
        public global::InControl.InputDevice gameController;
        public bool ForceDreamNailRePress;
        public void ActionButtonToPlayerAction() { }
}
