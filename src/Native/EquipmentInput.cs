/*
 * Turns one player's held menu buttons into one-shot commands for an equipment panel. DeviceFor
 * picks the device the player reads from. Tick is called repeatedly with the current time and
 * builds an EquipmentCommand from that player's bindings. It keeps the last held state of each
 * button, so the button fields fire only on the tick a button goes down, and it passes vertical
 * and inventory horizontal movement to MenuRepeat. A change of actions, device, actor or keyboard
 * permission clears all of this state.
 */
using InControl;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
    /// <summary>
    /// Commands for one tick; Page is -1, 0 or 1, and the default value carries no input.
    /// </summary>
    internal readonly struct EquipmentCommand
    {
        internal readonly int Move, Page, Across;
        internal readonly bool Submit, Cancel, Inspect, Crest, Close;
        internal EquipmentCommand(int move, int page, bool submit, bool cancel, bool inspect,
            int across = 0, bool crest = false, bool close = false)
        {
            Move = move; Page = page; Across = across;
            Submit = submit; Cancel = cancel; Inspect = inspect; Crest = crest; Close = close;
        }

        internal bool Any
        {
            get { return Move != 0 || Page != 0 || Across != 0 || Submit || Cancel || Inspect || Crest || Close; }
        }
    }

    // Pure focused-actor edge/repeat tracker; it never borrows or chooses actions.
    internal sealed class EquipmentPanelInput
    {
        private readonly MenuRepeat repeat = new MenuRepeat();
        private readonly MenuRepeat horizontal = new MenuRepeat();
        private HeroActions actions;
        private InputDevice device;
        private ActorHandle handle;
        private bool keyboard, armed = false;
        private bool submit = false, cancel = false, inspect = false, left = false, right = false;
        private bool crest = false, close = false;

        internal bool Controller { get; private set; }

        internal static InputDevice DeviceFor(LocalSession session, PlayerSlot p)
        {
            // Players after the first read only their assigned device.
            if (p.Index != 0) return p.Device;
            InputDevice candidate = p.Actions == null ? null : p.Actions.Device;
            if (candidate == null) candidate = p.NativeController;
            // The first player gets no device when the candidate is missing, detached, excluded by
            // its actions or claimed by another requested player, so one pad does not drive two
            // players.
            if (candidate == null || candidate == InputDevice.Null || !candidate.IsAttached ||
                (p.Actions != null && p.Actions.ExcludeDevices.Contains(candidate))) return InputDevice.Null;
            foreach (PlayerSlot other in session.Slots)
                if (other.Index != 0 && other.Requested && ReferenceEquals(other.Device, candidate)) return InputDevice.Null;
            return candidate;
        }

        internal EquipmentCommand Tick(HeroActions source, InputDevice assigned, ActorHandle actor,
            bool allowKeyboard, bool focused, bool connected, double now, bool inventory = false)
        {
            // A new binding context starts empty, so held states from the old one cannot create or
            // hide presses.
            if (!ReferenceEquals(actions, source) || !ReferenceEquals(device, assigned) || handle != actor || keyboard != allowKeyboard)
            { Reset(); actions = source; device = assigned; handle = actor; keyboard = allowKeyboard; }
            // When the panel is unfocused, the player is disconnected or the time is not finite,
            // the tracker disarms and returns an empty command.
            if (source == null || !focused || !connected || !PartyMath.Finite(now)) { Disarm(); return new EquipmentCommand(); }
            bool Read(PlayerAction action)
            {
                bool pad = Pressed(action, assigned, false);
                bool key = allowKeyboard && Pressed(action, InputDevice.Null, true);
                // Controller records whether the latest pressed action came from the pad and not
                // the keyboard.
                if (pad || key) Controller = pad;
                return pad || key;
            }
            bool up = Read(source.Up), down = Read(source.Down);
            bool leftNow = Read(source.Left), rightNow = Read(source.Right);
            bool submitNow = Read(source.Jump) || (inventory && Read(source.MenuSubmit));
            // The non-short-circuit | reads both actions, so Controller is updated by both.
            bool cancelNow = (Read(source.Attack) | Read(source.Cast)) || (inventory && Read(source.MenuCancel));
            bool inspectNow = inventory ? Read(source.DreamNail) || Read(source.MenuSuper) : Read(source.Dash);
            bool crestNow = inventory && (Read(source.MenuExtra) || Read(source.Dash));
            bool closeNow = inventory && (Read(source.OpenInventory) ||
                Read(source.OpenInventoryTools) || Read(source.SwipeInventoryTools));
            bool leftary = Read(source.PaneLeft), rightary = Read(source.PaneRight);
            // After any disarm, every button must be released once before commands fire, so a
            // press held while the panel opens is ignored.
            if (!armed)
            {
                if (!up && !down && !leftNow && !rightNow && !submitNow && !cancelNow && !inspectNow && !crestNow &&
                    !closeNow && !leftary && !rightary) armed = true;
                return new EquipmentCommand();
            }
            // Up gives -1 and down gives 1; both or neither give 0.
            int direction = up == down ? 0 : (down ? 1 : -1), move = repeat.Tick(direction, now);
            // Outside the inventory, plain left and right also turn pages; inside it they move
            // across instead.
            bool leftPage = leftary || (!inventory && leftNow), rightPage = rightary || (!inventory && rightNow);
            int across = inventory ? horizontal.Tick(leftNow == rightNow ? 0 : (rightNow ? 1 : -1), now) : 0;
            // A page turn fires only on the tick its side goes down: holding right gives 1 once
            // and then 0, and pressing both sides gives 0.
            var command = new EquipmentCommand(move, leftPage == rightPage ? 0 : (rightPage && !right ? 1 : (leftPage && !left ? -1 : 0)),
                submitNow && !submit, cancelNow && !cancel, inspectNow && !inspect, across, crestNow && !crest, closeNow && !close);
            submit = submitNow; cancel = cancelNow; inspect = inspectNow; left = leftPage; right = rightPage; crest = crestNow;
            close = closeNow;
            return command;
        }

        internal static bool Pressed(PlayerAction action, InputDevice assigned, bool keyboard)
        {
            // A pad read needs an attached assigned device; a keyboard read passes
            // InputDevice.Null.
            if (!keyboard && (assigned == InputDevice.Null || !assigned.IsAttached)) return false;
            foreach (BindingSource binding in action.UnfilteredBindings)
            {
                // Keyboard reads accept key bindings and any mouse binding except the negative X
                // axis; pad reads accept only device bindings.
                bool ok = keyboard
                    ? binding is KeyBindingSource || binding is MouseBindingSource ms && ms.Control != Mouse.NegativeX
                    : binding is DeviceBindingSource;
                if (ok && binding.GetState(assigned)) return true;
            }
            return false;
        }

        /// <summary>
        /// Clears held states and repeat timing but keeps the binding context.
        /// </summary>
        private void Disarm()
        {
            armed = submit = cancel = inspect = left = right = crest = close = false;
            repeat.Reset(); horizontal.Reset();
        }

        /// <summary>
        /// Also clears the binding context, so the next Tick sets it up again.
        /// </summary>
        internal void Reset()
        {
            actions = null; device = null; handle = new ActorHandle();
            keyboard = Controller = false; Disarm();
        }
    }
}
