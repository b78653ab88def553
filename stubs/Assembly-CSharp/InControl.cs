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
        readonly global::System.Collections.Generic.Dictionary<global::InControl.InputControlType, global::InControl.InputControl> controls = new global::System.Collections.Generic.Dictionary<global::InControl.InputControlType, global::InControl.InputControl>();
        /// <summary>The device's control of that type, made when first asked for, as a host adds buttons to a pad.</summary>
        public global::InControl.InputControl GetControl(global::InControl.InputControlType type) { if (!controls.TryGetValue(type, out var control)) controls[type] = control = new global::InControl.InputControl { Target = type }; return control; }
        public void StopVibration() { }
        public void Vibrate(object p0, object p1) { }
        public bool HasControl(global::InControl.InputControlType type) => controls.ContainsKey(type);
        public bool IsAttached;
        public bool Passive;
        public bool AnyButtonIsPressed;
        public global::InControl.InputDeviceStyle DeviceStyle;
        public global::InControl.InputControl LeftStickX => GetControl(global::InControl.InputControlType.LeftStickX);
        public global::InControl.InputControl LeftStickY => GetControl(global::InControl.InputControlType.LeftStickY);
        public global::InControl.InputControl RightStickDown => GetControl(global::InControl.InputControlType.RightStickDown);
        public global::InControl.InputControl RightStickUp => GetControl(global::InControl.InputControlType.RightStickUp);
        public global::InControl.TwoAxisInputControl LeftStick { get; } = new global::InControl.TwoAxisInputControl();
        public global::InControl.TwoAxisInputControl RightStick { get; } = new global::InControl.TwoAxisInputControl();
        public bool AnyButtonWasPressed;
    }
}
namespace InControl { public class PlayerAction : global::InControl.OneAxisInputControl { 
        public void ListenForBindingReplacing(global::InControl.BindingSource p0) { }
        public void StopListeningForBinding() { }
        readonly global::System.Collections.Generic.List<global::InControl.BindingSource> bindings = new global::System.Collections.Generic.List<global::InControl.BindingSource>();
        public void ClearBindings() { bindings.Clear(); }
        public void AddBinding(object source) { if (Source(source) is { } binding && !bindings.Contains(binding)) bindings.Add(binding); }
        public void AddDefaultBinding(object source) => AddBinding(source);
        static global::InControl.BindingSource Source(object source) => source switch {
                global::InControl.InputControlType control => new global::InControl.DeviceBindingSource(control),
                global::InControl.Key key => new global::InControl.KeyBindingSource(key),
                global::InControl.Mouse mouse => new global::InControl.MouseBindingSource(mouse),
                _ => source as global::InControl.BindingSource };
        public global::System.Collections.ObjectModel.ReadOnlyCollection<global::InControl.BindingSource> UnfilteredBindings => bindings.AsReadOnly();
        public global::InControl.PlayerActionSet Owner;
        public global::InControl.InputDevice ActiveDevice;
        public object Name;
        public bool WasReleased;
        public void RemoveBinding(global::InControl.BindingSource binding) { bindings.Remove(binding); }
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
        LeftStickX,
        LeftStickY,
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
        private void Update() { if (joystickNames != null && devices != null && joystickNames.Length != devices.Count) DetachDevices(); }
        private void ReloadDevices() { DetachDevices(); QueryJoystickInfo(); }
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
        static readonly global::System.Collections.Generic.List<global::InControl.InputDevice> devices = new global::System.Collections.Generic.List<global::InControl.InputDevice>();
        public static void AttachDevice(global::InControl.InputDevice device) { if (!devices.Contains(device)) { devices.Add(device); device.IsAttached = true; } }
        public static void DetachDevice(global::InControl.InputDevice device) { if (devices.Remove(device)) device.IsAttached = false; }
        public static global::System.Collections.ObjectModel.ReadOnlyCollection<global::InControl.InputDevice> Devices => devices.AsReadOnly();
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
        public DeviceBindingSource(object control) { if (control is global::InControl.InputControlType type) Control = type; }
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
