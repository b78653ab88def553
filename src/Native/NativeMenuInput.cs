/*
 * Decides, per player, whether that player's HeroActions may drive inventory menu panes. It also
 * keeps a submit or extra press that arrived while input was blocked from firing once input is
 * allowed again, until the button is released. Owner maps an action set to its slot.
 * ActionsAllowed and TryAction combine menu routing checks with Allows, which looks at slot
 * health, open panels, window focus, external blocks and PanelInput. BeforeRead runs before a pane
 * reads input: while blocked, it records the pending press flags in an Interrupted entry per pane;
 * once allowed, it waits for release, clears the flags and sends the release events itself.
 */
using System;
using System.Runtime.CompilerServices;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native {
    /// <summary>Gates inventory pane input per player and holds interrupted presses until released.</summary>
    internal sealed class NativeMenuInput {
        /// <summary>
        /// Private fields of the game's InventoryPaneInput, read and written by name: the pane's
        /// input handler, its pending submit and extra presses, and its repeat flags.
        /// </summary>
        private static readonly FieldAccess.InstanceField<InventoryPaneInput, InputHandler> Handler =
            FieldAccess.Instance<InventoryPaneInput, InputHandler>("ih");
        private static readonly FieldAccess.InstanceField<InventoryPaneInput, bool> Submit =
            FieldAccess.Instance<InventoryPaneInput, bool>("wasSubmitPressed");
        private static readonly FieldAccess.InstanceField<InventoryPaneInput, bool> Extra =
            FieldAccess.Instance<InventoryPaneInput, bool>("wasExtraPressed");
        private static readonly FieldAccess.InstanceField<InventoryPaneInput, bool> RepeatSubmit =
            FieldAccess.Instance<InventoryPaneInput, bool>("isRepeatingSubmit");
        private static readonly FieldAccess.InstanceField<InventoryPaneInput, bool> RepeatDirection =
            FieldAccess.Instance<InventoryPaneInput, bool>("isRepeatingDirection");

        private readonly LocalSession s;
        private readonly Func<bool> focused;
        private readonly Func<bool> externalBlocked;
        private readonly Action<InventoryPaneInput, string> send;
        /// <summary>
        /// The weak table holds at most one entry per pane and does not keep panes alive.
        /// </summary>
        private readonly ConditionalWeakTable<InventoryPaneInput, Interrupted> interrupted =
            new ConditionalWeakTable<InventoryPaneInput, Interrupted>();

        /// <summary>
        /// Each omitted delegate gets a default: focus from Application.isFocused, external
        /// blocking from the session's compatibility layer, and events sent through FSMUtility to
        /// the pane's GameObject.
        /// </summary>
        internal NativeMenuInput(LocalSession session, Func<bool> focused = null,
            Func<bool> externalBlocked = null,
            Action<InventoryPaneInput, string> send = null) {
            s = session;
            this.focused = focused ?? delegate { return Application.isFocused; };
            this.externalBlocked = externalBlocked ?? delegate { return s.Compatibility.BlocksInput; };
            this.send = send ?? delegate(InventoryPaneInput target, string name) {
                FSMUtility.SendEventToGameObject(target.gameObject, name, false);
            };
        }

        /// <summary>
        /// Matches by reference against every slot's action set; null actions or no match gives
        /// null.
        /// </summary>
        internal PlayerSlot Owner(HeroActions actions) {
            if (actions == null) return null;
            foreach (PlayerSlot p in s.Slots) if (ReferenceEquals(p.Actions, actions)) return p;
            return null;
        }

        /// <summary>
        /// Some route must grant input: gameplay, a message, a menu window, the inventory,
        /// transport menus or interaction routing. Allows must also pass, and the player must be
        /// neither waiting to exit nor riding a transport.
        /// </summary>
        internal bool ActionsAllowed(PlayerSlot p, bool gameplayAllowed) {
            return (gameplayAllowed || UiMessages.InputFor(s, p) ||
                    MenuWindows.InputFor(s, p) || s.Inventory.InputFor(p) ||
                    s.Transports?.Menus.InputFor(p) == true || s.InteractionRouting?.InputFor(p) == true) &&
                Allows(p) && !p.WaitingForExit && s.Transports?.Has(p) != true;
        }

        /// <summary>
        /// False means the actions belong to no slot, or player 0 is not in a state to take menu
        /// input. True with the default value means the actions are owned but Allows refused them.
        /// </summary>
        internal bool TryAction(HeroActions actions, bool ignoreAttack, bool continuous,
            out Platform.MenuActions value) {
            value = default(Platform.MenuActions);
            PlayerSlot p = Owner(actions);
            if (p == null) return false;
            // Because && binds tighter than ||, player 0 is refused in three cases: it has no menu
            // route at all (not inventory owner, no transport menu, interaction, message or
            // window), it is not the current context, or the context is selecting a target.
            if (p.Index == 0 &&
                (!ReferenceEquals(s.Inventory.Owner, p) &&
                    s.Transports?.Menus.InputFor(p) != true &&
                    s.InteractionRouting?.InputFor(p) != true &&
                    !UiMessages.InputFor(s, p) && !MenuWindows.InputFor(s, p) ||
                 !ReferenceEquals(s.Context.Current, p) || s.Context.IsTargetSelection)) {
                return false;
            }
            if (Allows(p)) value = PartyInventory.MenuAction(actions, ignoreAttack, continuous);
            return true;
        }

        /// <summary>
        /// Used where Allows refuses because of a panel or lost focus. It syncs the owner's
        /// controls into PanelInput; player 0 uses its action set's device or the Null device, and
        /// other players use their slot device.
        /// </summary>
        private void RequireRelease(PlayerSlot owner) {
            if (owner == null || !owner.Requested || !s.IsCurrent(owner) ||
                owner.Actions == null) return;
            InControl.InputDevice device = owner.Index == 0
                ? (owner.Actions.Device ?? owner.Actions.ActiveDevice ?? InControl.InputDevice.Null)
                : owner.Device;
            s.PanelInput.Sync(owner.Index, owner.Actions, device, true, false);
        }

        /// <summary>
        /// A null owner skips the slot checks and the final PanelInput test, but is still refused
        /// by panels, lost focus and external blocks. Slot failures return before RequireRelease;
        /// an external block returns without it.
        /// </summary>
        internal bool Allows(PlayerSlot owner) {
            if (owner != null && (!owner.Requested || !owner.Ready || !s.IsCurrent(owner) ||
                owner.Down || owner.Suspended || !owner.Connected || owner.Error.Length > 0)) {
                return false;
            }
            if (s.PanelOpen || s.Inventory.EquipmentVisible) {
                RequireRelease(owner);
                return false;
            }
            if (!focused()) {
                RequireRelease(owner);
                return false;
            }
            if (externalBlocked()) return false;
            return owner == null || !s.PanelInput.Blocked(owner.Index, owner.Actions);
        }

        /// <summary>
        /// An entry stays valid only for the same slot, handle and action set, with inventory,
        /// interaction and travel versions unchanged and the slot still healthy. Missing
        /// interaction routing or transports count as version 0 both here and at capture.
        /// </summary>
        private bool Current(Interrupted entry, PlayerSlot p) {
            return ReferenceEquals(entry.Owner, p) && entry.Handle == p.Handle &&
                ReferenceEquals(entry.Actions, p.Actions) &&
                entry.InventoryVersion == s.Inventory.Version &&
                entry.InteractionVersion == (s.InteractionRouting?.Version ?? 0L) &&
                entry.TravelVersion == (s.Transports?.Menus.Version ?? 0L) &&
                p.Requested && p.Ready && s.IsCurrent(p) && !p.Down && !p.Suspended &&
                p.Connected && p.Error.Length == 0;
        }

        private bool Registered(InventoryPaneInput input, Interrupted entry) {
            Interrupted current;
            return interrupted.TryGetValue(input, out current) && ReferenceEquals(current, entry);
        }

        /// <summary>
        /// A button counts as released once PanelInput's release version has moved since capture,
        /// or when neither of its mapped buttons is held: MenuSubmit or Jump for submit, MenuExtra
        /// or Dash for extra. The |= keeps a release even if the button is pressed again later.
        /// </summary>
        private void ObserveRelease(Interrupted entry) {
            PlayerSlot p = entry.Owner;
            HeroActions actions = entry.Actions;
            InControl.InputDevice device = p.Index == 0
                ? (actions.Device ?? actions.ActiveDevice ?? InControl.InputDevice.Null)
                : p.Device;
            bool released = entry.ReleaseVersion != s.PanelInput.ReleaseVersion(p.Index, actions);
            entry.SubmitReleased |= released || (!LocalControls.Pressed(actions.MenuSubmit, device) &&
                !LocalControls.Pressed(actions.Jump, device));
            entry.ExtraReleased |= released || (!LocalControls.Pressed(actions.MenuExtra, device) &&
                !LocalControls.Pressed(actions.Dash, device));
        }

        /// <summary>
        /// When a pane opens, its submit repeat is also cleared.
        /// </summary>
        internal void Reset(InventoryPaneInput input, bool opening = false) {
            interrupted.Remove(input);
            if (opening) RepeatSubmit.Set(input, false);
        }

        /// <summary>
        /// Returns whether the pane may read input this call. A pane fed by another input handler,
        /// or a call with no player, loses its entry and passes allowed through unchanged.
        /// </summary>
        internal bool BeforeRead(InventoryPaneInput input, PlayerSlot p, bool allowed) {
            if (!ReferenceEquals(Handler.Get(input), s.Input) || p == null) {
                interrupted.Remove(input);
                return allowed;
            }
            Interrupted tracked;
            interrupted.TryGetValue(input, out tracked);
            if (tracked != null && !Current(tracked, p)) {
                interrupted.Remove(input);
                tracked = null;
            }
            // While blocked, an entry is made only when there is none yet and a press flag is set.
            // An entry already stale at capture is not stored.
            if (!allowed) {
                if (tracked == null && (Submit.Get(input) || Extra.Get(input))) {
                    tracked = new Interrupted(s, p, input);
                    if (!Current(tracked, p)) return false;
                    interrupted.Add(input, tracked);
                }
                // Release is not checked during dispatch, because the pane's flags are being
                // changed there.
                if (tracked != null && !tracked.Dispatching) ObserveRelease(tracked);
                return false;
            }
            if (tracked == null) return true;
            // A BeforeRead reached from inside send sees Dispatching and blocks.
            if (tracked.Dispatching) return false;
            // If the session input now uses another action set, the entry no longer applies and
            // reading resumes.
            if (!ReferenceEquals(s.Input.inputActions, tracked.Actions)) {
                interrupted.Remove(input);
                return true;
            }
            ObserveRelease(tracked);
            // Example: submit is captured while a panel is open. The panel closes with Jump still
            // held, so this returns false on each call; after release it clears the flags and
            // sends "UI CONFIRM RELEASED" once.
            if (tracked.Submit && !tracked.SubmitReleased ||
                tracked.Extra && !tracked.ExtraReleased) return false;
            // Dispatching is set before any event is sent, and the finally clears it even when
            // send throws.
            tracked.Dispatching = true;
            try {
                if (tracked.Submit) {
                    tracked.Submit = false;
                    if (Submit.Get(input)) {
                        Submit.Set(input, false);
                        RepeatSubmit.Set(input, false);
                        RepeatDirection.Set(input, false);
                        send(input, "UI CONFIRM RELEASED");
                    }
                    // Handlers run by send can replace the entry or change the slot, which stops
                    // here. A submit flag set again during send is a new press, so the entry is
                    // dropped and this read is blocked.
                    if (!Registered(input, tracked) || !Current(tracked, p)) return false;
                    if (Submit.Get(input)) { interrupted.Remove(input); return false; }
                    if (!Allows(p)) return false;
                }
                if (tracked.Extra) {
                    tracked.Extra = false;
                    if (Extra.Get(input)) {
                        Extra.Set(input, false);
                        RepeatDirection.Set(input, false);
                        send(input, "UI EXTRA RELEASED");
                    }
                    // The same checks as for submit, after the extra release event.
                    if (!Registered(input, tracked) || !Current(tracked, p)) return false;
                    if (Extra.Get(input)) { interrupted.Remove(input); return false; }
                }
                // The old press has been fully handled; the final Allows applies any state changed
                // by the sent events.
                interrupted.Remove(input);
                return Allows(p);
            } finally { tracked.Dispatching = false; }
        }

        /// <summary>
        /// Capture taken at interruption. The readonly fields are the identity and versions that
        /// Current compares; the flags change as presses are released and dispatched.
        /// </summary>
        private sealed class Interrupted {
            internal readonly PlayerSlot Owner;
            internal readonly ActorHandle Handle;
            internal readonly HeroActions Actions;
            internal readonly long InventoryVersion, InteractionVersion;
            internal readonly long TravelVersion, ReleaseVersion;
            /// <summary>
            /// Submit and Extra are the presses still to be released; the Released flags only ever
            /// go from false to true.
            /// </summary>
            internal bool Submit, Extra, SubmitReleased, ExtraReleased, Dispatching;

            internal Interrupted(LocalSession s, PlayerSlot p, InventoryPaneInput input) {
                Owner = p;
                Handle = p.Handle;
                Actions = p.Actions;
                InventoryVersion = s.Inventory.Version;
                InteractionVersion = s.InteractionRouting?.Version ?? 0L;
                TravelVersion = s.Transports?.Menus.Version ?? 0L;
                ReleaseVersion = s.PanelInput.ReleaseVersion(p.Index, p.Actions);
                Submit = NativeMenuInput.Submit.Get(input);
                Extra = NativeMenuInput.Extra.Get(input);
            }
        }
    }
}
