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
        /// <summary>
        /// Both vibration calls do nothing here, while InControl passes the motor strengths to the
        /// device.
        /// </summary>
        public void StopVibration() { }
        public void Vibrate(object p0, object p1) { }
        public bool HasControl(global::InControl.InputControlType type) => controls.ContainsKey(type);
        internal global::System.Collections.Generic.IEnumerable<global::InControl.InputControl> Controls => controls.Values;
        public bool IsAttached;
        public bool Passive;
        /// <summary>
        /// A plain field the host sets, where InControl works it out from the device's controls;
        /// the same holds for AnyButtonWasPressed.
        /// </summary>
        public bool AnyButtonIsPressed;
        public global::InControl.InputDeviceStyle DeviceStyle;
        public global::InControl.InputControl LeftStickX => GetControl(global::InControl.InputControlType.LeftStickX);
        public global::InControl.InputControl LeftStickY => GetControl(global::InControl.InputControlType.LeftStickY);
        public global::InControl.InputControl RightStickDown => GetControl(global::InControl.InputControlType.RightStickDown);
        public global::InControl.InputControl RightStickUp => GetControl(global::InControl.InputControlType.RightStickUp);
        /// <summary>
        /// Each stick here is a separate object whose Vector the host sets; it is not tied to the
        /// LeftStickX or LeftStickY controls as it is in InControl.
        /// </summary>
        public global::InControl.TwoAxisInputControl LeftStick { get; } = new global::InControl.TwoAxisInputControl();
        public global::InControl.TwoAxisInputControl RightStick { get; } = new global::InControl.TwoAxisInputControl();
        public bool AnyButtonWasPressed;
    }
}
namespace InControl { public class PlayerAction : global::InControl.OneAxisInputControl { 
        /// <summary>Listens for the next binding, which replaces the given one, or is added when it is null.</summary>
        public void ListenForBindingReplacing(global::InControl.BindingSource binding) => global::InControl.BindingListener.Listen(this, binding);
        public void StopListeningForBinding() { if (global::InControl.BindingListener.Action == this) global::InControl.BindingListener.Action = null; }
        /// <summary>Puts a found binding in place of the one listened for, or adds it, keeping at most max bindings (0: no limit).</summary>
        internal void Replace(global::InControl.BindingSource replacing, global::InControl.BindingSource found, uint max) {
                int at = replacing == null ? -1 : bindings.IndexOf(replacing);
                if (at >= 0) { bindings[at] = found; return; }
                if (max > 0 && bindings.Count >= max) bindings.RemoveAt(bindings.Count - 1);
                bindings.Add(found);
        }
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
        /// <summary>
        /// Empty in this stub, whereas InControl's set resets the state of each of its actions.
        /// </summary>
        public void ClearInputState() { }
        public global::InControl.InputDevice Device;
        public global::InControl.BindingListenOptions ListenOptions;
        public virtual void Update() { }
} }
namespace InControl { public class BindingSource { 
        /// <summary>
        /// Always false in this stub, while InControl reports whether the bound key, button or
        /// control is held on the given device.
        /// </summary>
        public bool GetState(global::InControl.InputDevice p0) { return default; }
        public string Name;
        /// <summary>The form an action set saves: the kind, a colon, then the control.</summary>
        internal virtual string Saved => Name;
        /// <summary>Reads one binding back from its saved form; an unknown kind or control throws.</summary>
        internal static BindingSource Parse(string saved) {
                int colon = saved.IndexOf(':');
                string kind = colon < 0 ? "" : saved.Substring(0, colon), control = saved.Substring(colon + 1);
                switch (kind) {
                        case "Key": return new KeyBindingSource(new KeyCombo(global::System.Array.ConvertAll(control.Split('+'), global::System.Enum.Parse<Key>)));
                        case "Mouse": return new MouseBindingSource(global::System.Enum.Parse<Mouse>(control));
                        case "Device": return new DeviceBindingSource(global::System.Enum.Parse<InputControlType>(control));
                        default: throw new global::System.FormatException("Unknown binding: " + saved);
                }
        }
        /// <summary>Two sources are the same binding when they are of one kind with the same control.</summary>
        public override bool Equals(object other) => other is BindingSource source && source.GetType() == GetType() && source.Saved == Saved;
        public override int GetHashCode() => Saved?.GetHashCode() ?? 0;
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
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Pad0, Pad1, Pad2, Pad3, Pad4, Pad5, Pad6, Pad7, Pad8, Pad9,
        PadDivide, PadMultiply, PadMinus, PadPlus, PadEnter, PadPeriod, PadEquals,
        Escape, Tab, Return, Space, Backspace, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Comma, Period, Semicolon, Slash, Minus, Equals, Quote, BackQuote, Backslash, LeftBracket, RightBracket,
        Shift, LeftShift, RightShift, Control, LeftControl, RightControl,
        Alt, LeftAlt, RightAlt, Command, LeftCommand, RightCommand,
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
        /// <summary>
        /// Only records the device and sets IsAttached, while InControl also raises its
        /// OnDeviceAttached event, which this stub lacks.
        /// </summary>
        public static void AttachDevice(global::InControl.InputDevice device) { if (!devices.Contains(device)) { devices.Add(device); device.IsAttached = true; } }
        public static void DetachDevice(global::InControl.InputDevice device) { if (devices.Remove(device)) device.IsAttached = false; }
        public static global::System.Collections.ObjectModel.ReadOnlyCollection<global::InControl.InputDevice> Devices => devices.AsReadOnly();
        public static bool IsSetup;
} }
namespace InControl { public class KeyBindingSource : global::InControl.BindingSource { 
        public KeyBindingSource(global::InControl.KeyCombo combo) { Control = combo; }
        public KeyBindingSource(global::InControl.Key key) : this(new global::InControl.KeyCombo(key)) { }
        public global::InControl.KeyCombo Control;
        internal override string Saved => "Key:" + string.Join("+", Control.Keys);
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
        /// <summary>
        /// Anything other than an InputControlType leaves Control at its default, the first member
        /// DPadLeft; InControl's constructor accepts only that type.
        /// </summary>
        public DeviceBindingSource(object control) { if (control is global::InControl.InputControlType type) Control = type; }
        public global::InControl.InputControlType Control;
        internal override string Saved => "Device:" + Control;
} }
namespace InControl { public class MouseBindingSource : global::InControl.BindingSource { 
        public MouseBindingSource(global::InControl.Mouse control) { Control = control; }
        public global::InControl.Mouse Control;
        internal override string Saved => "Mouse:" + Control;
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
        /// <summary>
        /// Settable here so a host can press a control or action directly, while in InControl both
        /// are read-only and follow the control's value each update.
        /// </summary>
        public bool IsPressed { get; set; }
        public bool WasPressed { get; set; }
} }
namespace InControl { public struct KeyCombo { 
        readonly global::InControl.Key[] keys;
        /// <summary>The keys held together for this combo, in the order given.</summary>
        public KeyCombo(params global::InControl.Key[] keys) { this.keys = keys; }
        internal global::InControl.Key[] Keys => keys ?? global::System.Array.Empty<global::InControl.Key>();
        public global::InControl.Key GetInclude(int index) => Keys[index];
        public int IncludeCount => Keys.Length;
        public override string ToString() => string.Join(" + ", Keys);
} }
namespace InControl { public enum InputDeviceClass { 
        Keyboard,
        Mouse,
} }
namespace InControl {
        /// <summary>
        /// The library's per-frame capture for a listening action: the first keys, mouse button or
        /// control of the set's device pressed, as the set's listen options include them, is
        /// offered to OnBindingFound; a refused one keeps it listening, a redundant one is
        /// rejected, and an accepted one is put in place and reported by OnBindingAdded.
        /// </summary>
        internal sealed class BindingListener : global::UnityEngine.MonoBehaviour {
                static BindingListener instance;
                internal static PlayerAction Action;
                static BindingSource replacing;
                internal static void Listen(PlayerAction action, BindingSource binding) {
                        Action = action;
                        replacing = binding;
                        if (instance) return;
                        var holder = new global::UnityEngine.GameObject("InControl binding listener");
                        DontDestroyOnLoad(holder);
                        instance = holder.AddComponent<BindingListener>();
                }
                void Update() {
                        PlayerAction action = Action;
                        if (action == null) return;
                        // Only IncludeKeys, IncludeMouseButtons, IncludeControllers,
                        // MaxAllowedBindings, RejectRedundantBindings and the three callbacks are
                        // read. IncludeNonStandardControls, IncludeModifiersAsFirstClassKeys and
                        // AllowDuplicateBindingsPerSet change nothing here, so a binding that
                        // another action of the set already holds is still accepted, whereas
                        // InControl honors those options.
                        BindingListenOptions options = action.Owner?.ListenOptions ?? new BindingListenOptions { IncludeKeys = true, IncludeMouseButtons = true, IncludeControllers = true };
                        BindingSource found = Pressed(options, action.Owner?.Device);
                        if (found == null || options.OnBindingFound != null && !options.OnBindingFound(action, found)) return;
                        if (options.RejectRedundantBindings && action.UnfilteredBindings.Contains(found)) {
                                options.OnBindingRejected?.Invoke(action, found, BindingSourceRejectionType.DuplicateBindingOnAction);
                                return;
                        }
                        action.Replace(replacing, found, options.MaxAllowedBindings);
                        Action = null;
                        options.OnBindingAdded?.Invoke(action, found);
                }
                static BindingSource Pressed(BindingListenOptions options, InputDevice device) {
                        if (options.IncludeKeys && global::UnityEngine.Input.anyKeyDown) {
                                // Every key held when one goes down makes the combo, so Shift held before G gives Shift + G.
                                var held = new global::System.Collections.Generic.List<Key>();
                                bool down = false;
                                foreach (global::UnityEngine.KeyCode code in global::System.Enum.GetValues<global::UnityEngine.KeyCode>()) {
                                        Key key = Named(code);
                                        if (key == Key.None || !global::UnityEngine.Input.GetKey(code) || held.Contains(key)) continue;
                                        held.Add(key);
                                        down |= global::UnityEngine.Input.GetKeyDown(code);
                                }
                                if (down) return new KeyBindingSource(new KeyCombo(held.ToArray()));
                        }
                        if (options.IncludeMouseButtons)
                                for (int button = 0; button < 5; button++)
                                        if (global::UnityEngine.Input.GetMouseButtonDown(button)) return new MouseBindingSource(Mouse.LeftButton + button);
                        if (options.IncludeControllers && device != null)
                                foreach (InputControl control in device.Controls)
                                        if (control.WasPressed) return new DeviceBindingSource(control.Target);
                        return null;
                }
                /// <summary>The library's key for a Unity key code, by name: Alpha1 is Key1, Keypad1 is Pad1; others keep their name or have none.</summary>
                static Key Named(global::UnityEngine.KeyCode code) {
                        string name = code.ToString();
                        if (name.StartsWith("Alpha")) name = "Key" + name.Substring(5);
                        else if (name.StartsWith("Keypad")) name = "Pad" + name.Substring(6);
                        return global::System.Enum.TryParse(name, out Key key) ? key : Key.None;
                }
        }
}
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
