/*
 * Keeps up to eight players' control profiles in the settings file and turns them into detached
 * HeroActions drafts that menus edit, validate and apply. Draft loads a saved native binding
 * string, or else builds defaults or reads a legacy comma-separated key list, and ForJoin,
 * Keyboard and Controller wrap it for joining players. Each edit goes through ValidateBinding,
 * which checks binding kind, reserved keys, duplicates inside the draft and, unless SharedKeyboard
 * is on, keys held by other keyboard players in the lobby or in joined slots. Slot 0 stores only
 * P1's rescue bindings, which PrimaryRescueBindings caches and guests must avoid. Apply saves with
 * rollback, FillFree picks unused keys, and Display and Hint produce readable labels.
 */
using BepInEx.Configuration;
using InControl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Holds config entries indexed by player slot 0 to 7, where slot 0 is P1 and only its rescue
/// action is configured here.
/// </summary>
internal sealed class LocalControls
{
    /// <summary>
    /// Session whose settings, lobby, slots and P1 state the checks and Apply consult.
    /// </summary>
    private readonly LocalSession session;
    /// <summary>
    /// Revision written for saved controller profiles; Draft adds the left-stick rescue only to
    /// profiles below 3, so saving at this value stops that upgrade.
    /// </summary>
    private const int ControllerSchema = 3;
    /// <summary>
    /// When true, keyboard and mouse bindings may repeat across players; ValidateBinding then skips
    /// the cross-player and P1-rescue checks.
    /// </summary>
    internal readonly ConfigEntry<bool> SharedKeyboard;
    /// <summary>
    /// Twelve keys in Actions order, Left through PaneRight, used as the keyboard default for P2
    /// and, in the config defaults, for slots past the listed ones.
    /// </summary>
    internal const string DefaultKeyboard2 = "G,H,Y,B,Space,E,R,W,U,O,N,P";
    /// <summary>
    /// Legacy comma lists of 12 keys for slots 1 to 7; slot 0 is left unbound. Draft reads one only
    /// when the slot's native keyboard entry is empty.
    /// </summary>
    private readonly ConfigEntry<string>[] profiles = new ConfigEntry<string>[8];
    /// <summary>
    /// Native binding strings per slot; index 0 of this array and of nativeController holds P1's
    /// rescue bindings rather than a full profile.
    /// </summary>
    private readonly ConfigEntry<string>[] nativeKeyboard = new ConfigEntry<string>[8];
    private readonly ConfigEntry<string>[] nativeController = new ConfigEntry<string>[8];
    /// <summary>
    /// Profile revisions per slot: below 2, Draft may still add a default inventory binding; Apply
    /// writes 2 for keyboard profiles.
    /// </summary>
    private readonly ConfigEntry<int>[] keyboardRevision = new ConfigEntry<int>[8];
    private readonly ConfigEntry<int>[] controllerRevision = new ConfigEntry<int>[8];
    /// <summary>
    /// Rescue cache, index 0 for keyboard and 1 for controller; the stored raw string shows when
    /// the cached copy is stale.
    /// </summary>
    private readonly string[] cachedRescueProfiles = new string[2];
    private readonly BindingSource[][] cachedRescueBindings = new BindingSource[2][];

    internal LocalControls(LocalSession session, ConfigFile config)
    {
        this.session = session;
        SharedKeyboard = config.Bind("Controls", "AllowSharedKeyboardForTesting", false, "Permite solapar teclado y ratón entre jugadores para pruebas.");
        nativeKeyboard[0] = config.Bind("Rescue", "PrimaryKeyboardBindings", "", "Asignaciones de rescate de P1 para teclado y ratón.");
        nativeController[0] = config.Bind("Rescue", "PrimaryControllerBindings", "", "Asignaciones de rescate de P1 para el mando.");
        // Indexed by slot and clamped to the last entry: slot 1 (Player2) gets DefaultKeyboard2,
        // slot 2 the keypad list, slot 3 the number row, and slots 4 to 7 DefaultKeyboard2 again.
        string[] defaults = new[] { "", DefaultKeyboard2, "Pad4,Pad6,Pad8,Pad5,Pad0,Pad1,Pad2,Pad3,Pad7,Pad9,PadDivide,PadEnter", "Key1,Key3,Key5,Key2,Key0,Key4,Key6,Key7,Key8,Key9,Minus,Equals", DefaultKeyboard2 };
        for (int i = 1; i < 8; i++)
        {
            profiles[i] = config.Bind("Keyboard", "Player" + (i + 1), defaults[Math.Min(i, defaults.Length - 1)], "Perfil de teclado anterior; se conserva para migrar.");
            nativeKeyboard[i] = config.Bind("KeyboardNative", "Player" + (i + 1), "", "Asignaciones nativas de teclado y ratón.");
            nativeController[i] = config.Bind("ControllerNative", "Player" + (i + 1), "", "Asignaciones nativas del mando por plaza.");
            keyboardRevision[i] = config.Bind("KeyboardNativeSchema", "Player" + (i + 1), 0, "Versión de las acciones configurables.");
            controllerRevision[i] = config.Bind("ControllerNativeSchema", "Player" + (i + 1), 0, "Versión de las acciones configurables.");
        }
        // A P2 legacy profile that exactly matches this key list is replaced with
        // DefaultKeyboard2; any other value is kept.
        if (profiles[1].Value == "J,L,I,K,O,U,P,Y,H,N,M,RightBracket")
            profiles[1].Value = DefaultKeyboard2;
    }

    /// <summary>
    /// Fixed order of the 18 configurable actions; Labels, the 12-key legacy lists and FillFree's
    /// 18 keys all depend on these positions, so reordering breaks them.
    /// </summary>
    internal static PlayerAction[] Actions(HeroActions a) =>
        new[] { a.Left, a.Right, a.Up, a.Down, a.Jump, a.Attack, a.Dash, a.Cast, a.QuickCast,
            a.SuperDash, a.DreamNail, a.PaneRight, a.OpenInventory, a.OpenInventoryTools,
            a.OpenInventoryMap, a.OpenInventoryJournal, a.OpenInventoryQuests, a.PaneLeft };

    /// <summary>
    /// In controller mode the prompt device is passed along so names follow that pad's style.
    /// </summary>
    internal static string Hint(PlayerAction action, bool controller) =>
        Hint(action, controller, controller ? PromptDevice(action) : null);

    /// <summary>
    /// Uses the owner's assigned device, and falls back to the action's active device when none or
    /// InputDevice.Null is assigned.
    /// </summary>
    internal static InputDevice PromptDevice(PlayerAction action)
    {
        InputDevice device = action.Owner.Device;
        return device == null || device == InputDevice.Null ? action.ActiveDevice : device;
    }

    /// <summary>
    /// Any device other than InputDevice.Null selects controller bindings.
    /// </summary>
    internal static string Hint(PlayerAction action, InputDevice device, bool allowFallback = true) =>
        Hint(action, device != InputDevice.Null, device, allowFallback);

    /// <summary>
    /// Returns the first binding of the wanted kind: device bindings for controllers, key or mouse
    /// bindings otherwise. For example, a keyboard player with a pad button bound first and G
    /// second is shown G.
    /// </summary>
    private static string Hint(PlayerAction action, bool controller, InputDevice device,
        bool allowFallback = true)
    {
        BindingSource fallback = null;
        foreach (BindingSource b in action.UnfilteredBindings)
        {
            if (fallback == null) fallback = b;
            if (controller ? b is DeviceBindingSource : b is KeyBindingSource or MouseBindingSource)
                return Display(b, device);
        }
        // With no binding of the wanted kind, fall back to the first assigned input.
        return fallback == null || !allowFallback ? "—" : Display(fallback, device);
    }

    /// <summary>
    /// A player whose device is InputDevice.Null reads only key and mouse bindings, so device
    /// bindings on such a profile never fire; the first binding that reports a state returns true.
    /// </summary>
    internal static bool Pressed(PlayerAction action, InputDevice device)
    {
        ReadOnlyCollection<BindingSource> bindings = action.UnfilteredBindings;
        for (int i = 0; i < bindings.Count; i++)
        {
            BindingSource b = bindings[i];
            if ((b is not DeviceBindingSource || device != InputDevice.Null) &&
                b.GetState(device))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns copies of at most two P1 rescue bindings, or null when no keyboard rescue is saved,
    /// in which case callers use the RescueKey setting instead. A controller rescue with nothing
    /// saved still yields the default stick buttons.
    /// </summary>
    internal BindingSource[] PrimaryRescueBindings(bool controller)
    {
        int i = controller ? 1 : 0;
        string raw = (controller ? nativeController[0] : nativeKeyboard[0]).Value;
        if (!controller && raw.Length == 0) return null;

        // The copy is rebuilt only when the saved string differs from the one it was built from,
        // so repeated validation does not reload it.
        if (cachedRescueProfiles[i] != raw)
        {
            // Keep both the action set and the caller's returned bindings detached from live actions.
            HeroActions scratch;
            try
            {
                scratch = Draft(0, controller, null);
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException or OverflowException)
            {
                // An unreadable saved string is replaced by defaults here rather than failing
                // every later validation.
                scratch = Draft(0, controller, null, true);
            }
            using ActionOwner owner = new ActionOwner(scratch);
            // Each binding is copied into a new source because scratch is destroyed when owner is
            // disposed at the end of this block.
            cachedRescueBindings[i] = scratch.PaneRight.UnfilteredBindings.Take(2).Select(binding =>
                binding is DeviceBindingSource device ? (BindingSource)new DeviceBindingSource(device.Control) :
                binding is KeyBindingSource key ? new KeyBindingSource(key.Control) :
                binding is MouseBindingSource mouse ? new MouseBindingSource(mouse.Control) :
                throw new InvalidOperationException("Unsupported rescue binding.")).ToArray();
            cachedRescueProfiles[i] = raw;
        }
        return cachedRescueBindings[i];
    }

    internal void ResetPrimaryRescue()
    {
        // Emptying both entries makes keyboard rescue fall back to the RescueKey setting and
        // controller rescue to the default sticks; the changed strings also rebuild the cache on
        // its next read.
        nativeKeyboard[0].Value = nativeController[0].Value = "";
        session.Primary.Rescue.Reset(true);
        session.Primary.RescueTaunt.Cancel();
    }
    /// <summary>
    /// Raw legacy comma list for a slot.
    /// </summary>
    internal string Binding(int index) => profiles[index].Value;

    /// <summary>
    /// Needs exactly 12 names, matched case-insensitively after trimming and mapped to Actions
    /// positions 0 to 11, so "g, h" parses like "G,H". Key.None or a reserved key throws.
    /// </summary>
    internal Key[] Parse(int index)
    {
        string[] names = profiles[index].Value.Split(',');
        if (names.Length != 12) throw new InvalidOperationException("El perfil anterior debe contener 12 teclas.");
        Key[] parsed = new Key[12];
        for (int i = 0; i < 12; i++)
        {
            if (!Enum.TryParse(names[i].Trim(), true, out parsed[i]) || parsed[i] == Key.None || Reserved(parsed[i], index))
                throw new InvalidOperationException("Tecla inválida: " + names[i]);
        }
        return parsed;
    }

    /// <summary>
    /// Equal keys overlap, as does a generic modifier with either side: Shift and LeftShift
    /// overlap, while LeftShift and RightShift do not.
    /// </summary>
    internal static bool Overlaps(Key a, Key b)
    {
        bool Family(Key generic, Key left, Key right) =>
            a == generic && (b == left || b == right) || b == generic && (a == left || a == right);
        if (a == b) return true;
        return Family(Key.Control, Key.LeftControl, Key.RightControl) ||
               Family(Key.Shift, Key.LeftShift, Key.RightShift) ||
               Family(Key.Alt, Key.LeftAlt, Key.RightAlt) ||
               Family(Key.Command, Key.LeftCommand, Key.RightCommand);
    }

    /// <summary>
    /// Two key combos conflict when every key of one is matched in the other, in either direction:
    /// G against Shift+G overlaps because {G} fits inside {Shift, G}. An empty combo matches
    /// nothing, and sources of different kinds never overlap.
    /// </summary>
    internal static bool Overlaps(BindingSource a, BindingSource b)
    {
        bool Subset(KeyCombo x, KeyCombo y)
        {
            if (x.IncludeCount == 0) return false;
            for (int i = 0; i < x.IncludeCount; i++)
            {
                bool matched = false;
                for (int j = 0; j < y.IncludeCount && !matched; j++)
                    matched = Overlaps(x.GetInclude(i), y.GetInclude(j));
                if (!matched) return false;
            }
            return true;
        }
        if (a is KeyBindingSource ka && b is KeyBindingSource kb)
            return Subset(ka.Control, kb.Control) || Subset(kb.Control, ka.Control);
        if (a is MouseBindingSource ma && b is MouseBindingSource mb)
            return ma.Control == mb.Control;
        if (a is DeviceBindingSource da && b is DeviceBindingSource db)
            return da.Control == db.Control;
        return false;
    }

    /// <summary>
    /// Maps a Unity KeyCode to InControl's Key by name: Alpha7 becomes Key7, Keypad5 becomes Pad5,
    /// other names must match exactly, and an unknown name yields Key.None.
    /// </summary>
    internal static Key NativeKey(KeyCode code)
    {
        string name = code.ToString();
        if (name.StartsWith("Alpha", StringComparison.Ordinal)) name = "Key" + name.Substring(5);
        if (name.StartsWith("Keypad", StringComparison.Ordinal)) name = "Pad" + name.Substring(6);
        return Enum.TryParse(name, out Key key) ? key : Key.None;
    }

    /// <summary>
    /// Escape and the menu key are reserved for every slot; guests also may not use any key of P1's
    /// saved keyboard rescue, or the RescueKey setting when none is saved.
    /// </summary>
    private bool Reserved(Key key, int index)
    {
        if (key == Key.Escape || key == NativeKey(session.Settings.MenuKey.Value.MainKey)) return true;
        if (index == 0) return false;
        BindingSource[] rescue = PrimaryRescueBindings(false);
        if (rescue == null) return key == NativeKey(session.Settings.RescueKey.Value);
        foreach (BindingSource rescueBinding in rescue)
        {
            if (rescueBinding is not KeyBindingSource pair) continue;
            for (int i = 0; i < pair.Control.IncludeCount; i++)
            {
                // Compared through Overlaps, so a rescue on Shift also reserves LeftShift and
                // RightShift.
                if (Overlaps(key, pair.Control.GetInclude(i)))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Throws InvalidOperationException with a player-facing message at the first rule broken; the
    /// order of checks decides which message appears when several apply.
    /// </summary>
    private void ValidateBinding(int index, HeroActions draft, PlayerAction action, BindingSource candidate, bool controller)
    {
        // Kind checks come first, so a wrong-kind binding is never compared with other players'
        // bindings.
        if (controller && candidate is not DeviceBindingSource) throw new InvalidOperationException("El perfil de mando debe usar controles del mando.");
        if (!controller && candidate is not KeyBindingSource and not MouseBindingSource) throw new InvalidOperationException("El perfil de teclado debe usar teclado o ratón.");
        if (candidate is KeyBindingSource key)
        {
            if (key.Control.IncludeCount == 0) throw new InvalidOperationException("La combinación está vacía.");
            for (int i = 0; i < key.Control.IncludeCount; i++)
                if (key.Control.GetInclude(i) == Key.None || Reserved(key.Control.GetInclude(i), index))
                    throw new InvalidOperationException("Tecla reservada para el menú o el rescate de P1.");
        }
        // P1's candidate is tested against P1's live actions, from the joined player or the lobby,
        // skipping PaneRight and PaneLeft.
        if (index == 0)
        {
            HeroActions active = session.Bound ? session.Primary.Actions
                : session.Lobby?.PrimaryActions;
            if (active != null)
            {
                foreach (PlayerAction existing in Actions(active))
                {
                    if (existing == active.PaneRight || existing == active.PaneLeft) continue;
                    foreach (BindingSource other in existing.UnfilteredBindings)
                        if (Overlaps(candidate, other))
                            throw new InvalidOperationException("Ese control ya está asignado. Elige otro.");
                }
            }
        }
        // Within the draft, a binding may repeat only on its own action; the message names the
        // other action through Labels.
        foreach (PlayerAction other in Actions(draft))
        {
            if (other == action) continue;
            foreach (BindingSource ob in other.UnfilteredBindings)
                if (Overlaps(candidate, ob)) throw new InvalidOperationException("También está asignado a " + Labels[Array.IndexOf(Actions(draft), other)] + ". Cambia esa acción primero.");
        }
        // Cross-player checks apply to keyboard profiles only and are skipped when SharedKeyboard
        // is on.
        if (!controller && !SharedKeyboard.Value)
        {
            if (!session.Bound && session.Lobby != null)
            {
                // In the lobby, other players' full action sets are checked; P1 is always
                // included, while guests holding a controller are not.
                foreach ((int otherIndex, HeroActions other) in session.Lobby.Inputs())
                {
                    if (otherIndex == index) continue;
                    // Guests holding a controller do not compete for the keyboard.
                    if (otherIndex > 0 && session.Lobby.Get(otherIndex).Device != InputDevice.Null) continue;
                    foreach (PlayerAction otherAction in other.Actions)
                    foreach (BindingSource ob in otherAction.UnfilteredBindings)
                        if (Overlaps(candidate, ob))
                            throw new InvalidOperationException("Ese control lo utiliza " + session.Settings.Name(otherIndex) + ".");
                }
            }
            // Joined slots are checked too, and again controller-holding guests are skipped.
            foreach (PlayerSlot s in session.Slots)
            {
                if (!s.Requested || s.Index == index) continue;
                if (s.Index != 0 && s.Device != InputDevice.Null) continue;
                foreach (PlayerAction otherAction in s.Actions.Actions)
                foreach (BindingSource ob in otherAction.UnfilteredBindings)
                    if (Overlaps(candidate, ob))
                        throw new InvalidOperationException("Ese control lo utiliza " + session.Settings.Name(s.Index) + ".");
            }
            // Guests also avoid P1's saved keyboard rescue as whole bindings, which catches mouse
            // rescue bindings that Reserved does not look at.
            if (index != 0)
            {
                var rescue = PrimaryRescueBindings(false);
                if (rescue != null)
                    foreach (BindingSource rescueBinding in rescue)
                        if (Overlaps(candidate, rescueBinding))
                            throw new InvalidOperationException("Tecla reservada para el menú o el rescate de P1.");
            }
        }
    }

    /// <summary>
    /// Returns null when the candidate is allowed, otherwise the rule's message; other exception
    /// types still propagate.
    /// </summary>
    internal string CheckCandidate(int index, HeroActions draft, PlayerAction action,
        BindingSource candidate, bool controller)
    {
        try
        {
            ValidateBinding(index, draft, action, candidate, controller);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Guests must bind each of the first nine actions, Left through QuickCast; then each existing
    /// binding is checked again against the rest of the draft.
    /// </summary>
    internal void Validate(int index, HeroActions draft, bool controller)
    {
        PlayerAction[] actions = Actions(draft);
        for (int a = 0; a < actions.Length; a++)
        {
            if (index != 0 && a < 9 && actions[a].UnfilteredBindings.Count == 0)
                throw new InvalidOperationException("Asigna un control a " + Labels[a] + ".");
            foreach (BindingSource other in actions[a].UnfilteredBindings)
                ValidateBinding(index, draft, actions[a], other, controller);
        }
    }

    /// <summary>
    /// Clears each action outside Actions, such as Taunt, and strips bindings of the wrong kind;
    /// removal walks backwards so indexes stay valid.
    /// </summary>
    private static void Sanitize(HeroActions a, bool controller)
    {
        PlayerAction[] kept = Actions(a);
        foreach (var action in a.Actions)
        {
            if (!kept.Contains(action)) { action.ClearBindings(); continue; }
            for (int i = action.UnfilteredBindings.Count - 1; i >= 0; i--)
            {
                BindingSource b = action.UnfilteredBindings[i];
                if (controller ? b is not DeviceBindingSource :
                    b is not KeyBindingSource and not MouseBindingSource)
                    action.RemoveBinding(b);
            }
        }
    }

    /// <summary>
    /// Builds a disabled HeroActions detached from play, which the caller owns and must Destroy.
    /// Passing defaults ignores the saved string, and any failure destroys the partly built set
    /// before rethrowing.
    /// </summary>
    internal HeroActions Draft(int index, bool controller, InputDevice device = null,
        bool defaults = false)
    {
        if (index < 0 || index > 7) throw new ArgumentOutOfRangeException(nameof(index));
        // Keyboard drafts get InputDevice.Null, and so does a controller draft with no device.
        HeroActions result = new HeroActions { Device = controller ? device ?? InputDevice.Null : InputDevice.Null, Enabled = false };
        try
        {
            string raw = (controller ? nativeController[index] : nativeKeyboard[index]).Value;
            // A saved native string wins; otherwise slot 0 gets only rescue defaults, controllers
            // get the full pad layout, and keyboards get either a fixed list or the legacy
            // profile.
            if (!defaults && raw.Length > 0) result.Load(raw);
            else if (index == 0)
            {
                if (controller)
                {
                    DefaultRescueSticks(result.PaneRight);
                }
                else
                {
                    Key primary = NativeKey(session.Settings.RescueKey.Value);
                    if (primary != Key.None) result.PaneRight.AddDefaultBinding(primary);
                }
            }
            else if (controller) ControllerDefaults(result);
            else
            {
                string[] keyboardDefaults = { DefaultKeyboard2, DefaultKeyboard2, "Pad4,Pad6,Pad8,Pad5,Pad0,Pad1,Pad2,Pad3,Pad7,Pad9,PadDivide,PadEnter", "Key1,Key3,Key5,Key2,Key0,Key4,Key6,Key7,Key8,Key9,Minus,Equals" };
                // With defaults the list is clamped to its last entry, so slots 3 to 7 get the
                // number row; without defaults the legacy profile is parsed, since no native
                // string is saved.
                Key[] keys = defaults
                    ? keyboardDefaults[Math.Min(index, keyboardDefaults.Length - 1)].Split(',')
                        .Select(k => (Key)Enum.Parse(typeof(Key), k)).ToArray()
                    : Parse(index);
                PlayerAction[] actions = Actions(result);
                // Twelve keys fill Actions positions 0 to 11; OpenInventory may get a key below,
                // while the other five inventory actions stay empty.
                for (int i = 0; i < keys.Length; i++) actions[i].AddDefaultBinding(keys[i]);
            }
            // Sanitizing after loading drops wrong-kind or unlisted bindings that a saved string
            // may carry.
            Sanitize(result, controller);
            // P1's draft keeps only PaneRight, its rescue binding.
            if (index == 0)
            {
                foreach (PlayerAction action in result.Actions)
                    if (action != result.PaneRight) action.ClearBindings();
                result.ClearInputState();
                return result;
            }
            // Older controller profiles that rescue with the right stick only
            // also get the left stick, when it is free.
            if (controller)
            {
                ReadOnlyCollection<BindingSource> legacyRescue = result.PaneRight.UnfilteredBindings;
                // The upgrade applies only to a saved profile below revision 3 whose sole rescue
                // binding is RightStickButton; LeftStickButton is added only if it passes the same
                // checks as a manual edit.
                if (!defaults && raw.Length > 0 && controllerRevision[index].Value < 3 &&
                    legacyRescue.Count == 1 &&
                    legacyRescue[0] is DeviceBindingSource stickButton &&
                    stickButton.Control == InputControlType.RightStickButton)
                {
                    DeviceBindingSource rescue = new DeviceBindingSource(InputControlType.LeftStickButton);
                    if (CheckCandidate(index, result, result.PaneRight, rescue, true) == null)
                        result.PaneRight.AddBinding(rescue);
                }
            }
            // Restore defaults only when no profile revision has established inventory.
            if (defaults || raw.Length == 0 ||
                (controller ? controllerRevision[index] : keyboardRevision[index]).Value < 2)
            {
                // The inventory default is Back on a pad, Backspace for slot 3, PadMultiply for
                // slot 2 and L otherwise. It is added only if inventory is still unbound and the
                // key is free, so a slot 2 keyboard on defaults gets PadMultiply.
                if (result.OpenInventory.UnfilteredBindings.Count == 0)
                {
                    BindingSource candidate = controller
                        ? new DeviceBindingSource(InputControlType.Back)
                        : new KeyBindingSource(index == 3 ? Key.Backspace : index == 2 ? Key.PadMultiply : Key.L);
                    if (CheckCandidate(index, result, result.OpenInventory, candidate, controller) == null)
                        result.OpenInventory.AddBinding(candidate);
                }
            }
            result.ClearInputState();
            return result;
        }
        catch { result.Destroy(); throw; }
    }

    /// <summary>
    /// Unreadable saved bindings fall back to defaults with a reported message, and validation
    /// problems are only reported, so a join goes ahead despite bad saved bindings.
    /// </summary>
    internal HeroActions ForJoin(int index, bool controller, InputDevice device = null)
    {
        HeroActions draft;
        try { draft = Draft(index, controller, device); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            draft = Draft(index, controller, device, true);
            session.ReportFlow("join", "saved bindings could not be read; loaded defaults", index + 1);
        }
        try { Validate(index, draft, controller); }
        catch (InvalidOperationException ex) { session.ReportFlow("join", "binding warning: " + ex.Message, index + 1); }
        // Taunt is outside Actions, so it is set after Draft's sanitizing, and only for controller
        // players.
        if (controller) SetGuestTaunt(draft);

        return draft;
    }
    internal HeroActions Keyboard(int index) => ForJoin(index, false);

    /// <summary>
    /// Refuses a device already held by a requested or exiting slot, by P1, or reserved in the
    /// lobby, before drafting a controller profile.
    /// </summary>
    internal HeroActions Controller(int index, InputDevice device)
    {
        foreach (PlayerSlot s in session.Slots)
            if ((s.Requested || s.ExitPending) && s.Device == device)
                throw new InvalidOperationException("Este mando ya tiene jugador.");
        HeroActions primary = session.Bound ? session.Primary.Actions
            : session.Lobby?.PrimaryActions;
        if (primary?.Device == device ||
            session.Lobby?.Reserved(device, index) == true)
            throw new InvalidOperationException("Este mando está fijado a P1.");
        return ForJoin(index, true, device);
    }

    /// <summary>
    /// Full pad layout: movement on both the left stick and the D-pad, rescue on either stick
    /// button, inventory on Back.
    /// </summary>
    private static void ControllerDefaults(HeroActions a)
    {
        a.Left.AddDefaultBinding(InputControlType.LeftStickLeft);
        a.Left.AddDefaultBinding(InputControlType.DPadLeft);
        a.Right.AddDefaultBinding(InputControlType.LeftStickRight);
        a.Right.AddDefaultBinding(InputControlType.DPadRight);
        a.Up.AddDefaultBinding(InputControlType.LeftStickUp);
        a.Up.AddDefaultBinding(InputControlType.DPadUp);
        a.Down.AddDefaultBinding(InputControlType.LeftStickDown);
        a.Down.AddDefaultBinding(InputControlType.DPadDown);
        a.Jump.AddDefaultBinding(InputControlType.Action1);
        a.Attack.AddDefaultBinding(InputControlType.Action3);
        a.Dash.AddDefaultBinding(InputControlType.RightTrigger);
        a.Cast.AddDefaultBinding(InputControlType.Action2);
        a.QuickCast.AddDefaultBinding(InputControlType.RightBumper);
        a.SuperDash.AddDefaultBinding(InputControlType.LeftTrigger);
        a.DreamNail.AddDefaultBinding(InputControlType.Action4);
        DefaultRescueSticks(a.PaneRight);
        a.OpenInventory.AddDefaultBinding(InputControlType.Back);
        a.PaneLeft.AddDefaultBinding(InputControlType.LeftBumper);
    }

    // P1 rescue accepts either stick.
    private static void DefaultRescueSticks(PlayerAction action)
    {
        action.AddDefaultBinding(InputControlType.RightStickButton);
        action.AddDefaultBinding(InputControlType.LeftStickButton);
    }

    // Guests taunt with the right stick button unless another action
    // besides rescue already uses it.
    private static void SetGuestTaunt(HeroActions actions)
    {
        DeviceBindingSource stick = new DeviceBindingSource(InputControlType.RightStickButton);
        // Uses Overlaps against the 18 actions except PaneRight, so sharing the stick with rescue
        // is allowed.
        bool conflicts = Actions(actions).Any(action =>
            action != actions.PaneRight &&
            action.UnfilteredBindings.Any(other => Overlaps(other, stick)));
        actions.Taunt.ClearBindings();
        if (!conflicts) actions.Taunt.AddBinding(stick);
    }

    /// <summary>
    /// Requires the settings panel to be open and validates the whole draft before saving; slot 0
    /// writes only the rescue string and resets P1's rescue state.
    /// </summary>
    internal void Apply(int index, HeroActions draft, bool controller, InputDevice selectedController = null)
    {
        if (!session.PanelOpen) throw new InvalidOperationException("Abre F8 para aplicar los controles.");
        Validate(index, draft, controller);
        if (index == 0)
        {
            (controller ? nativeController[0] : nativeKeyboard[0]).Value = draft.Save();
            session.Primary.Rescue.Reset(true);
            session.Primary.RescueTaunt.Cancel();
            session.FlushConfig();
            return;
        }
        // The taunt is added only for the saved string and is removed from the draft afterwards,
        // even if Save throws, so later edits and validation see the draft without it.
        if (controller) SetGuestTaunt(draft);
        string raw;
        try { raw = draft.Save(); }
        finally { if (controller) draft.Taunt.ClearBindings(); }
        PlayerSlot slot = session.Slots[index];
        ConfigEntry<string> entry = controller ? nativeController[index] : nativeKeyboard[index];
        ConfigEntry<int> revision = controller ? controllerRevision[index] : keyboardRevision[index];
        string previous = entry.Value;
        int previousRevision = revision.Value;
        // A slot counts as live only when joined with the matching input: a controller profile for
        // a slot with a device, a keyboard profile for one without.
        bool liveJoined = slot.Requested && (controller ? slot.Device != InputDevice.Null : slot.Device == InputDevice.Null);
        // A chosen controller is assigned to a joined slot or selected in the lobby; otherwise the
        // string is loaded into the live slot and the lobby is told of the edit.
        bool selectController = controller && selectedController != null &&
            (slot.Requested || !session.Bound);
        // The live profile is saved beforehand only when it will be overwritten, so rollback can
        // restore it.
        string previousLive = liveJoined && !selectController ? slot.Actions.Save() : null;
        try
        {
            entry.Value = raw;
            // Writing the current revision stops Draft's legacy upgrades, which run below 2 for
            // keyboards and below 3 for controllers.
            revision.Value = controller ? ControllerSchema : 2;
            if (selectController)
            {
                if (slot.Requested) session.AssignDevice(index, selectedController, raw);
                else session.Lobby?.Select(index, selectedController);
            }
            else
            {
                if (liveJoined)
                {
                    slot.Actions.Load(raw);
                    PartyControllers.ClearOwnInput(slot);
                }
                session.Lobby?.Edited(index, raw, controller);
            }
            // Status is set only when FlushConfig reports success.
            if (session.FlushConfig())
                session.Status = "Controles de " + session.Settings.Name(index) + " guardados.";
        }
        catch
        {
            // Any failure restores the previous entry, revision and live bindings before
            // rethrowing, so settings and play stay in step.
            entry.Value = previous;
            revision.Value = previousRevision;
            if (previousLive != null)
            {
                slot.Actions.Load(previousLive);
                PartyControllers.ClearOwnInput(slot);
            }
            throw;
        }
    }

    /// <summary>
    /// Replaces all 18 bindings in the draft with single distinct keys, trying the preferred list
    /// in order and otherwise the first free ordinary key. If keys run out it throws before the
    /// draft is touched.
    /// </summary>
    internal void FillFree(int index, HeroActions draft)
    {
        List<Key> used = new List<Key>();
        // Free rejects Key.None, reserved keys and any key that overlaps one already used,
        // including picks made earlier in this loop.
        bool Free(Key key)
        {
            if (key == Key.None || Reserved(key, index)) return false;
            foreach (Key u in used) if (Overlaps(key, u)) return false;
            return true;
        }
        // Keys held by other keyboard players, in the lobby or already
        // joined, are not free. Players on a controller are skipped.
        if (!session.Bound && session.Lobby != null)
        {
            foreach ((int otherIndex, HeroActions other) in session.Lobby.Inputs())
            {
                if (otherIndex == index ||
                    (otherIndex > 0 && session.Lobby.Get(otherIndex).Device != InputDevice.Null))
                    continue;
                foreach (PlayerAction action in other.Actions)
                foreach (BindingSource binding in action.UnfilteredBindings)
                    if (binding is KeyBindingSource key)
                        for (int i = 0; i < key.Control.IncludeCount; i++)
                            used.Add(key.Control.GetInclude(i));
            }
        }
        foreach (PlayerSlot slot in session.Slots)
        {
            if (!slot.Requested || slot.Index == index) continue;
            if (slot.Index != 0 && slot.Device != InputDevice.Null) continue;
            foreach (PlayerAction action in slot.Actions.Actions)
            foreach (BindingSource binding in action.UnfilteredBindings)
                if (binding is KeyBindingSource key)
                    for (int i = 0; i < key.Control.IncludeCount; i++) used.Add(key.Control.GetInclude(i));
        }
        // Eighteen preferred keys, one per Actions position; the first twelve match
        // DefaultKeyboard2.
        Key[] preferred = "G,H,Y,B,Space,E,R,W,U,O,N,P,L,K,Semicolon,Comma,Period,LeftShift".Split(',')
            .Select(k => (Key)Enum.Parse(typeof(Key), k)).ToArray();
        for (int i = 0; i < preferred.Length; i++)
        {
            Key candidate = preferred[i];
            // Fall back to the first free ordinary key.
            if (!Free(candidate))
            {
                candidate = Key.None;
                // Ordinary keys are single letters, Key and Pad names, F followed by a digit up to
                // three characters, and a few punctuation keys, scanned in enum order.
                foreach (Key key in Enum.GetValues(typeof(Key)))
                {
                    string name = key.ToString();
                    if (((name.Length == 1 && char.IsLetter(name[0])) ||
                        name.StartsWith("Key", StringComparison.Ordinal) ||
                        name.StartsWith("Pad", StringComparison.Ordinal) ||
                        (name.StartsWith("F", StringComparison.Ordinal) && name.Length <= 3 && name.Length > 1 && char.IsDigit(name[1])) ||
                        key == Key.Space || key == Key.Comma || key == Key.Period ||
                        key == Key.Semicolon || key == Key.Slash || key == Key.Minus ||
                        key == Key.Equals) && Free(key))
                    { candidate = key; break; }
                }
            }
            if (candidate == Key.None)
                throw new InvalidOperationException("No quedan teclas libres para todas las acciones. Usa un mando o el modo de teclas compartidas.");
            preferred[i] = candidate;
            // Adding the pick to used keeps later actions from taking it.
            used.Add(candidate);
        }
        PlayerAction[] actions = Actions(draft);
        for (int i = 0; i < actions.Length; i++)
        {
            actions[i].ClearBindings();
            actions[i].AddBinding(new KeyBindingSource(preferred[i]));
        }
    }

    /// <summary>
    /// Fills the saved profile with free keys and applies it; owner destroys the draft afterwards,
    /// even when Apply throws, for example with the panel closed.
    /// </summary>
    internal void SuggestFree(int index)
    {
        using ActionOwner owner = new ActionOwner(Draft(index, false, null));
        FillFree(index, owner.Value);
        Apply(index, owner.Value, false);
    }


    /// <summary>
    /// Without a device, controller labels use the Unknown style.
    /// </summary>
    internal static string Display(BindingSource binding) =>
        Display(binding, null);

    /// <summary>
    /// Mouse buttons and key names become Spanish labels, device controls go through
    /// ControllerLabels with the device's style or Unknown, and other sources show their Name.
    /// Specific keypad names are replaced before the generic Pad prefix, so PadEnter reads "Intro
    /// num.", Pad5 reads "Num 5" and Key7 reads "7".
    /// </summary>
    internal static string Display(BindingSource binding, InputDevice device) =>
        binding is MouseBindingSource mouse ? mouse.Control switch
        {
            Mouse.LeftButton => "Ratón izq.",
            Mouse.RightButton => "Ratón der.",
            Mouse.MiddleButton => "Ratón central",
            Mouse.Button4 => "Ratón 4",
            Mouse.Button5 => "Ratón 5",
            _ => mouse.Control.ToString()
        } : binding is DeviceBindingSource device0
            ? ControllerLabels.Name(device0.Control, device?.DeviceStyle ?? InputDeviceStyle.Unknown)
            : binding is KeyBindingSource keyBinding ? keyBinding.Control.ToString()
                .Replace("LeftShift", "Mayús izq.")
                .Replace("RightShift", "Mayús der.")
                .Replace("LeftControl", "Ctrl izq.")
                .Replace("RightControl", "Ctrl der.")
                .Replace("Space", "Espacio")
                .Replace("PadPlus", "Num +").Replace("PadMinus", "Num −")
                .Replace("PadMultiply", "Num ×").Replace("PadDivide", "Num /")
                .Replace("PadEnter", "Intro num.").Replace("PadPeriod", "Num .")
                .Replace("Keypad", "Num ").Replace("Pad", "Num ")
                .Replace("Key0", "0").Replace("Key1", "1").Replace("Key2", "2")
                .Replace("Key3", "3").Replace("Key4", "4").Replace("Key5", "5")
                .Replace("Key6", "6").Replace("Key7", "7").Replace("Key8", "8")
                .Replace("Key9", "9") : binding.Name;

    /// <summary>
    /// Spanish names indexed like Actions; validation messages pick them by position.
    /// </summary>
    internal static readonly string[] Labels = { "Izquierda", "Derecha", "Arriba / interactuar", "Abajo",
        "Saltar", "Atacar", "Esprintar", "Seda / curación", "Habilidad / herramienta", "Arpón", "Needolin",
        "Rescate / pestaña siguiente", "Inventario", "Equipo", "Mapa", "Diario", "Misiones", "Pestaña anterior" };

    /// <summary>
    /// Destroys the wrapped action set when a using block ends, so a draft built for one operation
    /// does not outlive it.
    /// </summary>
    private sealed class ActionOwner : IDisposable
    {
        internal readonly HeroActions Value;
        internal ActionOwner(HeroActions value) { Value = value; }
        public void Dispose() => Value.Destroy();
    }
}
