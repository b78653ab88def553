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
        public void SetSkipMode(global::GlobalEnums.SkipPromptMode p0) { }
        public bool acceptingInput;
        public global::HeroActions inputActions;
        public global::InControl.InputDevice gameController;
        public bool ForceDreamNailRePress;
        /// <summary>
        /// Always null in this stub, where the game returns the action bound to that button.
        /// </summary>
        public global::InControl.PlayerAction ActionButtonToPlayerAction(global::HeroActionButton actionButtonType) { return default; }
        public virtual void UpdateButtonQueueing() { }
        public virtual void PlayingInput() { }
        private global::HeroController heroCtrl;
        private global::PlayerData playerData;
        private float[] buttonQueueTimers;
        public bool PauseAllowed { get; set; }
        public virtual void SetActiveGamepadType(global::InControl.InputDevice p0) { }
        public virtual void MapControllerButtons() { }
        private bool readyToSkipCutscene;
        public global::GlobalEnums.SkipPromptMode SkipMode { get; set; }
        public void ControllerAttached(global::InControl.InputDevice inputDevice) { }
        public void ControllerActivated(global::InControl.InputDevice inputDevice) { }
        public void StartUIInput() { var ui = global::UIManager.instance; global::UnityEngine.EventSystems.EventSystem.current.sendNavigationEvents = true; ui.inputModule.allowMouseInput = true; }
        public void StopUIInput() { var ui = global::UIManager.instance; global::UnityEngine.EventSystems.EventSystem.current.sendNavigationEvents = false; ui.inputModule.allowMouseInput = false; }
}
