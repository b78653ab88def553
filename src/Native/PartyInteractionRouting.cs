/*
 * Routes each native interaction (NPC dialogue, shops, benches, ticket desks, quest boards and
 * yes/no prompts) to the one local player who started it. Begin or Dispatch admits a Request
 * through Remember. From then on, each native object the interaction touches (its FSMs, the
 * dialogue box, menu components, panes) is bound to that request in owners or menuOwners. For,
 * InputFor and MenuInputAllowed can then tell which player a caller belongs to. Each frame, Tick
 * runs ReconcileRequest, which expires pending shop edges, closes hidden stock views, cancels
 * requests whose player fell or errored, and drops a request once HasWork is false, bumping
 * Version. Cancel, Retire and Clear tear down panes, input blockers and body targets, and silent
 * or faulted dialogues are force-closed after checks or a deadline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using InControl;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    /// <summary>
    /// Holds at most one active Request. Almost every query compares a token or binding against
    /// active by reference, so a token handed out earlier stops matching as soon as the request is
    /// replaced, dropped or cleared.
    /// </summary>
    internal sealed class PartyInteractionRouting
    {
        private readonly LocalSession s;
        /// <summary>
        /// Closes a source's native dialogue or interaction. It defaults to CancelSource, and both
        /// Cancel and the fault recovery in TryCancelDialogue call through this one delegate.
        /// </summary>
        private readonly Action<InteractableBase> cancelSource;
        /// <summary>
        /// Defaults to unscaled time, so the pending-shop deadline keeps advancing while the game's
        /// time scale is zero.
        /// </summary>
        private readonly Func<double> menuClock;
        /// <summary>
        /// Builds the body-target set for a new request. Remember calls it once per admission, and
        /// the old set is disposed when its request is dropped.
        /// </summary>
        private readonly Func<PlayerSlot, InteractionBodyTargets> targets;
        /// <summary>
        /// The only live request, or null when nothing is routed. Remember, ReconcileRequest,
        /// Cancel and Clear are the only places that replace or null it.
        /// </summary>
        private Request active;
        /// <summary>
        /// Greater than zero while Clear is running. Remember refuses to admit a request then, so
        /// cancelling the old request cannot be followed by a new admission in the middle of
        /// teardown.
        /// </summary>
        private int clearing;
        /// <summary>
        /// Incremented by each Remember and by each Clear. ClosingCurrent compares a request's
        /// StartSerial with it, so a request from before a Clear never counts as current again,
        /// even with active null.
        /// </summary>
        private long startSerial;
        /// <summary>
        /// Incremented by NativeDialogueStarting. Fault and silent cancellation record its value,
        /// and FaultedDialogueFooter ignores a close callback once another native dialogue start
        /// has moved it on.
        /// </summary>
        private long dialogueSerial;
        internal readonly DialogueCloseRoutines CloseRoutines;
        internal readonly NpcApproachLifetime Approaches;
        /// <summary>
        /// Bumped whenever a request is admitted or dropped, so observers can detect that ownership
        /// changed without keeping a reference to the request.
        /// </summary>
        internal long Version { get; private set; }
        /// <summary>
        /// Reference-keyed map from every bound native object to its request. It is cleared whole
        /// whenever active changes, so at any time it holds entries of one request only.
        /// </summary>
        private readonly Dictionary<object, Request> owners = new Dictionary<object, Request>(
            ReferenceComparer<object>.Instance
        );
        /// <summary>
        /// Weak table, so menu readers can be keyed without keeping destroyed objects alive. It is
        /// not cleared when the request changes. Lookups therefore go through MenuCurrent, and an
        /// entry left over from an older request reads as stale rather than as owned.
        /// </summary>
        private ConditionalWeakTable<object, Request> menuOwners = new ConditionalWeakTable<object, Request>();
        internal string LastError = "";
        /// <summary>
        /// Only session is required. The three optional delegates replace the native cancel, the
        /// clock and the target factory.
        /// </summary>
        internal PartyInteractionRouting(LocalSession session, Action<InteractableBase> cancelSource = null,
            Func<double> menuClock = null,
            Func<PlayerSlot, InteractionBodyTargets> targets = null)
        {
            s = session;
            this.cancelSource = cancelSource ?? CancelSource;
            this.menuClock = menuClock ?? (() => Time.unscaledTime);
            // Fallback order: an explicit factory, then the session's shared bindings, then a
            // fresh InteractionBodyTargets per player.
            this.targets = targets ?? session.TargetBindings ?? (p => new InteractionBodyTargets(session, p));
            CloseRoutines = new DialogueCloseRoutines(session);
            Approaches = new NpcApproachLifetime(session);
        }
        /// <summary>
        /// Returns the player bound to a source while that player's identity is still current, even
        /// when the request is completed, cancelling or no longer active. Cleanup can then still
        /// find who owned it.
        /// </summary>
        internal PlayerSlot CleanupOwner(InteractableBase source)
        {
            Request request;
            return owners.TryGetValue(source, out request) && request.Identity.Current ? request.Player : null;
        }
        /// <summary>
        /// Hands out the owner and the request as a token only for the active, unfinished request.
        /// The NPC must be bound to that request and must be the linked dialogue source, or no
        /// source may be linked yet.
        /// </summary>
        internal PlayerSlot ApproachOwner(NPCControlBase source, out object token)
        {
            token = null;
            Request request;
            if (active == null || active.Completed || active.Cancelling || !CurrentRequest(active) ||
                !owners.TryGetValue(source, out request) || !ReferenceEquals(request, active) ||
                (!(request.DialogueSource is null) && !ReferenceEquals(request.DialogueSource, source))) return null;
            token = request;
            return request.Player;
        }
        /// <summary>
        /// In cleanup mode the token also passes when no request is active, so approach cleanup
        /// still runs after the request was dropped. In normal mode it must be the active,
        /// unfinished, current request. Both modes require the same linked NPC.
        /// </summary>
        internal bool ApproachCurrent(object token, NPCControlBase source, bool cleanup = false)
        {
            Request request = token as Request;
            return request != null && request.Identity.Current &&
                (cleanup
                    ? active == null || ReferenceEquals(active, request)
                    : ReferenceEquals(active, request) && !request.Completed && !request.Cancelling &&
                        CurrentRequest(request)) &&
                (request.DialogueSource is null || ReferenceEquals(request.DialogueSource, source));
        }
        internal void ApproachCompleted(object token, NPCControlBase source)
        {
            // The walk finished while its owner was still current. If ownership
            // changed first, retirement has already cancelled its pending edge.
            if (ApproachCurrent(token, source, true) && token is Request request) request.Completed = true;
        }
        /// <summary>
        /// Recognises one exit animation action only in a single named room, only with two or more
        /// registered players, and only on the Dialogue FSM's Turn Back state with the expected
        /// clip, event and owner option.
        /// </summary>
        internal bool IsRoomDialogueOutro(FsmStateAction action)
        {
            Tk2dPlayAnimationWithEvents clip = action as Tk2dPlayAnimationWithEvents;
            if (s.RoomName != "Bone_East_Umbrella" || s.Registry.Count < 2 || clip == null || action.Fsm.Name != "Dialogue" || action.State.Name != "Turn Back" ||
                clip.clipName?.Value != "Talk Left Exit" || clip.animationCompleteEvent?.Name != "FINISHED" ||
                clip.gameObject?.OwnerOption != OwnerDefaultOption.UseOwner) return false;
            // The remaining check ties the action to the active request. Its FSM must be the
            // component FSM of the dialogue NPC, or of the source when no NPC is linked.
            Request request = active;
            return request != null && CurrentRequest(request) && !request.Cancelling &&
                (request.DialogueSource ?? request.Source) is PlayMakerNPC npc &&
                DialogueFsm.Get(npc) is PlayMakerFSM machine &&
                ComponentFsm.Get(machine) == action.Fsm;
        }
        /// <summary>
        /// The source of the in-progress request, or null once it completed or started cancelling,
        /// even while panes keep the request alive.
        /// </summary>
        internal InteractableBase ActiveSource
        {
            get { return active != null && CurrentRequest(active) && !active.Completed && !active.Cancelling ? active.Source : null; }
        }
        /// <summary>
        /// True while the active request is current and still has work. Work includes open panes, a
        /// pending shop edge and held tool messages after the dialogue has completed.
        /// </summary>
        internal bool Busy { get { return active != null && CurrentRequest(active) && active.HasWork; } }
        /// <summary>
        /// Grants interaction input only to the active owner while the dialogue runs or a pane or
        /// pending shop remains. Tool messages, unlike in HasWork, do not extend input.
        /// </summary>
        internal bool InputFor(PlayerSlot p)
        {
            return active != null && ReferenceEquals(active.Player, p) && CurrentRequest(active) && (!active.Completed ||
                active.OpenPanes.Count > 0 || active.PendingShop) && !active.Cancelling;
        }
        /// <summary>
        /// Checks both tables. A weak-table hit counts even when the entry belongs to an older
        /// request.
        /// </summary>
        internal bool HasBinding(object target) { return owners.ContainsKey(target) || menuOwners.TryGetValue(target, out _); }
        /// <summary>
        /// Menu entries survive request changes, so this reference check is what separates the
        /// active request's readers from readers of an earlier one.
        /// </summary>
        private bool MenuCurrent(Request request)
        {
            return ReferenceEquals(active, request) && CurrentRequest(request);
        }
        /// <summary>
        /// True only for a target bound to a request other than the active current one. Unbound
        /// targets are never stale.
        /// </summary>
        internal bool StaleMenu(object target) { return TryMenu(target, out Request request) && !MenuCurrent(request); }
        /// <summary>
        /// Unbound readers are always allowed. A bound reader is allowed only while its request is
        /// the active one, still has a dialogue, pane or pending shop, is not cancelling, and its
        /// player is available.
        /// </summary>
        internal bool MenuInputAllowed(object target)
        {
            if (!TryMenu(target, out Request request)) return true;
            bool result = MenuCurrent(request) &&
                (!request.Completed || request.OpenPanes.Count > 0 || request.PendingShop) &&
                !request.Cancelling && Available(request.Player);
            // RejectedReaders.Add returns false for a reader already reported, so each rejected
            // reader is logged once per request.
            if (!result && s.FlowDiagnosticsEnabled && request.RejectedReaders.Add(target))
                s.TryReportFlow("menu", "input-rejected reader=" + target.GetType().Name + " generation=" +
                    request.Handle.Generation + " current=" + CurrentRequest(request) + " completed=" + request.Completed +
                    " panes=" + request.OpenPanes.Count + " cancelling=" + request.Cancelling, request.Player.Index + 1);
            return result;
        }
        /// <summary>
        /// Falls back from an Fsm to its owning component. Binding a PlayMakerFSM component in the
        /// menu table therefore also covers the Fsm it runs.
        /// </summary>
        private bool TryMenu(object target, out Request request)
        {
            if (menuOwners.TryGetValue(target, out request)) return true;
            Fsm machine = target as Fsm;
            if (machine != null && machine.Owner != null && menuOwners.TryGetValue(machine.Owner, out request)) return true;
            request = null;
            return false;
        }
        /// <summary>
        /// Records a shop edge before any native pane exists. Example: with now = 10 and no pane
        /// open, PendingShop becomes true with a deadline of 15, and ReconcileRequest expires it
        /// after that unless a pane opens first.
        /// </summary>
        internal bool ShopOpened(Fsm caller, IEnumerable<object> readers, double now, ShopMenuStock stock = null)
        {
            if (caller == null || active == null || active.Cancelling || !CurrentRequest(active) || s.Context.IsTargetSelection ||
                !ReferenceEquals(For(caller), active.Player) || !PartyMath.Finite(now)) return false;
            if (!(stock is null))
            {
                // Once stock views are open for one stock, a different stock cannot replace it for
                // this request.
                if (active.StockViews?.Count > 0 && !ReferenceEquals(active.ShopStock, stock)) return false;
                active.ShopStock = stock;
            }
            // With a pane already open, the request has work anyway and no pending wait is needed.
            active.PendingShop = active.OpenPanes.Count == 0;
            active.PendingUntil = now + 5.0;
            active.PendingLast = now;
            return CaptureMenuReaders(caller, readers);
        }
        /// <summary>
        /// Collects the stock's root, the stock and every child component, including inactive ones,
        /// plus each PlayMakerFSM's Fsm, and claims them all through ShopOpened.
        /// </summary>
        internal void CaptureShop(Fsm caller, ShopMenuStock stock)
        {
            if (caller == null || stock == null || active == null ||
                !ReferenceEquals(For(caller), active.Player) || s.Context.IsTargetSelection) return;
            GameObject root = stock.gameObject;
            List<object> readers = new List<object> { root, stock };
            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
                readers.Add(component);
                if (component is PlayMakerFSM machine) readers.Add(machine.Fsm);
            }
            // Inventory preparation runs only when the readers were actually claimed for the
            // current player.
            if (ShopOpened(caller, readers, menuClock(), stock)) s.PrepareInventory(root);
        }
        /// <summary>
        /// Rejects the capture when the request has finished with nothing open, is cancelling,
        /// belongs to another player, or target selection is in progress. Otherwise each reader is
        /// rebound to the active request.
        /// </summary>
        internal bool CaptureMenuReaders(Fsm caller, IEnumerable<object> readers)
        {
            if (caller == null || active == null ||
                (active.Completed && active.OpenPanes.Count == 0 && !active.PendingShop) ||
                active.Cancelling || !CurrentRequest(active) || s.Context.IsTargetSelection ||
                !ReferenceEquals(For(caller), active.Player))
            {
                s.TryReportFlow("menu", "rejected native menu edge; fsm=" + (caller?.Name ?? "none") + " active=" +
                    (active != null) + " completed=" + (active?.Completed ?? false) + " selection=" +
                    s.Context.IsTargetSelection + " binding=" +
                    (caller == null ? "none" : (For(caller)?.Index + 1)?.ToString() ?? "none"));
                return false;
            }
            int captured = 0;
            foreach (object reader in readers)
            {
                // ConditionalWeakTable.Add throws on an existing key, so the old entry, possibly
                // from an earlier request, is removed first.
                menuOwners.Remove(reader);
                menuOwners.Add(reader, active);
                // FSM readers are also put into owners and body targets, so For and BoundFor
                // resolve them directly.
                if (reader is Fsm machine) Bind(machine);
                captured++;
            }
            s.TryReportFlow("menu", "owned native menu readers; fsm=" + caller.Name + " state=" +
                caller.ActiveStateName + " readers=" + captured + " generation=" + active.Handle.Generation +
                " version=" + Version, active.Player.Index + 1);
            return true;
        }
        /// <summary>
        /// Same reader collection as CaptureShop, without a stock. A null root claims nothing.
        /// </summary>
        internal void CaptureMenu(Fsm caller, GameObject root)
        {
            if (root == null) return;
            List<object> readers = new List<object> { root };
            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
                readers.Add(component);
                if (component is PlayMakerFSM machine) readers.Add(machine.Fsm);
            }
            if (CaptureMenuReaders(caller, readers)) s.PrepareInventory(root);
        }
        /// <summary>
        /// With a nativeSource, the activation must still be current and the native context must be
        /// its player. Without one, the pane is accepted when it or any reader is already bound to
        /// the active request, or when the caller resolves to the active player.
        /// </summary>
        internal bool PaneOpened(object pane, Fsm caller, IEnumerable<object> readers,
            InteractableBase nativeSource = null)
        {
            // Only a player-opened native pane may own this interaction. A pane
            // already open at activation is deliberately outside this request.
            if (active == null || active.Cancelling || !CurrentRequest(active) ||
                s.Context.IsTargetSelection)
                return false;
            if (!(nativeSource is null))
            {
                if (!CurrentActivation(nativeSource, active, active.Player) ||
                    !ReferenceEquals(s.Context.Current, active.Player))
                    return false;
            }
            bool paneBelongsToRequest = TryMenu(pane, out Request paneRequest) &&
                ReferenceEquals(paneRequest, active);
            // Readers are copied because they are enumerated twice, once to test ownership and
            // once to bind.
            List<object> captured = new List<object>(readers);
            foreach (object reader in captured)
                if (TryMenu(reader, out Request readerRequest) && ReferenceEquals(readerRequest, active))
                {
                    paneBelongsToRequest = true;
                    break;
                }
            // The caller check is skipped on the nativeSource path, since that path already proved
            // the activation is current.
            if (!paneBelongsToRequest && nativeSource is null &&
                (caller == null || !ReferenceEquals(For(caller), active.Player))) return false;
            // An open pane keeps HasWork true after the dialogue completes, and it replaces any
            // pending shop wait.
            active.OpenPanes.Add(pane);
            active.PendingShop = false;
            foreach (object reader in captured)
            {
                menuOwners.Remove(reader);
                menuOwners.Add(reader, active);
                if (reader is Fsm machine) Bind(machine);
            }
            menuOwners.Remove(pane);
            menuOwners.Add(pane, active);
            s.TryReportFlow("menu", "pane-open type=" + pane.GetType().Name + " source=" +
                active.Source.GetType().Name + " generation=" + active.Handle.Generation +
                " dialogueCompleted=" + active.Completed,
                active.Player.Index + 1);
            return true;
        }
        /// <summary>
        /// Only the active request's panes are removed. The menu entry stays, so later lookups of
        /// that pane still resolve to this request until it is dropped.
        /// </summary>
        internal void PaneClosed(object pane)
        {
            if (!TryMenu(pane, out Request request) || !ReferenceEquals(active, request)) return;
            if (request.OpenPanes.Remove(pane))
                s.TryReportFlow("menu", "pane-close type=" + pane.GetType().Name + " remaining=" +
                    request.OpenPanes.Count + " generation=" + request.Handle.Generation,
                    request.Player.Index + 1);
        }
        /// <summary>
        /// Works from the token even after the request stopped being active. It removes the bench
        /// and machine bindings only while they still point at this request, so a newer request's
        /// entries survive. Completion is marked only for a rest taken while the request is still
        /// active.
        /// </summary>
        internal void ReleaseBench(object bench, Fsm machine, object token, bool rested)
        {
            Request request = token as Request;
            if (request == null) return;
            request.OpenPanes.Remove(bench);
            if (menuOwners.TryGetValue(bench, out Request paneRequest) && ReferenceEquals(paneRequest, request))
                menuOwners.Remove(bench);
            if (menuOwners.TryGetValue(machine, out Request readerRequest) && ReferenceEquals(readerRequest, request))
                menuOwners.Remove(machine);
            if (rested && ReferenceEquals(active, request)) request.Completed = true;
            s.TryReportFlow("bench", "released native bench activation generation=" +
                request.Handle.Generation + " rested=" + rested, request.Player.Index + 1);
        }
        /// <summary>
        /// Adds the ticket to OpenPanes so the request keeps work while the ticket flow runs. The
        /// source must be an NPC, and the machine must be bound to the same player. The returned
        /// request serves as the token.
        /// </summary>
        internal object HoldBellway(Fsm machine, PlayerSlot player, object ticket)
        {
            Request request = active;
            if (request == null || request.Cancelling || !MenuCurrent(request) ||
                !(request.Source is PlayMakerNPC) || !ReferenceEquals(request.Player, player) ||
                !ReferenceEquals(BoundFor(machine), player)) return null;
            request.OpenPanes.Add(ticket);
            return request;
        }
        /// <summary>
        /// Succeeds only while the activation is current and the given machine is exactly the
        /// control machine resolved for it.
        /// </summary>
        internal bool TryBellwayOpening(Fsm machine, out PlayerSlot player, out object ticket)
        {
            player = null;
            ticket = null;
            Request request = active;
            if (request == null || !(request.Source is PlayMakerNPC npc) ||
                !CurrentActivation(npc, request, request.Player) ||
                !ReferenceEquals(ControlMachine(npc, request.Player, request), machine))
                return false;
            player = request.Player;
            ticket = request;
            return true;
        }
        /// <summary>
        /// A ticket is owned only while its request is active, not cancelling, and still lists the
        /// ticket as a pane.
        /// </summary>
        internal bool OwnsBellway(object token, object ticket)
        {
            Request request = token as Request;
            return request != null && MenuCurrent(request) && !request.Cancelling &&
                request.OpenPanes.Contains(ticket);
        }
        /// <summary>
        /// Removes the ticket from the token's request even if that request is no longer active.
        /// </summary>
        internal void ReleaseBellway(object token, object ticket)
        {
            Request request = token as Request;
            request?.OpenPanes.Remove(ticket);
        }
        /// <summary>
        /// Returns a check that later reports whether this same request is still active, current
        /// and not cancelling, or null when p does not own the active request.
        /// </summary>
        internal Func<bool> MenuWitness(PlayerSlot p)
        {
            Request request = active;
            if (request == null || !ReferenceEquals(request.Player, p) || !CurrentRequest(request)) return null;
            return () => ReferenceEquals(active, request) && CurrentRequest(request) && !request.Cancelling;
        }
        /// <summary>
        /// The returned handler goes through Failed, which only cancels when this request is still
        /// the active one at that time.
        /// </summary>
        internal Action<Exception> MenuFailure(PlayerSlot p)
        {
            Request request = active;
            if (request == null || !ReferenceEquals(request.Player, p) || !CurrentRequest(request)) return null;
            return error => Failed(request, error);
        }
        /// <summary>
        /// Each hold raises ToolMessages, which keeps HasWork true. The returned action lowers it
        /// again and is meant to be called once per hold.
        /// </summary>
        internal Action HoldToolMessage(PlayerSlot p)
        {
            Request request = active;
            if (request == null || !ReferenceEquals(request.Player, p) || !MenuCurrent(request) ||
                request.Cancelling)
                return null;
            request.ToolMessages++;
            return () => request.ToolMessages--;
        }
        /// <summary>
        /// All conditions must hold: requested, ready, current in the session, not down, not
        /// suspended, connected, not waiting to exit, and with an empty error.
        /// </summary>
        internal bool Available(PlayerSlot p)
        {
            return p.Requested && p.Ready && s.IsCurrent(p) && !p.Down && !p.Suspended &&
                p.Connected && !p.WaitingForExit && p.Error.Length == 0;
        }
        /// <summary>
        /// A request stays current while its actor identity is current and its player is still
        /// requested and ready.
        /// </summary>
        private bool CurrentRequest(Request r) { return r.Identity.Current && r.Player.Requested && r.Player.Ready; }
        /// <summary>
        /// Both the NPC and the dialogue box must be bound to the same request with a current
        /// identity, and the NPC must be the linked dialogue source if one is set. Active is not
        /// required.
        /// </summary>
        internal PlayerSlot ClosingOwner(DialogueBox box, NPCControlBase npc, out object token)
        {
            token = null;
            if (npc is null || !owners.TryGetValue(npc, out Request request) ||
                !owners.TryGetValue(box, out Request boxRequest) || !ReferenceEquals(request, boxRequest) ||
                !request.Identity.Current ||
                (!(request.DialogueSource is null) && !ReferenceEquals(request.DialogueSource, npc)))
                return null;
            token = request;
            return request.Player;
        }
        internal long ActivationSerial { get { return startSerial; } }
        internal long DialogueSerial { get { return dialogueSerial; } }
        /// <summary>
        /// A matching serial means no Remember or Clear has run since the request began. Active may
        /// be null, but it must not be another request.
        /// </summary>
        internal bool ClosingCurrent(object token)
        {
            return token is Request request && request.StartSerial == startSerial &&
                request.Identity.Current && (active == null || ReferenceEquals(active, request));
        }
        /// <summary>
        /// Convenience overload that discards the confirmation action.
        /// </summary>
        internal bool RouteInputBlock(HeroController receiver, object blocker, Fsm origin, bool add)
        {
            return RouteInputBlock(receiver, blocker, origin, add, out _);
        }
        /// <summary>
        /// Returns true to let the caller apply the blocker to its own receiver, and false when the
        /// change was redirected here instead. A blocker belongs to the request when it is already
        /// tracked, is the source or dialogue source, is the request's bound quest board while its
        /// player is the context, or comes from an FSM bound to it.
        /// </summary>
        internal bool RouteInputBlock(HeroController receiver, object blocker, Fsm origin, bool add,
            out Action confirm)
        {
            confirm = null;
            Request request = active;
            // Without an active request, or during target selection, nothing is redirected.
            if (request == null || blocker == null || !request.Identity.Current ||
                s.Context.IsTargetSelection)
                return true;
            if (!request.InputBlocks.Contains(blocker) && !ReferenceEquals(blocker, request.Source) &&
                !ReferenceEquals(blocker, request.DialogueSource) && !(blocker is QuestItemBoard && ReferenceEquals(s.Context.Current, request.Player) &&
                    TryMenu(blocker, out Request menu) && ReferenceEquals(menu, request)) &&
                !(origin != null && owners.TryGetValue(origin, out Request originRequest) &&
                    ReferenceEquals(originRequest, request))) return true;
            PlayerSlot actor = request.Player;
            // The actor hero's blocker set, read by reflection. Redirected adds and removes
            // operate on this set.
            HashSet<object> owned = InputBlockers.Get(actor.Hero);
            if (ReferenceEquals(receiver, actor.Hero))
            {
                // The host cannot report success without performing this same
                // HeroController operation. Confirm it afterward.
                bool wasPresent = owned.Contains(blocker);
                confirm = () =>
                {
                    // The confirmation is dropped if the request changed or the hero's set was
                    // replaced in the meantime.
                    if (!ReferenceEquals(active, request) || !request.Identity.Current ||
                        !ReferenceEquals(InputBlockers.Get(actor.Hero), owned)) return;
                    if (add)
                    {
                        if (!wasPresent && owned.Contains(blocker)) request.InputBlocks.Add(blocker);
                    }
                    else if (!owned.Contains(blocker))
                        request.InputBlocks.Remove(blocker);
                };
                return true;
            }
            // Only a blocker this call actually inserted is recorded, so ReleaseInputBlocks
            // removes nothing that someone else put there.
            if (add)
            {
                if (owned.Add(blocker)) request.InputBlocks.Add(blocker);
            }
            else
            {
                owned.Remove(blocker);
                request.InputBlocks.Remove(blocker);
            }
            // Native dialogue often runs in the background player's local
            // context. Redirection keeps that caller from acquiring the focused
            // player's control state, while the session-wide panel blocker still
            // owns all menu input. A leaving guest must retain its own state.
            try
            {
                if (s.FlowDiagnosticsEnabled)
                    s.TryReportFlow("interaction", "input blocker " + (add ? "add" : "remove") +
                        " redirected to initiator", actor.Index + 1);
            }
            catch (Exception)
            {
            }
            // False tells the caller to skip its own operation on the receiver.
            return false;
        }
        /// <summary>
        /// Removes only the blockers this request added, and touches the hero only while the
        /// identity is still current. The tracking set is cleared in both cases.
        /// </summary>
        private static void ReleaseInputBlocks(Request request)
        {
            if (request.InputBlocks.Count > 0 && request.Identity.Current)
                foreach (object blocker in request.InputBlocks)
                    InputBlockers.Get(request.Player.Hero).Remove(blocker);
            request.InputBlocks.Clear();
        }
        /// <summary>
        /// Consults owners only. Menu bindings are ignored.
        /// </summary>
        internal PlayerSlot BoundFor(object target)
        {
            return target != null && owners.TryGetValue(target, out Request request) && CurrentRequest(request) ? request.Player : null;
        }
        /// <summary>
        /// Lookup order: the menu table first, where a stale entry returns null instead of falling
        /// through, then owners, then a component's Fsm, then a dialogue box's instigator with the
        /// conversation handoff as fallback, and finally an Fsm's owning behaviour.
        /// </summary>
        internal PlayerSlot For(object target)
        {
            if (target == null) return null;
            if (TryMenu(target, out Request menuRequest)) return MenuCurrent(menuRequest) ? menuRequest.Player : null;
            if (owners.TryGetValue(target, out Request request)) return CurrentRequest(request) ? request.Player : null;
            if (target is PlayMakerFSM machine) return For(machine.Fsm);
            if (target is DialogueBox box)
            {
                NPCControlBase npc = Instigator.Get(box);
                return For(npc) ?? DialogueHandoff.ConversationActor(s, npc);
            }
            // The explicit behaviour != null uses Unity's destroyed-object comparison, so a
            // destroyed owner is not looked up.
            if (target is Fsm fsm && fsm.Owner is MonoBehaviour behaviour && behaviour != null &&
                owners.TryGetValue(behaviour, out Request source))
                return CurrentRequest(source) ? source.Player : null;
            return null;
        }
        /// <summary>
        /// If the active request still has work, the call succeeds only for the same source and
        /// player, and no new request is made. Otherwise the old request releases its blockers and
        /// targets, owners is emptied, and a new request with the next serial is admitted.
        /// </summary>
        internal bool Remember(InteractableBase source, PlayerSlot p)
        {
            if (clearing > 0 || !p.Requested || !p.Ready || !s.IsCurrent(p)) return false;
            if (active != null && CurrentRequest(active) && active.HasWork)
                return !active.Cancelling && ReferenceEquals(active.Source, source) &&
                    ReferenceEquals(active.Player, p);
            if (active != null)
            {
                ReleaseInputBlocks(active);
                active.Targets.Dispose();
            }
            // Clearing here keeps owners limited to the request being created.
            owners.Clear();
            active = new Request(s, source, p, targets(p), ++startSerial);
            owners[source] = active;
            Version++;
            return true;
        }
        /// <summary>
        /// Binds any object to the active request. A target already in the menu table is moved to
        /// the active request too, so For keeps answering the same player.
        /// </summary>
        internal void Bind(object target)
        {
            if (target == null || active == null || !CurrentRequest(active)) return;
            owners[target] = active;
            // The out-discard form is used because only presence matters before the entry is
            // replaced.
            if (menuOwners.TryGetValue(target, out _))
            {
                menuOwners.Remove(target);
                menuOwners.Add(target, active);
            }
            if (target is Fsm fsm)
            {
                // The count difference shows whether this FSM added new body targets, and only
                // then is it reported.
                int before = active.Targets.Count;
                active.Targets.Bind(fsm);
                if (active.Targets.Count != before)
                    s.TryReportFlow("interaction", "bound body targets fsm=" + fsm.Name + " refs=" +
                        (active.Targets.Count - before) + " generation=" + active.Handle.Generation,
                        active.Player.Index + 1);
                ActorFsmOwnership.FromInteraction(s, active.Player, fsm);
                s.Benches?.Track(active.Source, active.Player, fsm);
            }
        }
        /// <summary>
        /// Walks the type chain from the source's runtime type up to InteractableBase. DeclaredOnly
        /// reads each level's own fields once, and every PlayMakerFSM field and non-null array
        /// element is bound, followed by an NPC's custom event target.
        /// </summary>
        internal void BindTargets(InteractableBase source)
        {
            if (active == null || !ReferenceEquals(For(source), active.Player)) return;
            for (Type type = source.GetType(); type != null && typeof(InteractableBase).IsAssignableFrom(type); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType == typeof(PlayMakerFSM))
                    {
                        if (field.GetValue(source) is PlayMakerFSM single && single != null) Bind(single.Fsm);
                    }
                    else if (field.FieldType == typeof(PlayMakerFSM[]) && field.GetValue(source) is PlayMakerFSM[] many)
                        foreach (PlayMakerFSM machine in many)
                            if (machine != null) Bind(machine.Fsm);
                }
            }
            if (source is PlayMakerNPC npc && npc.CustomEventTarget is PlayMakerFSM custom && custom != null)
                Bind(custom.Fsm);
        }
        /// <summary>
        /// Makes an NPC that the active player's FSM started talking to into the request's dialogue
        /// source, binds it, and binds its FSMs as well. It is refused once the dialogue completed
        /// or is cancelling.
        /// </summary>
        internal bool LinkDialogue(Fsm caller, NPCControlBase npc)
        {
            if (caller == null || npc is null || active == null || active.Completed || active.Cancelling ||
                !CurrentRequest(active) || !ReferenceEquals(For(caller), active.Player)) return false;
            owners[npc] = active; active.DialogueSource = npc; BindTargets(npc); return true;
        }
        /// <summary>
        /// True means the blocker belongs to another player's world, not the initiator's. Bound
        /// blockers decide by owner. Unbound ones qualify only for a non-primary initiator, and
        /// only when the blocker is an NPC or bench interact events while the primary is at a
        /// bench.
        /// </summary>
        internal bool ForeignQueueBlocker(HeroController hero, InteractableBase blocker)
        {
            if (blocker is null || blocker is TransitionPoint) return false;
            PlayerSlot initiator = s.Context.Current ?? s.Primary;
            if (!ReferenceEquals(initiator.Hero, hero) || !s.IsCurrent(initiator) ||
                s.Context.IsTargetSelection) return false;
            if (owners.TryGetValue(blocker, out Request request))
                return CurrentRequest(request) && !ReferenceEquals(request.Player, initiator);
            // A guest's current room may contain an NPC that the mirrored host
            // simulation does not own. Only such exact native NPC/bench conclusions
            // must remain in the acting world; unrelated primary queue work retains
            // its original narrow routing.
            return initiator.Index != 0 && (blocker is NPCControlBase || (s.Primary.Data.atBench && blocker is InteractEvents));
        }
        /// <summary>
        /// Transitions with known lifetimes decide for themselves. Other unbound blockers may be
        /// released only by the primary's hero.
        /// </summary>
        internal bool CanReleaseBlocker(HeroController hero, InteractableBase blocker)
        {
            if (blocker is null) return true;
            if (blocker is TransitionPoint transition && TransitionLifetimes.Known(transition))
                return TransitionLifetimes.MayRelease(hero, transition);
            PlayerSlot target = s.Primary;
            if (owners.TryGetValue(blocker, out Request request))
            {
                // Another local player may have its own transition prompt queued
                // while this player owns a dialogue, shop, or bench blocker.
                // Release is limited to the player that owns the blocker.
                if (!request.Identity.Current) return false;
                target = request.Player;
            }
            return s.IsCurrent(target) && ReferenceEquals(target.Hero, hero);
        }
        /// <summary>
        /// During target selection no player is chosen. If binding targets throws, the fresh
        /// request is cancelled through Failed and the exception is rethrown.
        /// </summary>
        internal bool Begin(InteractableBase source)
        {
            PlayerSlot p = !s.Context.IsTargetSelection ? s.Context.Current ?? s.Primary : null;
            if (p == null || !Available(p) || !Remember(source, p)) return false;
            Request request = active;
            try { BindTargets(source); return true; }
            catch (Exception error) { Failed(request, error); throw; }
        }
        /// <summary>
        /// True only while the token is the active, unfinished, current request for this exact
        /// source and an available player.
        /// </summary>
        internal bool CurrentActivation(InteractableBase source, object token, PlayerSlot p)
        {
            return active != null && ReferenceEquals(active, token) && ReferenceEquals(active.Source, source) &&
                ReferenceEquals(active.Player, p) && !active.Completed && !active.Cancelling &&
                CurrentRequest(active) && Available(p);
        }
        /// <summary>
        /// Returns the active request as an opaque token for its source, or null. It does not check
        /// completion.
        /// </summary>
        internal object Token(InteractableBase source)
        {
            return active != null && ReferenceEquals(active.Source, source) ? active : (object)null;
        }
        /// <summary>
        /// True once the token's request has marked its dialogue completed while it is still
        /// active.
        /// </summary>
        internal bool CompletedActivation(InteractableBase source, object token)
        {
            return active != null && ReferenceEquals(active, token) && ReferenceEquals(active.Source, source) && active.Completed;
        }
        /// <summary>
        /// A stale token cancels nothing.
        /// </summary>
        internal void CancelActivation(object token)
        {
            if (ReferenceEquals(active, token)) Cancel();
        }
        // Resolve the exact PlayMaker instance that owns this small dialogue
        // while the activation still belongs to this player. Intentional long
        // NPC control is deliberately unbound, so it is rejected here.
        internal Fsm ControlMachine(PlayMakerNPC npc, PlayerSlot player, object token)
        {
            Request request = active;
            if (token == null || request == null || !ReferenceEquals(token, request) ||
                request.Completed || request.Cancelling || !ReferenceEquals(player, request.Player) ||
                !CurrentRequest(request) || !ReferenceEquals(request.DialogueSource ?? request.Source, npc)) return null;
            // The NPC's custom event target takes precedence over its dialogue FSM. Either one
            // must already be bound to this request to be returned.
            PlayMakerFSM machine = npc.CustomEventTarget;
            if (machine == null) machine = DialogueFsm.Get(npc);
            return machine != null && machine.Fsm != null && owners.TryGetValue(machine.Fsm, out Request owner) &&
                ReferenceEquals(owner, request)
                ? machine.Fsm : null;
        }
        /// <summary>
        /// Snapshot of what a forced close must still match when it runs: the request, NPC, box,
        /// hero control version and dialogue serial. Silent marks an NPC that holds control without
        /// an open box.
        /// </summary>
        private readonly struct FaultedDialogue
        {
            internal readonly Request Request;
            internal readonly PlayMakerNPC Npc;
            internal readonly DialogueBox Box;
            internal readonly int ControlVersion;
            internal readonly long DialogueSerial;
            internal readonly bool Silent;
            internal FaultedDialogue(Request request, PlayMakerNPC npc, DialogueBox box,
                int version, long serial, bool silent = false)
            {
                Request = request; Npc = npc; Box = box;
                ControlVersion = version; DialogueSerial = serial; Silent = silent;
            }
        }
        /// <summary>
        /// Builds a fault only when the active request matches the given activation serial, its
        /// player can be recovered, the machine is bound to it but not a menu, and its NPC runs
        /// dialogue with the global box open, instigated by that NPC and bound to the same request.
        /// </summary>
        private FaultedDialogue? FindFaultedDialogue(PlayerSlot player, Fsm machine, long activation,
            int controlVersion)
        {
            Request request = active;
            if (request == null || request.StartSerial != activation || request.Completed ||
                request.Cancelling || !ReferenceEquals(request.Player, player) ||
                !CanRecoverDialogue(request) || !owners.TryGetValue(machine, out Request owner) ||
                !ReferenceEquals(owner, request) || TryMenu(machine, out _) ||
                !(( (request.DialogueSource ?? request.Source) is PlayMakerNPC npc) &&
                npc != null && npc.IsRunningDialogue) ||
                Dialogue.Get() is not { } box || box == null ||
                !OwnsOpenDialogue(box, npc) || !ReferenceEquals(ClosingOwner(box, npc, out object closingToken), player) ||
                !ReferenceEquals(closingToken, request)) return null;
            return new FaultedDialogue(request, npc, box, controlVersion, dialogueSerial);
        }
        /// <summary>
        /// Recovery needs an available player whose hero has given up control, with no stun, bench,
        /// pane, pending shop or tool message, and no death, recoil, hazard, transition, cutscene
        /// movement, recovery, ghost or action cleanup.
        /// </summary>
        private bool CanRecoverDialogue(Request request)
        {
            PlayerSlot player = request.Player;
            HeroController hero = player.Hero;
            if (!Available(player) || hero == null || !hero.controlReqlinquished || hero.IsStunned ||
                player.Data.atBench || request.OpenPanes.Count > 0 || request.PendingShop ||
                request.ToolMessages > 0)
                return false;
            HeroControllerStates state = hero.cState;
            return !state.dead && !state.recoiling && !state.hazardDeath && !state.hazardRespawning &&
                !state.transitioning && !state.isInCutsceneMovement && !s.Recovery.Active(player) &&
                !s.Rescue.IsGhost(player) && !s.ActionCleanup.IsActive(player);
        }
        /// <summary>
        /// The box must be running, not ended, and instigated by exactly this NPC.
        /// </summary>
        private static bool OwnsOpenDialogue(DialogueBox box, PlayMakerNPC npc)
        {
            return DialogueRunning.Get(box) && !ConversationEnded.Get(box) &&
                ReferenceEquals(Instigator.Get(box), npc);
        }
        /// <summary>
        /// Requires the same active session accepting work, the fault's player as current native
        /// context, and the global HeroController.ControlVersion unchanged since capture.
        /// </summary>
        private bool FaultedActorCurrent(FaultedDialogue fault)
        {
            return ReferenceEquals(LocalSession.Active, s) && s.AcceptsNewWork &&
                s.Context.CurrentIdentity && !s.Context.IsTargetSelection &&
                ReferenceEquals(active, fault.Request) && ReferenceEquals(s.Context.Current, fault.Request.Player) &&
                CurrentRequest(fault.Request) &&
                HeroController.ControlVersion == fault.ControlVersion;
        }
        /// <summary>
        /// Also requires that no native dialogue started since capture and that the same box is
        /// still the global one. A silent fault expects a closed box with the NPC still blocking
        /// interaction, while a normal fault expects the box still open for that NPC.
        /// </summary>
        private bool FaultedBoxCurrent(FaultedDialogue fault)
        {
            if (dialogueSerial != fault.DialogueSerial || fault.Request.Completed ||
                !FaultedActorCurrent(fault))
                return false;
            if (!s.GameplayAllowed || s.Sequences.BlocksHazardRecoveryClock ||
                fault.Npc == null || !fault.Npc.IsRunningDialogue || fault.Box == null ||
                !ReferenceEquals(Dialogue.Get(), fault.Box)) return false;
            return fault.Silent ? SilentBox(fault.Box) && ReferenceEquals(InteractManager.BlockingInteractable, fault.Npc) :
                OwnsOpenDialogue(fault.Box, fault.Npc);
        }
        internal bool CanAbortFaultedDialogue(PlayerSlot player, Fsm machine, long activation,
            int controlVersion)
        {
            return FindFaultedDialogue(player, machine, activation, controlVersion).HasValue;
        }
        /// <summary>
        /// Set only while TryCancelDialogue is inside its cancel call, and reset in its finally
        /// block.
        /// </summary>
        private FaultedDialogue? faultCancellation;
        /// <summary>
        /// Reports whether the fault being cancelled right now belongs to this player.
        /// </summary>
        internal bool OwnsFaultCancellation(PlayerSlot player)
        {
            return faultCancellation is { } fault && ReferenceEquals(fault.Request.Player, player) &&
                FaultedActorCurrent(fault);
        }
        /// <summary>
        /// Closes of other NPCs always pass. The NPC being force-cancelled may close only while its
        /// box still matches the fault.
        /// </summary>
        internal bool AllowFaultedDialogueClose(PlayMakerNPC npc)
        {
            return !(faultCancellation is { } fault && ReferenceEquals(fault.Npc, npc)) ||
                FaultedBoxCurrent(fault);
        }
        // A native graph from an older local occurrence can fault after its player
        // has been retired and replaced. That old handler must not cancel the
        // newly admitted occurrence which now owns the same input ranges.
        internal void NativeDialogueStarting()
        {
            // Native dialogue may legitimately revisit a small state within one
            // generation. This epoch distinguishes later visits without another
            // PlayMaker Fsm field.
            dialogueSerial++;
        }
        /// <summary>
        /// Rebuilds the fault from current state, so a stale activation or control version returns
        /// false without touching anything.
        /// </summary>
        internal bool TryAbortFaultedDialogue(PlayerSlot player, Fsm machine, long activation,
            int controlVersion, Action closed)
        {
            if (FindFaultedDialogue(player, machine, activation, controlVersion) is not { } fault) return false;
            return TryCancelDialogue(fault, closed);
        }
        /// <summary>
        /// Re-checks the fault inside the player's context, then marks the request cancelling while
        /// the native cancel runs. If that throws, it tries a direct box close. True means a
        /// cancellation was attempted, not that it succeeded.
        /// </summary>
        private bool TryCancelDialogue(FaultedDialogue fault, Action closed)
        {
            PlayerSlot player = fault.Request.Player;
            using (NativeContext.Lease _ = s.Context.Enter(player))
            {
                if (!FaultedBoxCurrent(fault) || !player.Hero.controlReqlinquished) return false;
                // The closed action runs later from FaultedDialogueFooter, and only if the
                // dialogue serial still equals this one.
                fault.Request.FaultedDialogueClosed = closed;
                fault.Request.FaultedDialogueSerial = fault.DialogueSerial;
                fault.Request.Cancelling = true;
                faultCancellation = fault;
                try { cancelSource(fault.Npc); }
                catch (Exception error)
                {
                    s.TryReportFlow("softlock", "native forced event failed: " +
                        error.GetBaseException().Message, player.Index + 1);
                    if (AllowFaultedDialogueClose(fault.Npc))
                        try
                        {
                            fault.Npc.CloseDialogueBox(true, true, null);
                        }
                        catch (Exception innerError)
                        {
                            s.TryReportFlow("softlock", "native dialogue close failed: " +
                                innerError.GetBaseException().Message, player.Index + 1);
                        }
                }
                finally
                {
                    faultCancellation = null;
                    // Native conversations may remain reachable by this session
                    // after its actor is retired. Clear only the cancellation
                    // marker that this request could have set.
                    fault.Request.Cancelling = false;
                }
            }
            return true;
        }
        /// <summary>
        /// The callback is taken and cleared before any check so it can run at most once. A serial
        /// that moved means a newer native dialogue began, and the callback is dropped.
        /// </summary>
        internal void FaultedDialogueFooter(object token)
        {
            if (token is not Request request || !ClosingCurrent(request)) return;
            var closed = request.FaultedDialogueClosed;
            request.FaultedDialogueClosed = null;
            if (closed == null || request.FaultedDialogueSerial != dialogueSerial) return;
            request.Completed = true;
            ReleaseInputBlocks(request);
            closed();
        }
        /// <summary>
        /// Only the active request's token triggers cancellation. The cleanup exception from Cancel
        /// is appended to the original message after a label.
        /// </summary>
        internal void Failed(object token, Exception error)
        {
            if (token == null || active != token) return;
            Exception cleanupError = Cancel(); LastError = error.GetBaseException().Message + (cleanupError == null ? "" : " | Limpieza: " + cleanupError.GetBaseException().Message);
        }
        /// <summary>
        /// Returns the request only while the source is bound to it and it is both active and
        /// current.
        /// </summary>
        internal object CompletionToken(InteractableBase source)
        {
            return active != null && owners.TryGetValue(source, out Request request) &&
                ReferenceEquals(active, request) && CurrentRequest(request) ? request : (object)null;
        }
        /// <summary>
        /// Completes only when the caller's token still equals the current completion token.
        /// </summary>
        internal void CompleteActivation(InteractableBase source, object token)
        {
            if (token != null && CompletionToken(source) == token) Complete(source);
        }
        /// <summary>
        /// blocker ? uses Unity's object truth test, so a destroyed blocker prints as none.
        /// </summary>
        internal string DiagnosticState()
        {
            InteractableBase blocker = InteractManager.BlockingInteractable;
            return
                "blocker=" + (blocker ? blocker.name : "none") + " request=" +
                (active != null ? active.Source.name + " P" + (active.Player.Index + 1) +
                " generation=" + active.Handle.Generation +
                " completed=" + active.Completed + " cancelling=" + active.Cancelling +
                " panes=" + active.OpenPanes.Count + " queued=" + active.Source.IsQueued +
                " disabled=" + active.Source.IsDisabled + " dialogue=" +
                (active.Source is PlayMakerNPC npc ? npc.IsRunningDialogue.ToString() : "n/a")
                : "none") + " version=" + Version;
        }
        /// <summary>
        /// An NPC still waiting to begin is left alone. A source other than the linked dialogue NPC
        /// cannot complete the request.
        /// </summary>
        internal void Complete(InteractableBase source)
        {
            // Native interactions often clear the manager's blocker before their
            // sequence has opened the dialogue, shop, or inventory surface. Keep
            // the request binding until that delayed surface claims or releases it.
            if (ReceptaclePrompts.HoldCompletion(s, source) || ReceptacleUnlocks.HoldCompletion(s, source)) return;
            if (source is NPCControlBase wait && WaitingToBegin.Get(wait)) return;
            if (active != null && owners.TryGetValue(source, out Request request) && ReferenceEquals(active, request) &&
                (request.DialogueSource is null || ReferenceEquals(request.DialogueSource, source))) active.Completed = true;
        }
        internal void Disabled(InteractableBase source)
        {
            // Disable is a stronger conclusion than merely clearing the blocker.
            // Some branches disable the owning object without passing through
            // MarkAsInteracted, while the host may then restore its idle queue.
            if (active != null && owners.TryGetValue(source, out Request request) && ReferenceEquals(active, request))
            {
                // The disabled object's queued flag is cleared in every case. When it concludes
                // the dialogue, the original source's flag is cleared too and the request is
                // marked completed.
                IsQueued.Set(source, false);
                if (request.DialogueSource is null || ReferenceEquals(request.DialogueSource, source))
                {
                    IsQueued.Set(request.Source, false);
                    active.Completed = true;
                }
            }
        }
        /// <summary>
        /// A source that is neither queued nor blocking is treated as concluded, unless its NPC is
        /// waiting to begin or still running dialogue.
        /// </summary>
        internal void Queued(InteractableBase source)
        {
            if (source.IsQueued || InteractManager.BlockingInteractable == source) return;
            if (source is NPCControlBase wait && WaitingToBegin.Get(wait)) return;
            if (source is PlayMakerNPC dialogue && dialogue.IsRunningDialogue) return;
            Complete(source);
        }
        /// <summary>
        /// The NPC must resolve through For to the active player and match any already linked NPC.
        /// The global dialogue box is then bound, so For(box) later resolves directly.
        /// </summary>
        internal PlayerSlot BindDialogue(NPCControlBase source)
        {
            PlayerSlot p = For(source);
            if (p == null || active == null || active.Completed || active.Cancelling ||
                !ReferenceEquals(p, active.Player) ||
                (!(active.DialogueSource is null) && !ReferenceEquals(active.DialogueSource, source))) return null;
            active.DialogueSource = source;
            DialogueBox box = Dialogue.Get(); if (box != null) Bind(box); return p;
        }
        /// <summary>
        /// Only while the active player is the native context. The yes/no box singleton is read by
        /// reflection, and the box, its pane and its selection list are bound with their relevant
        /// children.
        /// </summary>
        internal void BindQuestion()
        {
            if (active == null || !ReferenceEquals(s.Context.Current, active.Player)) return;
            DialogueYesNoBox box = Question.GetValue(null) as DialogueYesNoBox; if (box == null) return;
            Bind(box); BindUi(box);
            foreach (string field in new[] { "pane", "uiList" })
                if (FieldAccess.Field(typeof(YesNoBox), field).GetValue(box) is Component child && child != null)
                    BindUi(child);
        }
        /// <summary>
        /// Binds the root, then only input, selection and pane components and FSMs among its
        /// descendants, including inactive ones.
        /// </summary>
        private void BindUi(Component root)
        {
            Bind(root);
            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
                if (component is InventoryPaneInput || component is UISelectionList || component is InventoryPaneBase) Bind(component);
                else if (component is PlayMakerFSM machine) Bind(machine.Fsm);
            }
        }
        /// <summary>
        /// Admits a request for a non-primary player, binds its FSMs, then runs the source's own
        /// CanInteract with the manager temporarily pointing at this player. If the request ended,
        /// the player became unavailable, or the manager selected something else, the request is
        /// marked completed so ReconcileRequest drops it. Otherwise the interaction is queued.
        /// </summary>
        internal bool Dispatch(InteractManager manager, PlayerSlot p, InteractableBase source, Transform body, Transform anchor)
        {
            if (!Available(p) || !Remember(source, p)) return false;
            Request request = active;
            try
            {
                BindTargets(source);
                using (NativeContext.Lease _ = s.Context.Enter(p))
                using (ManagerLease lease = new ManagerLease(manager, body, s.Input, source, anchor))
                {
                    source.CanInteract();
                    // Selected turns false when native code replaced the manager's current
                    // interactable during CanInteract.
                    if (!ReferenceEquals(active, request) || !CurrentRequest(request) || request.Completed || !Available(p) || !lease.Selected)
                    {
                        if (ReferenceEquals(active, request)) request.Completed = true; return false;
                    }
                    source.QueueInteraction(); return true;
                }
            }
            catch (Exception error) { Failed(request, error); throw; }
        }
        /// <summary>
        /// Swaps four private InteractManager fields to this player's body, input and a one-item
        /// interactable list, and Dispose puts the saved values back. Dispatch's using block
        /// restores them even when an exception escapes.
        /// </summary>
        internal sealed class ManagerLease : IDisposable
        {
            private readonly InteractManager manager;
            private readonly object player, handler, current, all, selected;
            private bool disposed;
            internal ManagerLease(InteractManager manager, Transform body, InputHandler input, InteractableBase source, Transform anchor)
            {
                this.manager = manager;
                // The original values are saved before any field is overwritten.
                player = Player.GetValue(manager);
                handler = Handler.GetValue(manager);
                current = Current.GetValue(manager);
                all = All.GetValue(manager);
                // Creates an instance of the current-interactable field's own type from the
                // source, the anchor and a zero offset, and keeps it to test Selected later.
                object reference = selected = Activator.CreateInstance(ReferenceType,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new object[] { source, anchor, Vector3.zero }, null);
                // A list of the field's own type holding only the new reference, so the manager
                // sees just this interactable.
                IList addressable = (IList)Activator.CreateInstance(All.FieldType);
                addressable.Add(reference);
                Player.SetValue(manager, body); Handler.SetValue(manager, input);
                Current.SetValue(manager, reference); All.SetValue(manager, addressable);
            }
            internal bool Selected { get { return Current.GetValue(manager) == selected; } }
            public void Dispose()
            {
                // Restores once; later calls do nothing.
                if (disposed) return; disposed = true;
                Player.SetValue(manager, player); Handler.SetValue(manager, handler);
                Current.SetValue(manager, current); All.SetValue(manager, all);
            }
        }
        /// <summary>
        /// At most one popup is tracked. Its release clears this field only when it is still the
        /// same instance.
        /// </summary>
        private QuestBoardPopup questBoardPopup;
        /// <summary>
        /// Lifecycle of a board popup bound to its opener. ReconcileRequest ticks it, its signal or
        /// hiding completes it, and losing the request cancels it. Finish runs once in any case.
        /// </summary>
        internal sealed class QuestBoardPopup
        {
            internal readonly GameObject Popup;
            private readonly Func<bool> current, visible;
            private readonly Action hide, footer, unlock;
            private readonly Action<QuestBoardPopup> release;
            private Action unsubscribe;
            private bool finished;
            internal QuestBoardPopup(GameObject popup, Func<bool> current, Func<bool> visible,
                Action hide, Action footer, Action unlock, Action<QuestBoardPopup> release)
            { Popup = popup; this.current = current; this.visible = visible; this.hide = hide;
                this.footer = footer; this.unlock = unlock; this.release = release; }
            internal void Subscribe(EventBase signal)
            { signal.ReceivedEvent += Complete; unsubscribe = () => signal.ReceivedEvent -= Complete; }
            /// <summary>
            /// A request that is no longer current cancels before visibility is checked, so a
            /// hidden popup of a lost request never runs the footer.
            /// </summary>
            internal void Tick() { if (!current()) Cancel(); else if (!visible()) Complete(); }
            internal void Complete() { Finish(current()); }
            internal void Cancel() { Finish(false); }
            /// <summary>
            /// On cancel it hides the popup and unlocks the board even if hiding throws, and
            /// release always runs. The footer runs only on resume, after release has already
            /// removed the popup from the request.
            /// </summary>
            private void Finish(bool resume)
            {
                if (finished) return; finished = true;
                try
                {
                    unsubscribe?.Invoke();
                    if (!resume) { try { hide(); } finally { unlock(); } }
                }
                finally { release(this); }
                if (resume) footer();
            }
        }
        /// <summary>
        /// Tracks an NPC that took hero control without showing a box. State and IdleFor feed the
        /// recovery deadline, and Attempted allows only one forced cancel.
        /// </summary>
        private sealed class SilentDialogue
        {
            internal readonly PlayMakerNPC Npc;
            internal readonly Fsm Machine;
            internal readonly string NpcName;
            internal readonly int ControlVersion;
            internal readonly long StartDialogueSerial;
            internal FsmState State;
            internal double IdleFor;
            internal bool Attempted, ObservedBox;
            internal SilentDialogue(PlayMakerNPC npc, string name, Fsm machine, int version, long serial)
            { Npc = npc; NpcName = name; Machine = machine; ControlVersion = version; StartDialogueSerial = serial; State = machine?.ActiveState; }
        }
        /// <summary>
        /// Searches the invocation list for an Action whose target is a quest board and whose
        /// method name equals the fixed string. It returns null when none matches.
        /// </summary>
        internal static Action QuestBoardBlocker(Action afterPrompt)
        {
            foreach (Delegate invoked in afterPrompt.GetInvocationList())
                if (invoked is Action { Target: QuestItemBoard } callback &&
                    callback.Method.Name == "<GetPromptBlocker>b__48_0") return callback;
            return null;
        }
        /// <summary>
        /// True lets the native popup proceed, with opening set only when this request owns the
        /// board. False means the popup cannot play and the board footer has already run for the
        /// opener.
        /// </summary>
        internal bool PrepareQuestBoardPopup(Action afterPrompt, GameObject popup, bool canPlay,
            out QuestBoardPopup opening)
        {
            opening = null;
            Action blocker = QuestBoardBlocker(afterPrompt);
            if (blocker == null || blocker.Target is not QuestItemBoard board ||
                !TryMenu(board, out Request request) || !MenuCurrent(request) || request.Cancelling ||
                !(request.Source is QuestBoardInteractable) || !ReferenceEquals(s.Context.Current, request.Player) ||
                !Available(request.Player)) return true;
            if (!canPlay)
            {
                afterPrompt();
                s.TryReportFlow("quest", "board popup unavailable; ran native board footer", request.Player.Index + 1);
                return false;
            }
            // Inventory flags are saved from both the world's and the opener's data, so release
            // restores both to the opener's prior value.
            PlayerData worldData = s.Primary.Data;
            PlayerData openerData = request.Player.Data;
            bool inventoryWasDisabled = openerData.disableInventory;
            List<object> readers = new List<object>();
            // Only readers not already bound to this request are claimed and recorded, so release
            // removes exactly those.
            foreach (object reader in MenuWindows.NativeReaders(popup.transform))
                if (!TryMenu(reader, out Request existing) || !ReferenceEquals(existing, request))
                {
                    menuOwners.Remove(reader); menuOwners.Add(reader, request); readers.Add(reader);
                }
            opening = new QuestBoardPopup(popup,
                () => MenuCurrent(request) && !request.Cancelling && Available(request.Player),
                () => popup && popup.activeInHierarchy,
                () => { if (popup && popup.activeSelf) popup.SetActive(false); },
                () =>
                {
                    using (s.Context.Enter(request.Player))
                    {
                        afterPrompt();
                        s.TryReportFlow("quest", "board popup completed by its opener", request.Player.Index + 1);
                    }
                },
                () => { if (board) { BoardActionsBlocked.Set(board, false); BoardPromptOpen.Set(board, false); } InteractManager.IsDisabled = false; },
                finished =>
                {
                    if (ReferenceEquals(questBoardPopup, finished))
                    {
                        // The world flag is restored only if the primary still uses the same data
                        // object.
                        if (ReferenceEquals(s.Primary.Data, worldData)) worldData.disableInventory = inventoryWasDisabled;
                        openerData.disableInventory = inventoryWasDisabled;
                        questBoardPopup = null;
                    }
                    foreach (object reader in readers)
                        if (menuOwners.TryGetValue(reader, out Request owner) && ReferenceEquals(owner, request))
                            menuOwners.Remove(reader);
                    request.OpenPanes.Remove(finished);
                });
            // Listing the popup as a pane keeps HasWork true until it finishes.
            request.OpenPanes.Add(opening); questBoardPopup = opening;
            s.TryReportFlow("quest", "board popup bound to its opener", request.Player.Index + 1);
            return true;
        }
        /// <summary>
        /// Attaches the completion signal only to the popup currently tracked.
        /// </summary>
        internal bool SubscribeQuestBoardPopup(GameObject popup, EventBase signal)
        {
            if (questBoardPopup == null || !ReferenceEquals(questBoardPopup.Popup, popup)) return false;
            questBoardPopup.Subscribe(signal);
            return true;
        }
        /// <summary>
        /// Null when the active request is stale, even if it recorded a stock.
        /// </summary>
        internal ShopMenuStock CapturedStock { get { Request request = active; return request != null && MenuCurrent(request) ? request.ShopStock : null; } }
        /// <summary>
        /// Requires only a current identity, not an active current menu, so closing code can still
        /// look a view up.
        /// </summary>
        internal StockView CurrentStockView(Component reader)
        {
            Request request = active;
            StockView view = null;
            return request != null && request.Identity.Current && (request.StockViews?.TryGetValue(reader, out view) ?? false) ? view : null;
        }
        /// <summary>
        /// Opens a view only for the active request's captured stock. An earlier view on the same
        /// reader is closed first, then the reader and its list FSM are bound and the reader
        /// becomes a pane.
        /// </summary>
        internal StockView OpenStockView(ShopMenuStock stock, Component reader, Fsm list, Func<bool> isVisible, Action cancel)
        {
            Request request = active;
            if (request == null || !ReferenceEquals(request.ShopStock, stock) ||
                !MenuCurrent(request) || request.Cancelling || s.Context.IsTargetSelection ||
                !Available(request.Player) || (request.Completed && !request.PendingShop && request.OpenPanes.Count == 0))
                return null;
            object[] readers = list == null ? new object[] { reader } : new object[] { reader, list };
            StockView existing = CurrentStockView(reader);
            if (existing != null) CloseStockView(existing);
            // Created lazily with reference keys, so distinct components never collide.
            request.StockViews ??= new Dictionary<Component, StockView>(ReferenceComparer<Component>.Instance);
            StockView view = new StockView(reader, request.Player, isVisible, cancel);
            request.StockViews.Add(reader, view);
            request.OpenPanes.Add(reader);
            request.PendingShop = false;
            foreach (object value in readers)
            {
                menuOwners.Remove(value); menuOwners.Add(value, request);
                if (value is Fsm machine) Bind(machine);
            }
            s.TryReportFlow("menu", "stock-view-open reader=" + reader.GetType().Name +
                " dialogueCompleted=" + request.Completed, request.Player.Index + 1);
            return view;
        }
        /// <summary>
        /// Acts only on the active request and only when this exact view is still registered for
        /// its reader.
        /// </summary>
        internal void CloseStockView(StockView view)
        {
            Request request = active;
            if (request?.StockViews == null || !request.StockViews.TryGetValue(view.Reader, out StockView current) ||
                !ReferenceEquals(current, view)) return;
            request.StockViews.Remove(view.Reader);
            request.OpenPanes.Remove(view.Reader);
            s.TryReportFlow("menu", "stock-view-close reader=" + view.Reader.GetType().Name +
                " remaining=" + request.OpenPanes.Count, request.Player.Index + 1);
        }
        /// <summary>
        /// Hidden views are collected first, because closing removes entries from the dictionary
        /// being enumerated.
        /// </summary>
        private void ObserveStockViews(Request request)
        {
            Dictionary<Component, StockView> views = request.StockViews;
            if (views == null) return;
            List<StockView> closed = null;
            foreach (StockView view in views.Values)
                if (!view.IsVisible())
                    (closed ?? (closed = new List<StockView>())).Add(view);
            if (closed != null) foreach (StockView view in closed) CloseStockView(view);
        }
        /// <summary>
        /// Iterates over a copy. Cancel is attempted only for a current, visible view, and each
        /// entry is closed even when Cancel throws, with errors collected.
        /// </summary>
        private void CloseStockViews(Request request, RoutineErrors errors)
        {
            if (request.StockViews == null) return;
            foreach (StockView view in new List<StockView>(request.StockViews.Values))
            {
                try { if (request.Identity.Current && view.IsVisible()) view.Cancel(); }
                catch (Exception error) { errors.Add(error); }
                finally { CloseStockView(view); }
            }
        }
        internal sealed class StockView
        {
            internal readonly Component Reader;
            internal readonly PlayerSlot Player;
            internal readonly Func<bool> IsVisible;
            internal readonly Action Cancel;
            internal StockView(Component reader, PlayerSlot player, Func<bool> isVisible, Action cancel)
            { Reader = reader; Player = player; IsVisible = isVisible; Cancel = cancel; }
        }
        /// <summary>
        /// Records a silent-control candidate only with two or more players, for the active
        /// unfinished request whose dialogue NPC matches. The object name is read only when
        /// diagnostics are on, and the type name is kept if that read throws.
        /// </summary>
        internal void CaptureSilentDialogue(PlayMakerNPC npc, PlayerSlot player, object token,
            Fsm machine, int version)
        {
            Request request = active;
            if (s.Registry.Count < 2 || request == null || !ReferenceEquals(request, token) ||
                !CurrentRequest(request) || request.Completed || request.Cancelling ||
                !ReferenceEquals(player, request.Player) ||
                !ReferenceEquals(request.DialogueSource ?? request.Source, npc)) return;
            string name = npc.GetType().Name;
            if (s.FlowDiagnosticsEnabled) { try { name = npc.name; } catch (Exception) { } }
            request.Silent = new SilentDialogue(npc, name, machine, version, dialogueSerial);
            s.TryReportFlow("dialogue", "NPC took control; npc=" + name + " fsm=" +
                (machine?.Name ?? "none") + " state=" + (machine?.ActiveStateName ?? "none") +
                " control=" + version, player.Index + 1);
        }
        /// <summary>
        /// Silent means not running, not visible and with no instigator.
        /// </summary>
        private static bool SilentBox(DialogueBox box)
        {
            return !DialogueRunning.Get(box) && !DialogueVisible.Get(box) && Instigator.Get(box) is null;
        }
        /// <summary>
        /// A walk may recover only when the token is active, two or more players exist, gameplay
        /// runs, the player is recoverable with no menu input, and the global box is silent.
        /// </summary>
        internal bool ApproachMayRecover(object token)
        {
            Request request = active;
            return request != null && ReferenceEquals(request, token) && s.Registry.Count > 1 &&
                s.GameplayAllowed && !s.Sequences.BlocksHazardRecoveryClock &&
                CanRecoverDialogue(request) && !MenuWindows.InputFor(s, request.Player) &&
                Dialogue.Get() is { } box && box != null && SilentBox(box);
        }
        /// <summary>
        /// Returns true once the single forced cancel has been tried. A record that no longer
        /// matches its request, player control version or NPC is discarded. Once a native box
        /// appeared for the NPC, ObservedBox keeps the deadline from ever advancing.
        /// </summary>
        internal bool TryRecoverSilentDialogue(float delta)
        {
            Request request = active;
            SilentDialogue silent = request?.Silent;
            if (silent == null || silent.Attempted) return false;
            PlayMakerNPC npc = silent.Npc;
            PlayerSlot player = request.Player;
            if (npc == null || !CurrentRequest(request) || request.Completed ||
                player.ControlVersion != silent.ControlVersion ||
                !ReferenceEquals(request.DialogueSource ?? request.Source, npc))
            {
                request.Silent = null;
                return false;
            }
            DialogueBox box = Dialogue.Get();
            bool silentBox = box != null && SilentBox(box);
            if (!silentBox && box != null && ReferenceEquals(Instigator.Get(box), npc) && !silent.ObservedBox)
            {
                silent.ObservedBox = true;
                s.TryReportFlow("dialogue", "native box started; npc=" + silent.NpcName + " control=" +
                    silent.ControlVersion, player.Index + 1);
            }
            // Time counts only while the box is silent and never observed, gameplay runs, the
            // request is recoverable, no menu takes input, the NPC still runs dialogue and blocks
            // interaction, and its machine is not a menu reader.
            bool safe = silentBox && !silent.ObservedBox && s.GameplayAllowed &&
                !s.Sequences.BlocksHazardRecoveryClock && !request.Cancelling &&
                CanRecoverDialogue(request) && !MenuWindows.InputFor(s, player) &&
                npc.IsRunningDialogue &&
                ReferenceEquals(InteractManager.BlockingInteractable, npc) &&
                (silent.Machine == null || !TryMenu(silent.Machine, out _));
            FsmState state = silent.Machine?.ActiveState;
            silent.IdleFor = AdvanceSilentClock(silent.IdleFor, delta, safe,
                !ReferenceEquals(state, silent.State));
            silent.State = state;
            // Needs six seconds of counted time. At a capped step of 0.1 that is at least 60
            // qualifying frames.
            if (silent.IdleFor < 6.0) return false;
            // Set before the try block, so a failed or refused cancel is never retried.
            silent.Attempted = true;
            string detail = "npc=" + silent.NpcName + " fsm=" + (silent.Machine?.Name ?? "none") +
                " state=" + (state?.Name ?? "none") + " control=" + silent.ControlVersion +
                " nativeStarts=" + (dialogueSerial - silent.StartDialogueSerial);
            try
            {
                FaultedDialogue fault = new FaultedDialogue(request, npc, box,
                    silent.ControlVersion, dialogueSerial, silent: true);
                // False here leaves Attempted set, so a box that stopped matching ends recovery
                // for this record.
                if (!TryCancelDialogue(fault, null)) return false;
                bool released = request.Identity.Current && !player.Hero.controlReqlinquished;
                s.TryReportFlow("softlock", "silent dialogue cancellation; returnedControl=" +
                    released + " " + detail, player.Index + 1);
            }
            catch (Exception error)
            {
                s.TryReportFlow("softlock", "silent dialogue cancellation failed: " +
                    error.GetBaseException().Message + "; " + detail, player.Index + 1);
            }
            return true;
        }
        // Deadline accumulator for the unchanged silent control: sub-deadline
        // pauses add exactly their bounded elapsed time, while a paused/unsafe
        // or changed state clears the accumulator.
        internal static double AdvanceSilentClock(double elapsed, float delta, bool safe,
            bool changedState)
        {
            // Example: elapsed 5.95 and a 0.2 frame give 6.05, because the step is capped at 0.1.
            // A zero, negative or non-finite delta, an unmet condition or a changed state resets
            // it to 0.
            return safe && !changedState && PartyMath.Finite(delta) && delta > 0f ?
                elapsed + Math.Min(0.1, delta) : 0.0;
        }
        /// <summary>
        /// Maps High to 2, Default to 1 and every other priority to 0.
        /// </summary>
        internal static int Rank(InteractPriority priority)
        {
            if (priority == InteractPriority.High) return 2;
            return priority == InteractPriority.Default ? 1 : 0;
        }
        /// <summary>
        /// Order matters: the popup is ticked and hidden stock views are closed first, then the
        /// pending shop deadline is updated, then failed requests are cancelled, and finally a
        /// request with no work or no current identity is dropped.
        /// </summary>
        internal void ReconcileRequest()
        {
            questBoardPopup?.Tick();
            Request request = active;
            if (request != null && CurrentRequest(request)) ObserveStockViews(request);
            if (active?.PendingShop ?? false)
            {
                double now = menuClock();
                if (PartyMath.Finite(now))
                {
                    // While the panel is open, the deadline moves by the elapsed time. Example:
                    // deadline 15, last 12, now 13 gives 16, so panel time does not use up the
                    // window.
                    if (s.PanelOpen) active.PendingUntil += Math.Max(0.0, now - active.PendingLast);
                    active.PendingLast = now;
                    if (now > active.PendingUntil)
                    {
                        active.PendingShop = false;
                        s.TryReportFlow("menu", "shop edge expired without a native pane", active.Player.Index + 1);
                    }
                }
            }
            // Cancels when the owner is down or has an error, or when the unfinished source is
            // still queued but the player's interaction list no longer contains it.
            if (active != null && CurrentRequest(active) &&
                (active.Player.Down || active.Player.Error.Length > 0 ||
                    (!active.Completed && active.Source && active.Source.IsQueued &&
                        !s.Interactions.Contains(active.Source, active.Player))))
                Cancel();
            // Dropping here bumps Version and frees owners, so Tick can admit the next player in
            // the same frame.
            if (active != null && (!CurrentRequest(active) || !active.HasWork))
            {
                ReleaseInputBlocks(active);
                active.Targets.Dispose();
                owners.Clear();
                active = null;
                Version++;
            }
        }
        internal void Tick()
        {
            // Reconcile before dispatch. A closed, cancelled, or disabled
            // request must release its manager slot before new input can target
            // the next player.
            ReconcileRequest();
            // New input is dispatched only with no active request and while gameplay is allowed.
            if (active != null || !s.GameplayAllowed) return;
            InteractManager manager = ManagerSingleton<InteractManager>.UnsafeInstance;
            if (!manager) return;
            foreach (PlayerSlot p in s.Slots)
            {
                // Slot 0 is skipped, and so is every slot that is dead, disconnected, suspended,
                // leaving, errored, in transport, a ghost, blocked by panel input, or without an
                // interact press.
                if (p.Index == 0 || !p.Alive || !p.Connected || p.Suspended || p.WaitingForExit ||
                    p.Error.Length > 0 || s.Transports.Has(p) || s.Rescue.IsGhost(p) ||
                    s.PanelInput.Blocked(p.Index, p.Actions) || !Pressed(p.Actions)) continue;
                using (NativeContext.Lease _ = s.Context.Enter(p))
                {
                    // Both checks run inside the player's native context, so they evaluate that
                    // player's hero.
                    if (!InteractManager.CanInteract || !p.Hero.CanInteract()) continue;
                    InteractableBase source = s.Interactions.Select(p);
                    if (!source) continue;
                    Dispatch(manager, p, source, p.Hero.transform, source.PromptMarker ? source.PromptMarker : source.transform);
                    // A source that ended up disabled or blocking after dispatch is removed from
                    // the manager's list.
                    if (source.IsDisabled || InteractManager.BlockingInteractable == source) InteractManager.RemoveInteractible(source);
                    s.Trace?.Record("interaction-request", source.GetType().Name, p.Index + 1);
                    // Only one request can be active, so the loop stops at the first player that
                    // obtained one.
                    if (active != null) break;
                }
            }
        }
        /// <summary>
        /// Up or down pressed this frame, with neither left nor right held, so diagonal movement
        /// does not trigger interaction.
        /// </summary>
        internal static bool Pressed(HeroActions a)
        {
            return (a.Up.WasPressed || a.Down.WasPressed) && !a.Left.IsPressed && !a.Right.IsPressed;
        }
        /// <summary>
        /// Returns the cleanup exception instead of throwing it. The Cancelling flag turns
        /// reentrant calls into no-ops while native cancel code runs.
        /// </summary>
        private Exception Cancel()
        {
            Request request = active; if (request == null || request.Cancelling) return null;
            // Once its completion work and ownership is gone, there is nothing
            // native left to close: clear the manager slot without reporting a
            // cleanup failure.
            if (!request.HasWork)
            {
                ReleaseInputBlocks(request);
                request.Targets.Dispose();
                owners.Clear();
                active = null;
                Version++;
                return null;
            }
            // Set before any native call, so queries such as InputFor and ActiveSource already
            // refuse this request during cleanup.
            request.Cancelling = true;
            Exception error = null;
            try
            {
                questBoardPopup?.Cancel();
                IsQueued.Set(request.Source, false);
                // Native cleanup runs only while the identity is current and inside that player's
                // context. Otherwise only the bookkeeping in finally runs.
                if (request.Identity.Current)
                    using (NativeContext.Lease _ = s.Context.Enter(request.Player))
                    {
                        RoutineErrors errors = new RoutineErrors();
                        CloseStockViews(request, errors);
                        foreach (object pane in new List<object>(request.OpenPanes))
                            try { if (pane is InventoryPaneBase inventory && inventory) inventory.PaneEnd(); }
                            catch (Exception cleanup) { errors.Add(cleanup); }
                        request.OpenPanes.Clear();
                        try { ReceptaclePrompts.Cancel(s, request.Source); }
                        catch (Exception cleanup) { errors.Add(cleanup); }
                        try { cancelSource(request.DialogueSource ?? request.Source); }
                        catch (Exception cleanup) { errors.Add(cleanup); }
                        // Throws one aggregated exception when any step failed. The catch below
                        // records it, and all steps have already been attempted.
                        errors.Throw("Interaction cleanup failed.");
                    }
            }
            catch (Exception cleanup) { LastError = cleanup.GetBaseException().Message; error = cleanup; }
            finally
            {
                ReleaseInputBlocks(request);
                request.Targets.Dispose();
                // Owners and active are reset only if this request is still active, so a request
                // admitted during cleanup keeps its bindings.
                if (ReferenceEquals(active, request))
                {
                    owners.Clear();
                    active = null;
                    Version++;
                }
            }
            return error;
        }
        /// <summary>
        /// A destroyed source is ignored. NPC sources end their dialogue, and any other source gets
        /// its interaction re-enabled through reflection.
        /// </summary>
        private static void CancelSource(InteractableBase source)
        {
            if (!source) return;
            if (source is PlayMakerNPC npc) npc.ForceEndDialogue();
            else if (source is NPCControlBase control) control.EndDialogue();
            else Enable(source);
        }
        /// <summary>
        /// The nested finally blocks retire approaches and close routines even when cancellation
        /// throws.
        /// </summary>
        internal void Retire(PlayerSlot p)
        {
            try { if (active != null && ReferenceEquals(active.Player, p)) Cancel(); }
            finally
            {
                try { Approaches.Retire(p); }
                finally { CloseRoutines.Retire(p); }
            }
        }
        /// <summary>
        /// The clearing counter blocks Remember while cancelling. The final reset and the
        /// startSerial bump run regardless, so every earlier token fails ClosingCurrent.
        /// </summary>
        internal void Clear()
        {
            clearing++;
            try { if (active != null) Cancel(); }
            finally
            {
                try
                {
                    try { Approaches.Clear(); }
                    finally { CloseRoutines.Clear(); }
                }
                finally
                {
                    owners.Clear();
                    active = null;
                    Version++;
                    startSerial++;
                    clearing--;
                }
            }
        }
        /// <summary>
        /// Anonymous summary for diagnostics. The nullable fields stay null when no request is
        /// active.
        /// </summary>
        internal object Snapshot()
        {
            return new
            {
                owner = active == null ? 0 : active.Player.Index + 1,
                source = active?.Source.GetType().Name,
                bindings = owners.Count,
                pendingShop = active?.PendingShop,
                pendingShopUntil = active?.PendingUntil,
                panes = active?.OpenPanes.Count,
                shopViews = active?.StockViews?.Count ?? 0,
                bodyTargets = active?.Targets.Count,
                version = Version,
                error = LastError
            };
        }
        /// <summary>
        /// Reflection accessors for private fields of the game's types, resolved once at type load.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HeroController, HashSet<object>> InputBlockers =
            FieldAccess.Instance<HeroController, HashSet<object>>("inputBlockers");
        private static readonly FieldInfo Player = FieldAccess.Field(typeof(InteractManager), "player");
        private static readonly FieldInfo Handler = FieldAccess.Field(typeof(InteractManager), "inputHandler");
        private static readonly FieldInfo Current = FieldAccess.Field(typeof(InteractManager), "currentInteractable");
        private static readonly FieldInfo All = FieldAccess.Field(typeof(InteractManager), "allInteractables");
        /// <summary>
        /// The element type Dispatch instantiates, taken from the current-interactable field's
        /// declared type.
        /// </summary>
        private static readonly Type ReferenceType = Current.FieldType;
        private static readonly Action<InteractableBase> Enable = FieldAccess.OpenMethod<Action<InteractableBase>>(typeof(InteractableBase), "EnableInteraction");
        /// <summary>
        /// Targets the backing field of IsQueued, so the flag can be cleared without a setter.
        /// </summary>
        private static readonly FieldAccess.InstanceField<InteractableBase, bool> IsQueued = FieldAccess.Instance<InteractableBase, bool>("<IsQueued>k__BackingField");
        private static readonly FieldAccess.InstanceField<NPCControlBase, bool> WaitingToBegin = FieldAccess.Instance<NPCControlBase, bool>("isWaitingToBegin");
        private static readonly FieldAccess.InstanceField<PlayMakerNPC, PlayMakerFSM> DialogueFsm = FieldAccess.Instance<PlayMakerNPC, PlayMakerFSM>("dialogueFsm");
        private static readonly FieldAccess.InstanceField<PlayMakerFSM, Fsm> ComponentFsm = FieldAccess.Instance<PlayMakerFSM, Fsm>("fsm");
        private static readonly FieldAccess.InstanceField<DialogueBox, NPCControlBase> Instigator = FieldAccess.Instance<DialogueBox, NPCControlBase>("instigator");
        private static readonly FieldAccess.InstanceField<DialogueBox, bool> DialogueRunning = FieldAccess.Instance<DialogueBox, bool>("isDialogueRunning");
        private static readonly FieldAccess.InstanceField<DialogueBox, bool> DialogueVisible = FieldAccess.Instance<DialogueBox, bool>("isBoxOpen");
        private static readonly FieldAccess.InstanceField<DialogueBox, bool> ConversationEnded = FieldAccess.Instance<DialogueBox, bool>("conversationEnded");
        private static readonly FieldAccess.StaticField<DialogueBox> Dialogue = FieldAccess.Static<DialogueBox>(typeof(DialogueBox), "_instance");
        private static readonly FieldInfo Question = FieldAccess.Field(typeof(DialogueYesNoBox), "_instance");
        private static readonly FieldAccess.InstanceField<InventoryItemManager, bool> BoardActionsBlocked = FieldAccess.Instance<InventoryItemManager, bool>("<IsActionsBlocked>k__BackingField");
        private static readonly FieldAccess.InstanceField<QuestItemBoard, bool> BoardPromptOpen = FieldAccess.Instance<QuestItemBoard, bool>("isPromptOverTop");
        /// <summary>
        /// One interaction owned by one player. Completed marks the dialogue ending, Cancelling
        /// marks teardown, and the request lives while HasWork is true.
        /// </summary>
        private sealed class Request
        {
            internal readonly long StartSerial;
            internal readonly InteractableBase Source;
            internal readonly PlayerSlot Player;
            internal readonly ActorHandle Handle;
            internal readonly ActorPreparation Identity;
            internal ShopMenuStock ShopStock;
            internal Dictionary<Component, StockView> StockViews;
            internal int ToolMessages;
            internal Action FaultedDialogueClosed;
            internal long FaultedDialogueSerial;
            internal SilentDialogue Silent;
            internal bool Completed, Cancelling, PendingShop;
            /// <summary>
            /// Work outlives dialogue completion while panes, a pending shop or tool messages
            /// remain.
            /// </summary>
            internal bool HasWork { get { return !Completed || OpenPanes.Count > 0 || PendingShop || ToolMessages > 0; } }
            internal readonly HashSet<object> InputBlocks = new HashSet<object>(ReferenceComparer<object>.Instance);
            internal readonly HashSet<object> OpenPanes = new HashSet<object>(ReferenceComparer<object>.Instance);
            /// <summary>
            /// Readers already reported by MenuInputAllowed, so each rejection is logged once.
            /// </summary>
            internal readonly HashSet<object> RejectedReaders = new HashSet<object>(ReferenceComparer<object>.Instance);
            /// <summary>
            /// Pending shop deadline and the last clock sample, both in menuClock time.
            /// </summary>
            internal double PendingUntil, PendingLast;
            internal NPCControlBase DialogueSource;
            internal readonly InteractionBodyTargets Targets;
            internal Request(LocalSession s, InteractableBase source, PlayerSlot player, InteractionBodyTargets targets, long serial)
            {
                StartSerial = serial;
                Source = source; Player = player; Handle = player.Handle;
                Identity = new ActorPreparation(s, player);
                Targets = targets;
            }
        }
    }
}
