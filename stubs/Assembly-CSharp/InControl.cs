// Stand-in for the game's bundled input library (InControl): only the members the plug-in calls; no rendering, physics or game logic.
// Devices and their controls are fed by the host's script.
namespace InControl
{
    public class InputDevice
    {
        public static readonly InputDevice Null = new InputDevice("None");
        public InputDevice(string name) { Name = name; }
        public InputDevice() : this("") { }
        public string Name { get; protected set; }
            public global::InControl.InputControl GetControl(object p0) { return default; }
        public void StopVibration() { }
        public void Vibrate(object p0, object p1) { }
        public bool HasControl(object p0) { return default; }
        public bool IsAttached;
        public bool Passive;
        public bool AnyButtonIsPressed;
        public global::InControl.InputDeviceStyle DeviceStyle;
        public global::UnityEngine.GameObject LeftStickX;
        public global::UnityEngine.GameObject LeftStickY;
        public global::InControl.InputControl RightStickDown;
        public global::InControl.InputControl RightStickUp;
        public global::InControl.TwoAxisInputControl LeftStick;
        public global::InControl.TwoAxisInputControl RightStick;
        public bool AnyButtonWasPressed;
    }
}
namespace InControl { public class PlayerAction : global::InControl.OneAxisInputControl { 
        public void ListenForBindingReplacing(global::InControl.BindingSource p0) { }
        public void StopListeningForBinding() { }
        public void ClearBindings() { }
        public void AddBinding(object p0) { }
        public void AddDefaultBinding(object p0) { }
        public global::System.Collections.ObjectModel.ReadOnlyCollection<global::InControl.BindingSource> UnfilteredBindings;
        public global::InControl.PlayerActionSet Owner;
        public global::InControl.InputDevice ActiveDevice;
        public object Name;
        public bool WasReleased;
        public void RemoveBinding(global::InControl.BindingSource p0) { }
} }
namespace InControl { public abstract class PlayerActionSet { 
        public void ClearInputState() { }
        public global::InControl.InputDevice Device;
        public virtual void Update() { }
} }
namespace InControl { public class BindingSource { 
        public bool GetState(global::InControl.InputDevice p0) { return default; }
        public string Name;
} }
namespace InControl { public enum InputDeviceStyle { 
        Unknown,
        PlayStation2,
        PlayStationMove,
        NintendoSwitch,
        PlayStation4,
        PlayStation5,
        AppleMFi,
} }
namespace InControl { public class HollowKnightInputModule : global::UnityEngine.EventSystems.StandaloneInputModule { 
        public global::InControl.PlayerAction SubmitAction { get; set; }
        public global::InControl.PlayerAction CancelAction { get; set; }
        public global::InControl.PlayerAction JumpAction { get; set; }
        public global::InControl.PlayerAction CastAction { get; set; }
        public global::InControl.PlayerAction AttackAction { get; set; }
        public global::InControl.PlayerTwoAxisAction MoveAction { get; set; }
} }
namespace InControl { public enum InputControlType { 
        DPadLeft,
        DPadRight,
        LeftStickLeft,
        LeftStickRight,
        DPadUp,
        DPadDown,
        LeftStickUp,
        LeftStickDown,
        Action1,
        Action2,
        LeftBumper,
        RightBumper,
        Action3,
        Action4,
        LeftTrigger,
        RightTrigger,
        LeftStickButton,
        RightStickButton,
        RightStickUp,
        RightStickDown,
        RightStickLeft,
        RightStickRight,
        Start,
        Back,
        Select,
        Options,
        Share,
        TouchPadButton,
        Plus,
        Minus,
        Menu,
        RightCommand,
        None,
} }
namespace InControl { public class UnityInputDeviceManager : global::UnityEngine.MonoBehaviour { 
        private string[] joystickNames;
        private global::System.Collections.Generic.List<global::InControl.InputDevice> devices;
        private void DetachDevices() { }
        public virtual void QueryJoystickInfo() { }
        public virtual void DetectJoystickDevice(string unityJoystickName) { }
        private void Update() { }
        private void ReloadDevices() { }
} }
namespace InControl { public class InputControl : global::InControl.OneAxisInputControl { 
        public global::InControl.InputControlType Target;
        public string Handle;
        public float Value;
} }
namespace InControl { public class TwoAxisInputControl {
        public global::UnityEngine.Vector2 Vector;
} }
namespace InControl { public enum Key { 
        None,
        Equals,
        Control,
        LeftControl,
        RightControl,
        Shift,
        LeftShift,
        RightShift,
        Alt,
        LeftAlt,
        RightAlt,
        Command,
        LeftCommand,
        RightCommand,
        Escape,
        Backspace,
        PadMultiply,
        L,
        Space,
        Comma,
        Period,
        Semicolon,
        Slash,
        Minus,
} }
namespace InControl { public class PlayerTwoAxisAction : global::InControl.OneAxisInputControl { 
        public global::UnityEngine.Vector2 Value;
        public static explicit operator global::UnityEngine.Vector2(global::InControl.PlayerTwoAxisAction action) => action.Value;
} }
namespace InControl { public class NewUnityInputDevice : global::InControl.InputDevice { 
        private global::UnityEngine.InputSystem.Gamepad UnityGamepad;
} }
namespace InControl { public struct InputDeviceInfo { 
        public int vendorID;
        public int productID;
        public string serialNumber;
        public string location;
        public object name;
} }
namespace InControl { public class InputManager { 
        public static void DetachDevice(global::InControl.InputDevice p0) { }
        public static global::System.Collections.ObjectModel.ReadOnlyCollection<global::InControl.InputDevice> Devices;
        public static bool IsSetup;
} }
namespace InControl { public class KeyBindingSource : global::InControl.BindingSource { 
        public KeyBindingSource(object p0) { }
        public KeyBindingSource(global::InControl.Key p0) { }
        public global::InControl.KeyCombo Control;
} }
namespace InControl { public class BindingListenOptions { 
        public bool IncludeKeys;
        public bool IncludeMouseButtons;
        public bool IncludeControllers;
        public bool IncludeNonStandardControls;
        public bool IncludeModifiersAsFirstClassKeys;
        public uint MaxAllowedBindings;
        public bool AllowDuplicateBindingsPerSet;
        public bool RejectRedundantBindings;
        public global::System.Func<global::InControl.PlayerAction, global::InControl.BindingSource, bool> OnBindingFound;
        public global::System.Action<global::InControl.PlayerAction, global::InControl.BindingSource> OnBindingAdded;
        public global::System.Action<global::InControl.PlayerAction, global::InControl.BindingSource, global::InControl.BindingSourceRejectionType> OnBindingRejected;
} }
namespace InControl { public class DeviceBindingSource : global::InControl.BindingSource { 
        public DeviceBindingSource(object p0) { }
        public global::InControl.InputControlType Control;
} }
namespace InControl { public class MouseBindingSource : global::InControl.BindingSource { 
        public MouseBindingSource(global::InControl.Mouse control) { Control = control; }
        public global::InControl.Mouse Control;
} }
namespace InControl { public enum Mouse { None, NegativeX, LeftButton, RightButton, MiddleButton, Button4, Button5 } }
namespace InControl { public class NativeInputDevice : global::InControl.InputDevice { 
        public global::InControl.InputDeviceInfo Info;
} }
namespace InControl { public class XInputDevice : global::InControl.InputDevice { 
        public int DeviceIndex;
} }
namespace InControl { public class UnityInputDevice : global::InControl.InputDevice { 
        public int JoystickId;
} }
namespace InControl { public class OneAxisInputControl { 
        public bool IsPressed { get; set; }
        public bool WasPressed { get; set; }
} }
namespace InControl { public struct KeyCombo { 
        public global::InControl.Key GetInclude(int p0) { return default; }
        public int IncludeCount;
} }
namespace InControl { public enum InputDeviceClass { 
        Keyboard,
        Mouse,
} }
namespace InControl { public enum BindingSourceRejectionType { None, DuplicateBindingOnAction, DuplicateBindingOnActionSet } }
// RightCommandControl is called without a using of InControl, so its extension class is global.
public static class InputDeviceStyleExtensions {
        /// <summary>The right-hand menu button of a controller style.</summary>
        public static global::InControl.InputControlType RightCommandControl(this global::InControl.InputDeviceStyle style) {
                switch (style) {
                        case global::InControl.InputDeviceStyle.PlayStation4: case global::InControl.InputDeviceStyle.PlayStation5: return global::InControl.InputControlType.Options;
                        case global::InControl.InputDeviceStyle.NintendoSwitch: return global::InControl.InputControlType.Plus;
                        case global::InControl.InputDeviceStyle.AppleMFi: return global::InControl.InputControlType.Menu;
                        default: return global::InControl.InputControlType.Start;
                }
        }
}
