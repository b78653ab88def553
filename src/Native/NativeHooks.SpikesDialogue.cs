/*
 * Routes spike-trap contacts, dialogue-close routines and NPC end-of-conversation steps through
 * per-player contexts while a local party session is bound. DispatchLayeredSpike records which
 * player's body touched a trap in SpikeContacts, keyed by the trap's state machine.
 * DelayedSpikeScope, SendEventByNamePrefix and DelayedSpikeDamage later read that record to run
 * the hit under that player, or to apply it directly through ApplyOrdinarySpike. For NPC endings,
 * prefix and finalizer pairs push a frame into npcEndAction or npcDialogueEnd and restore the
 * previous one on exit. The transpilers insert guard calls into native methods that read those
 * frames, and throw NotSupportedException whenever the instruction shape they expect differs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native
{
    internal sealed partial class NativeHooks : IDisposable
    {
        /// <summary>
        /// Forwards a trap state machine's signal, and decides which player's body owns the
        /// contact. With no bound party session the signal always passes through. With one, only a
        /// verified COLLIDE whose "Hazard Hit" flag is true gets routed; every other signal is
        /// delivered unchanged.
        /// </summary>
        private static void DispatchLayeredSpike(Fsm fsm, FsmEvent signal, Collider2D collider)
        {
            LocalSession s = LocalSession.Active;
            if (s == null || !s.Bound || !SharedWeakness.RequestedParty(s))
            {
                // A COLLIDE arriving in the collision state starts a new contact, so an owner left
                // from an earlier routed contact is dropped before the event fires.
                if (signal != null && signal.Name == "COLLIDE" && SpikeContacts.TryGetValue(fsm, out DelayedSpikeContact staleOwner) &&
                    fsm.ActiveState == SpikeGraph(fsm).CollisionState) SpikeContacts.Remove(fsm);
                fsm.Event(signal);
                return;
            }
            if (signal == null || signal.Name != "COLLIDE" || !fsm.Owner || !fsm.Initialized || !SpikeGraph(fsm).Verified ||
                fsm.Variables.FindFsmBool("Hazard Hit")?.Value != true)
            {
                fsm.Event(signal); return;
            }
            DelayedSpikeGraph g = SpikeGraph(fsm);
            // When the machine has left the collision state, or no player body matches the
            // collider, the signal is swallowed rather than forwarded.
            if (fsm.ActiveState != g.CollisionState || !TrySpikeBody(s, fsm, collider, out PlayerSlot p)) return;
            // The lease enters the slot without claiming it and is disposed when the block ends,
            // so the previous context returns after the event has been handled.
            using (NativeContext.Lease __ = s.Context.Enter(p, false))
            {
                // Both the hazard context and the active state are checked again under the entered
                // slot. A mismatch logs a rejection with the 1-based player number and drops the
                // signal.
                if (!HazardContext(s, p, collider, fsm.GameObject) || fsm.ActiveState != g.CollisionState)
                { SpikeRejected(s, fsm, p.Index + 1, "actor context or state changed"); return; }
                if (UsesOrdinarySpike(fsm, g)) { ApplyOrdinarySpike(s, fsm, g, p, "layered contact"); return; }
                // Keep the body context open while the original state machine handles the contact.
                DelayedSpikeContact owner = new DelayedSpikeContact(s, p);
                // Removing before adding replaces any earlier owner for this machine, because Add
                // does not overwrite an existing key.
                SpikeContacts.Remove(fsm);
                SpikeContacts.Add(fsm, owner);
                fsm.Event(signal);
                // If the event left the machine in the collision state, no hit or damage state was
                // reached, so the stored owner is discarded. The identity check keeps an owner
                // that a nested contact put in its place.
                if (fsm.ActiveState == g.CollisionState && SpikeContacts.TryGetValue(fsm, out DelayedSpikeContact remaining) && remaining == owner)
                    SpikeContacts.Remove(fsm);
            }
        }

        /// <summary>
        /// Opens a non-claiming lease for the recorded owner only while that owner is still current
        /// and the machine sits in its hit or damage state. When this returns true, the caller owns
        /// scope and must dispose it; on false, scope is the default value.
        /// </summary>
        private static bool DelayedSpikeScope(LocalSession s, Fsm fsm, out NativeContext.Lease scope)
        {
            scope = default;
            if (!SpikeContacts.TryGetValue(fsm, out DelayedSpikeContact owner) || !owner.Current(s, fsm)) return false;
            DelayedSpikeGraph g = SpikeGraph(fsm);
            if (fsm.ActiveState != g.HitState && fsm.ActiveState != g.DamageState) return false;
            scope = s.Context.Enter(owner.Player, false);
            return true;
        }
        internal static bool OrdinarySpikeWound(string signal) =>
            signal == "MULTI WOUND HAZARD" || signal == "MULTI WOUND HAZARD WEAK";
        private static bool UsesOrdinarySpike(Fsm fsm, DelayedSpikeGraph graph)
        {
            bool hazard = fsm.Variables.FindFsmBool("Hazard Hit")?.Value == true;
            bool steam = SteamTemplateFlag(fsm.Variables);
            string configured = fsm.Variables.FindFsmString("Hero Event Hazard")?.Value;
            return OrdinarySpikeProfile(hazard, steam, configured, graph.Wound?.sendEvent?.Value);
        }
        /// <summary>
        /// A non-empty configured "Hero Event Hazard" wins over the wound action's own event.
        /// Example: hazard true, steam false, configured empty and action "MULTI WOUND HAZARD WEAK"
        /// gives true; configured "X" gives false whatever the action says.
        /// </summary>
        internal static bool OrdinarySpikeProfile(bool hazard, bool steam, string configured, string action) =>
            hazard && !steam && OrdinarySpikeWound(string.IsNullOrEmpty(configured) ? action : configured);
        /// <summary>
        /// Harmony prefix for SendEventByName, where returning true runs the original action and
        /// false skips it. Events other than the ordinary wound go through
        /// PrepareAuthoredBattleGate and then run as authored.
        /// </summary>
        private static bool SendEventByNamePrefix(SendEventByName __instance)
        {
            // Only the ordinary spike wound event may borrow the current physical body.
            if (!OrdinarySpikeWound(__instance.sendEvent?.Value)) { PrepareAuthoredBattleGate(__instance); return true; }
            LocalSession s = LocalSession.Active; Fsm fsm = __instance.Fsm;
            if (s == null || !s.Bound || fsm == null || !SharedWeakness.RequestedParty(s)) return true;
            DelayedSpikeGraph g = SpikeGraph(fsm);
            // Only the verified graph's own wound action, fired while in the damage state, is
            // intercepted; all other wound sends run normally.
            if (!g.Verified || g.Wound != __instance || fsm.ActiveState != g.DamageState) return true;
            // Damage is applied at most once per contact through UsedOrdinarySpike, and only in
            // the same scene where the contact was recorded.
            if (SpikeContacts.TryGetValue(fsm, out DelayedSpikeContact owner) && !owner.UsedOrdinarySpike && owner.Current(s, fsm) &&
                SceneManager.GetActiveScene().handle == owner.Room)
            {
                using (NativeContext.Lease __ = s.Context.Enter(owner.Player, false))
                {
                    // Consume the hazard event inside this slot scope.
                    if (owner.Current(s, fsm) && s.Context.Current == owner.Player && s.Context.CurrentIdentity &&
                        !s.Context.IsTargetSelection && s.NativeStateCurrent && fsm.ActiveState == g.DamageState)
                    { owner.UsedOrdinarySpike = true; ApplyOrdinarySpike(s, fsm, g, owner.Player, "native hazard event"); }
                }
            }
            else if (owner == null || !owner.UsedOrdinarySpike)
                s.Trace?.RecordLimited("trap", 0, fsm.GameObjectName, "ignored spike wound without a current physical contact");
            // The original event is never sent; the action only finishes while still in the damage state.
            if (fsm.ActiveState == g.DamageState) __instance.Finish();
            return false;
        }
        /// <summary>
        /// Deals the DamageHeroDirectly action's amount straight to the slot's hero. A missing
        /// damager, a damager from another scene, or an amount of zero or less (a null amount
        /// counts as 0) is rejected and logged. An active recovery hazard for the slot, or a
        /// refusal from the per-machine gate, returns silently without damage.
        /// </summary>
        private static void ApplyOrdinarySpike(LocalSession s, Fsm fsm, DelayedSpikeGraph graph, PlayerSlot p, string route)
        {
            DamageHeroDirectly d = graph.Damage;
            GameObject damager = fsm.GetOwnerDefaultTarget(d.damager); int amount = d.damageAmount?.Value ?? 0;
            if (!damager || damager.scene.handle != s.RoomHandle || amount <= 0) { SpikeRejected(s, fsm, p.Index + 1, "native damage source is unavailable"); return; }
            ActorHandle handle = p.Handle;
            if (s.Recovery.HazardActive(p)) return;
            // One gate exists per state machine and is created on first use. Enter gets the actor
            // handle and the current frame number, and Exit sits in finally so the gate is
            // released even if TakeDamage throws.
            PhysicalImpactGate gate = SpikeImpacts.GetValue(fsm, _ => new PhysicalImpactGate());
            if (!gate.Enter(handle, Time.frameCount)) return;
            try
            {
                HeroController hero = p.Hero; Vector2 p0 = damager.transform.position;
                // The hit side comes from the x positions alone: damager x 5 against hero x 3
                // gives right, and an equal x gives left.
                GlobalEnums.CollisionSide side = p0.x > hero.transform.position.x
                    ? GlobalEnums.CollisionSide.right : GlobalEnums.CollisionSide.left;
                s.TryReportFlow("trap", "physical spike contact from " + damager.name + " via " + route +
                    " generation=" + handle.Generation, p.Index + 1);
                hero.TakeDamage(damager, side, amount, GlobalEnums.HazardType.SPIKES, GlobalEnums.DamagePropertyFlags.None, true);
            }
            finally { gate.Exit(handle); }
        }
        /// <summary>
        /// Decides whether the graph's DamageHeroDirectly action runs, and under which lease. A
        /// false return means the action is not this graph's, so run stays true and scope is empty.
        /// A true return with run true hands the caller an entered lease in scope that it must
        /// dispose.
        /// </summary>
        private static bool DelayedSpikeDamage(LocalSession s, Fsm source, FsmStateAction action, out bool run, out NativeContext.Lease scope)
        {
            scope = default; run = true;
            // Without a recorded owner, the action is only managed when the party is requested.
            if (!SpikeContacts.TryGetValue(source, out DelayedSpikeContact owner) && !SharedWeakness.RequestedParty(s)) return false;
            DelayedSpikeGraph graph = SpikeGraph(source);
            if (!graph.Verified || graph.Damage != action) return false;
            // From here on the action is suppressed unless a current owner is granted its hit.
            run = false;
            // Only the per-contact owner below borrows an actor body for a physical hit.
            if (source.ActiveState != action.State) return true;
            // && binds tighter than ||, so the action finishes without dealing damage either when
            // the owner already took the ordinary route, or when the wound is an ordinary spike
            // wound whatever the owner.
            if (owner != null && owner.UsedOrdinarySpike || OrdinarySpikeWound(graph.Wound?.sendEvent?.Value)) { action.Finish(); return true; }
            // The Hit flag limits the delayed hit to one per contact, and it must land in the
            // scene where the contact began.
            if (owner != null && !owner.Hit && owner.Current(s, source) && SceneManager.GetActiveScene().handle == owner.Room)
            {
                // On success this lease moves to the caller through scope. If the rechecks fail it
                // is disposed here, so no context stays entered.
                NativeContext.Lease entered = s.Context.Enter(owner.Player, false);
                if (owner.Current(s, source) && s.Context.Current == owner.Player && s.Context.CurrentIdentity && !s.Context.IsTargetSelection &&
                    source.ActiveState == action.State)
                { owner.Hit = true; scope = entered; run = true; s.TryReportFlow("trap", "delayed spike hit from " + source.GameObjectName + " generation=" + owner.Player.Handle.Generation, owner.Player.Index + 1); return true; }
                entered.Dispose();
            }
            // An owner that already hit leaves the action unfinished. Otherwise, the action is
            // finished in its own state without dealing damage.
            if ((owner == null || !owner.Hit) && source.ActiveState == action.State) action.Finish();
            return true;
        }
        /// <summary>
        /// Wraps the close routine a dialogue box returns. Under a bound session, CloseAndEnd gets
        /// the owning wrapper and any other close method becomes a child routine. A result that
        /// comes back as an OwnedRoutine is returned as is; any other result, including every one
        /// without a session, goes through RoutinePostfix.
        /// </summary>
        private static void DialogueClosePostfix(DialogueBox __instance, MethodBase __originalMethod, ref IEnumerator __result)
        {
            if (__result == null) return;
            LocalSession s = LocalSession.Active;
            if (s != null && s.Bound)
            {
                // CloseAndEnd gets the wrapping routine; the other close methods run as a child routine.
                __result = __originalMethod.Name == "CloseAndEnd" ? s.InteractionRouting.CloseRoutines.Wrap(__instance, __result)
                    : s.InteractionRouting.CloseRoutines.Child(__instance, __result);
            }
            if (__result is OwnedRoutine) return;
            RoutinePostfix(ref __result);
        }
        /// <summary>
        /// Builds the end-action frame before ScopePrefix runs, with a session only when one is
        /// bound. If ScopePrefix declines, the original method is skipped and Entered stays false,
        /// so the finalizer leaves npcEndAction untouched. Frames nest through Previous.
        /// </summary>
        private static bool NpcEndActionPrefix(NPCControlBase __instance, MethodBase __originalMethod, out NpcEndActionScope __state)
        {
            __state = default;
            LocalSession s = LocalSession.Active;
            NpcEndActionFrame frame = new NpcEndActionFrame(__instance, s != null && s.Bound ? s : null);
            if (!ScopePrefix(__instance, __originalMethod, out __state.Lease)) return false;
            __state.Previous = npcEndAction; npcEndAction = frame; __state.Entered = true;
            return true;
        }
        private static Exception NpcEndActionFinalizer(Exception __exception, NpcEndActionScope __state)
        {
            // The frame is restored in finally, so it is popped even when ScopeFinalizer throws.
            try { return ScopeFinalizer(__exception, __state.Lease); }
            finally { if (__state.Entered) npcEndAction = __state.Previous; }
        }
        private static bool NpcEndActionEvent(NPCControlBase source)
        {
            // Only a frame for this same NPC can block; with no frame, or a frame for another NPC,
            // the step is allowed.
            NpcEndActionFrame frame = npcEndAction; return frame == null || frame.Source != source || frame.EventAllowed;
        }
        private static bool NpcEndActionSave(NPCControlBase source)
        {
            NpcEndActionFrame frame = npcEndAction; return frame == null || frame.Source != source || frame.SaveAllowed;
        }

        /// <summary>
        /// Same frame handling as NpcEndActionPrefix, but kept in npcDialogueEnd for EndDialogue,
        /// so that both can be active at once without overwriting each other.
        /// </summary>
        private static bool NpcDialogueEndPrefix(NPCControlBase __instance, MethodBase __originalMethod, out NpcEndActionScope __state)
        {
            __state = default;
            LocalSession s = LocalSession.Active;
            NpcEndActionFrame frame = new NpcEndActionFrame(__instance, s != null && s.Bound ? s : null);
            if (!ScopePrefix(__instance, __originalMethod, out __state.Lease)) return false;
            __state.Previous = npcDialogueEnd; npcDialogueEnd = frame; __state.Entered = true;
            return true;
        }
        private static Exception NpcDialogueEndFinalizer(Exception __exception, NpcEndActionScope __state)
        {
            try { return ScopeFinalizer(__exception, __state.Lease); }
            finally { if (__state.Entered) npcDialogueEnd = __state.Previous; }
        }
        private static bool NpcDialogueEndAllowed(NPCControlBase source)
        {
            NpcEndActionFrame frame = npcDialogueEnd; return frame == null || frame.Source != source || frame.EventAllowed;
        }
        /// <summary>
        /// Requires EndDialogue to be exactly 25 instructions with no exception blocks. They call
        /// CancelHeroMove, then SetTalking(false, false), then invoke EndingDialogue when it is
        /// set. If AutoCallEndAction is true they pass OnEndDialogue as an Action to CallEndAction;
        /// otherwise they call OnEndDialogue directly. The branch labels are matched too, so a
        /// method of the same length with different flow is still refused.
        /// </summary>
        internal static IEnumerable<CodeInstruction> NpcDialogueEndTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            Type type = typeof(NPCControlBase);
            MethodInfo cancel = type.GetMethod("CancelHeroMove", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo setTalking = typeof(HeroTalkAnimation).GetMethod("SetTalking", BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic, null, new[] { typeof(bool), typeof(bool) }, null);
            FieldInfo ending = FieldAccess.Field(type, "EndingDialogue");
            MethodInfo auto = type.GetProperty("AutoCallEndAction", BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic).GetGetMethod(true);
            MethodInfo callEnd = type.GetMethod("CallEndAction", BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic);
            MethodInfo onEnd = type.GetMethod("OnEndDialogue", BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic);
            // A different reference or control-flow shape fails closed instead of being patched.
            if (list.Count != 25 || list[0].opcode != OpCodes.Ldarg_0 || !list[1].Calls(cancel) ||
                list[2].opcode != OpCodes.Ldc_I4_0 || list[3].opcode != OpCodes.Ldc_I4_0 || !list[4].Calls(setTalking) ||
                list[5].opcode != OpCodes.Ldarg_0 || list[6].opcode != OpCodes.Ldfld ||
                !Equals(list[6].operand, ending) || list[7].opcode != OpCodes.Dup ||
                (list[8].opcode != OpCodes.Brtrue && list[8].opcode != OpCodes.Brtrue_S) ||
                list[9].opcode != OpCodes.Pop || (list[10].opcode != OpCodes.Br && list[10].opcode != OpCodes.Br_S) ||
                !list[11].Calls(typeof(Action).GetMethod("Invoke")) || list[12].opcode != OpCodes.Ldarg_0 ||
                !list[13].Calls(auto) ||
                (list[14].opcode != OpCodes.Brfalse && list[14].opcode != OpCodes.Brfalse_S) ||
                list[15].opcode != OpCodes.Ldarg_0 || list[16].opcode != OpCodes.Ldarg_0 || list[17].opcode != OpCodes.Dup ||
                list[18].opcode != OpCodes.Ldvirtftn || !Equals(list[18].operand, onEnd) ||
                list[19].opcode != OpCodes.Newobj || !(list[19].operand is ConstructorInfo constructor) ||
                constructor.DeclaringType != typeof(Action) || !list[20].Calls(callEnd) || list[21].opcode != OpCodes.Ret ||
                list[22].opcode != OpCodes.Ldarg_0 || !list[23].Calls(onEnd) || list[24].opcode != OpCodes.Ret ||
                !(list[8].operand is Label continueEvents) || !list[11].labels.Contains(continueEvents) ||
                !(list[10].operand is Label autoEvents) || !list[12].labels.Contains(autoEvents) ||
                !(list[14].operand is Label resetControl) || !list[22].labels.Contains(resetControl) ||
                list.Exists(row => row.blocks.Count != 0)) throw new NotSupportedException("Changed native NPC EndDialogue.");
            // Each guarded step jumps to the final return when the current dialogue-end frame disallows events.
            Label runReset = generator.DefineLabel();
            // The guards branch to the final ret, so a blocked step also skips every step after
            // it.
            list[24].labels.Add(runReset);
            // Indexes run from highest to lowest, so each three-instruction insert does not shift
            // the positions still to visit. The guards sit before SetTalking's arguments, the
            // EndingDialogue load, the AutoCallEndAction test, the CallEndAction setup and the
            // direct OnEndDialogue call, while CancelHeroMove always runs.
            foreach (int index in new[] { 22, 15, 12, 5, 2 })
            {
                CodeInstruction allowed = new CodeInstruction(OpCodes.Ldarg_0);
                // Moving the labels onto the inserted ldarg.0 makes existing branches into a step,
                // such as the autoEvents and resetControl targets, also pass through its guard.
                allowed.labels.AddRange(list[index].labels); list[index].labels.Clear();
                list.InsertRange(index, new[] {
                    allowed, new CodeInstruction(OpCodes.Call, Callback("NpcDialogueEndAllowed")),
                    new CodeInstruction(OpCodes.Brfalse, runReset) });
            }
            return list;
        }
        /// <summary>
        /// Replaces the native ExitConversation call in CallEndAction. Without a bound frame for
        /// this same NPC, completed is passed through unchanged. Otherwise the wrapper drops the
        /// completion when saves are disallowed, and records whether Unity reports the NPC as
        /// destroyed.
        /// </summary>
        private static void ExitNpcConversation(Action completed, NPCControlBase source)
        {
            NpcEndActionFrame frame = npcEndAction;
            LocalSession session = frame?.Session; PlayerSlot player = frame?.Player;
            if (frame == null || session == null || player == null || frame.Source != source)
            { HeroTalkAnimation.ExitConversation(completed); return; }
            // The completion runs under the ending actor, or the primary actor when events are not allowed.
            HeroTalkAnimation.ExitConversation(delegate
            {
                if (!frame.SaveAllowed) return;
                frame.SourceDestroyed = !source;
                // The completion may run after the prefix's finalizer has restored the outer
                // frame, so the captured frame is reinstalled for its duration and the outer one
                // is put back in finally.
                NpcEndActionFrame outer = npcEndAction; npcEndAction = frame;
                try
                {
                    using (NativeContext.Lease __ = session.Context.Enter(
                        frame.EventAllowed ? player : session.Primary, false))
                        completed();
                }
                finally { npcEndAction = outer; }
            });
        }
        /// <summary>
        /// Requires exactly one ExitConversation(Action) call, sitting second to last before ret
        /// and outside any exception block. It is swapped for ExitNpcConversation, with an inserted
        /// ldarg.0 so the Action already on the stack becomes the first argument and the NPC the
        /// second.
        /// </summary>
        internal static IEnumerable<CodeInstruction> NpcEndActionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            MethodInfo exit = typeof(HeroTalkAnimation).GetMethod("ExitConversation", BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic, null, new[] { typeof(Action) }, null);
            int call = list.FindIndex(row => row.Calls(exit));
            if (call != list.Count - 2 || call < 1 || list.FindLastIndex(row => row.Calls(exit)) != call ||
                list[call].blocks.Count != 0 || list[call + 1].opcode != OpCodes.Ret)
                throw new NotSupportedException("Changed native NPC CallEndAction.");
            CodeInstruction source = new CodeInstruction(OpCodes.Ldarg_0);
            source.labels.AddRange(list[call].labels); list[call] = new CodeInstruction(OpCodes.Call,
                Callback(nameof(ExitNpcConversation))); list.Insert(call, source); return list;
        }
        /// <summary>
        /// Rewrites an 18-instruction closure body whose fields hold an Action and an
        /// NPCControlBase. The body invokes the captured action when set, then the NPC's
        /// EndedDialogue when set, then calls GameManager.instance.DoQueuedSaveGame.
        /// </summary>
        internal static IEnumerable<CodeInstruction> NpcEndCallbackTranspiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            FieldInfo ended = FieldAccess.Field(typeof(NPCControlBase), "EndedDialogue");
            MethodInfo invoke = typeof(Action).GetMethod("Invoke");
            MethodInfo current = typeof(GameManager).GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).GetMethod;
            MethodInfo queued = typeof(GameManager).GetMethod("DoQueuedSaveGame", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (list.Count != 18 || list[0].opcode != OpCodes.Ldarg_0 || list[1].opcode != OpCodes.Ldfld ||
                !(list[1].operand is FieldInfo action) || action.FieldType != typeof(Action) || !list[6].Calls(invoke) ||
                list[7].opcode != OpCodes.Ldarg_0 || list[8].opcode != OpCodes.Ldfld || !(list[8].operand is FieldInfo field) ||
                field.FieldType != typeof(NPCControlBase) || field.DeclaringType != action.DeclaringType ||
                list[9].opcode != OpCodes.Ldfld || !Equals(list[9].operand, ended) || !list[14].Calls(invoke) ||
                !(list[5].operand is Label skip) || !list[7].labels.Contains(skip) || !(list[13].operand is Label protectedEnd) ||
                !list[15].Calls(current) || !list[16].Calls(queued) ||
                !list[15].labels.Contains(protectedEnd) || list[17].opcode != OpCodes.Ret ||
                list.Exists(row => row.blocks.Count != 0))
                throw new NotSupportedException("Changed native NPC conversation completion.");
            // Each step checks the captured NPC against the current end-action frame: the save step
            // jumps to the return, the event steps jump past the end events.
            Label postWaitRace = generator.DefineLabel(); list[17].labels.Add(postWaitRace);
            // Guards go in before the captured action (0) and before EndedDialogue (7), and a
            // disallowed event jumps to protectedEnd. Because the save guard inserted at 15 takes
            // over protectedEnd's label, skipped events still pass through the save check. That
            // check jumps to the final ret when saving is disallowed.
            foreach (int index in new[] { 15, 7, 0 })
            {
                CodeInstruction allowed = new CodeInstruction(OpCodes.Ldarg_0);
                allowed.labels.AddRange(list[index].labels); list[index].labels.Clear();
                list.InsertRange(index, new[] { allowed, new CodeInstruction(OpCodes.Ldfld, field),
                    new CodeInstruction(OpCodes.Call, Callback(index == 15 ? nameof(NpcEndActionSave) : nameof(NpcEndActionEvent))),
                    new CodeInstruction(OpCodes.Brfalse, index == 15 ? postWaitRace : protectedEnd) }); }
            return list;
        }

        // The footer check receives the interactable and skips the control reset and ShowInteraction when it declines.
        internal static IEnumerable<CodeInstruction> InteractionEnableTranspiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            MethodInfo regain = typeof(HeroController).GetMethod("RegainControl", new[] { typeof(bool) });
            FieldInfo version = FieldAccess.Field(typeof(InteractableBase), "checkControlVersion");
            MethodInfo show = typeof(InteractableBase).GetMethod("ShowInteraction", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // Requires exactly one RegainControl call followed by six final instructions, which
            // set checkControlVersion to 0, call ShowInteraction and return. The guard goes right
            // after RegainControl, so control is still regained and only the reset and
            // ShowInteraction can be skipped. Labels on the reset move to the guard so branches
            // into the footer are checked as well.
            int enter = list.FindIndex(row => row.Calls(regain)); int run = enter + 1;
            if (enter < 0 || list.FindLastIndex(row => row.Calls(regain)) != enter || list.Count != run + 6 ||
                list[run].opcode != OpCodes.Ldarg_0 || list[run + 1].opcode != OpCodes.Ldc_I4_0 || list[run + 2].opcode != OpCodes.Stfld ||
                !Equals(list[run + 2].operand, version) || list[run + 3].opcode != OpCodes.Ldarg_0 || !list[run + 4].Calls(show) ||
                list[run + 5].opcode != OpCodes.Ret || list[run].blocks.Count != 0)
                throw new NotSupportedException("Changed native EnableInteraction footer.");
            Label terminal = generator.DefineLabel(); list[run + 5].labels.Add(terminal);
            CodeInstruction fixedSource = new CodeInstruction(OpCodes.Ldarg_0);
            fixedSource.labels.AddRange(list[run].labels); list[run].labels.Clear();
            list.InsertRange(run, new[] {
                fixedSource, new CodeInstruction(OpCodes.Call, Callback("InteractionEnableFooter")),
                new CodeInstruction(OpCodes.Brfalse, terminal)
            }); return list;
        }
    }
}
