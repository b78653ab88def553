/*
 * Decides whether a PlayMaker state machine is a weak-walk sequence and which local player it
 * drives, then records that ownership through ActorFsmOwnership. ProfileFor scans a machine's
 * actions and caches the verdict per Fsm. DiscoverCore uses that verdict in one of two ways: it
 * climbs to the host machine, or it resolves each hero-targeting action to a player slot, with
 * interaction routing overriding the scan. CaptureOutput starts from a known target player and
 * walks up the host chain to an owned or weak machine. It then copies ownership back down to the
 * source.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace Cyrorix.Silksong.Native
{
    internal static class SceneHeroBindings
    {
        /// <summary>
        /// Cached verdict for one Fsm; Weak is true when the machine counts as a weak-walk
        /// sequence.
        /// </summary>
        private sealed class Profile
        {
            internal readonly bool Weak;
            internal Profile(bool weak) { Weak = weak; }
        }

        /// <summary>
        /// A weak table, so cached profiles go away with their Fsm instead of keeping scene
        /// machines alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Fsm, Profile> profiles = new ConditionalWeakTable<Fsm, Profile>();

        internal static object AnimationTarget(FsmStateAction action)
        {
            return Target(action);
        }

        /// <summary>
        /// A machine is weak if it has an authored fall. Otherwise it needs a weak clip, a
        /// RelinquishControl variant, and either RegainControl or a state with a WeakEventRecovery
        /// handoff; &amp;&amp; binds tighter than ||.
        /// </summary>
        private static Profile ProfileFor(Fsm fsm)
        {
            if (profiles.TryGetValue(fsm, out Profile cached)) return cached;
            bool weak = false;
            bool relinquish = false;
            bool regain = false;
            FsmState[] states = fsm.States ?? Array.Empty<FsmState>();
            foreach (FsmState state in states)
            {
                foreach (FsmStateAction action in state.Actions ?? Array.Empty<FsmStateAction>())
                {
                    string clip = Clip(action);
                    if (clip == "Weakened Stun" || clip == "Weak Walk" || clip == "Weak Fall") weak = true;
                    string call = Method(action);
                    // StartsWith also matches RelinquishControlNotVelocity.
                    if (call != null && call.StartsWith("RelinquishControl", StringComparison.Ordinal)) relinquish = true;
                    if (call == "RegainControl") regain = true;
                }
            }
            Profile profile = new Profile(ActThreeWeakness.AuthoredFall(fsm)
                || weak && relinquish && (regain || Array.Exists(states, state => WeakEventRecovery.Handoff(state) != null)));
            // A non-weak verdict for an uninitialized machine is not cached, so a later call scans
            // it again.
            if (profile.Weak || fsm.Initialized) profiles.Add(fsm, profile);
            return profile;
        }

        /// <summary>
        /// Returns the nearest weak machine among fsm and its hosts, checking at most 64 levels;
        /// null when none is weak.
        /// </summary>
        internal static Fsm WeakRoot(Fsm fsm)
        {
            for (int depth = 0; fsm != null && depth < 64; depth++, fsm = fsm.Host)
                if (ProfileFor(fsm).Weak) return fsm;
            return null;
        }

        internal static bool Discover(LocalSession session, Fsm fsm, Func<object, PlayerSlot> resolve = null)
        {
            return DiscoverCore(session, fsm, resolve, 0);
        }

        /// <summary>
        /// True means one of three things: ownership is already known, it was inherited from a
        /// host, or the machine is weak even though no owner was chosen. False means unbound, null,
        /// or no weak machine up the host chain.
        /// </summary>
        private static bool DiscoverCore(LocalSession session, Fsm fsm, Func<object, PlayerSlot> resolve, int depth)
        {
            if (!session.Bound || fsm == null) return false;
            if (ActorFsmOwnership.TryOwner(session, fsm, out PlayerSlot retained)) return true;
            if (!ProfileFor(fsm).Weak)
            {
                // A non-weak child takes its owner from the host chain, with recursion capped at
                // 64 levels.
                bool inherited = depth < 64 && fsm.Host != null && DiscoverCore(session, fsm.Host, resolve, depth + 1);
                if (inherited) ActorFsmOwnership.Inherit(session, fsm, fsm.Host);
                return inherited;
            }
            PlayerSlot owner = null;
            bool ambiguous = false;
            foreach (FsmState state in fsm.States ?? Array.Empty<FsmState>())
            {
                foreach (FsmStateAction action in state.Actions ?? Array.Empty<FsmStateAction>())
                {
                    object target = Target(action);
                    if (target == null) continue;
                    PlayerSlot candidate = resolve == null ? session.Resolve(target) : resolve(target);
                    if (candidate == null) continue;
                    // Two different players targeted by one machine make it ambiguous; break
                    // leaves only this state's action loop, and ambiguous stays true afterwards.
                    if (owner != null && owner != candidate)
                    {
                        ambiguous = true;
                        break;
                    }
                    owner = candidate;
                }
            }
            // An explicit interaction route wins over the scan and clears any ambiguity.
            PlayerSlot route = session.InteractionRouting.For(fsm);
            if (route != null)
            {
                owner = route;
                ambiguous = false;
            }
            // A weak but ownerless or ambiguous machine still returns true, so CaptureOutput can
            // bind its own player.
            if (owner == null || ambiguous) return true;
            ActorFsmOwnership.BindScene(session, owner, fsm);
            session.Trace?.Record("scene-hero", "weak-walk bound to native target; fsm=" + fsm.Name
                + " generation=" + owner.Handle.Generation.ToString(), owner.Index + 1);
            return true;
        }

        /// <summary>
        /// Resolves the raw target to a player slot; targets that map to no player are ignored.
        /// </summary>
        internal static void CaptureOutput(LocalSession session, Fsm source, object target)
        {
            if (!session.Bound || source == null || target == null) return;
            PlayerSlot player = session.Resolve(target);
            if (player == null) return;
            CaptureOutput(session, source, player);
        }

        /// <summary>
        /// Walks source and its hosts. Once a machine in the chain is or becomes owned, each child
        /// inherits from its host, working from the top down. Example: for chain [A, B, C] with C
        /// owned, B inherits from C, then A from B.
        /// </summary>
        internal static void CaptureOutput(LocalSession session, Fsm source, PlayerSlot player)
        {
            if (!session.Bound || !session.IsCurrent(player)) return;
            List<Fsm> chain = new List<Fsm>();
            Fsm current = source;
            for (int depth = 0; current != null && depth < 64; depth++, current = current.Host)
            {
                chain.Add(current);
                if (ActorFsmOwnership.TryOwner(session, current, out PlayerSlot retained))
                {
                    for (int index = chain.Count - 2; index >= 0; index--) ActorFsmOwnership.Inherit(session, chain[index], chain[index + 1]);
                    return;
                }
                // False means no weak machine here or above, so the walk moves on to the host.
                if (!Discover(session, current, null)) continue;
                // Discover may already have bound an owner from the scan or routing; only a
                // still-unowned machine gets the given player.
                if (!ActorFsmOwnership.TryOwner(session, current, out _)) ActorFsmOwnership.BindScene(session, player, current);
                for (int index = chain.Count - 2; index >= 0; index--) ActorFsmOwnership.Inherit(session, chain[index], chain[index + 1]);
                session.Trace?.Record("scene-hero", "weak-walk GetHero output captured before Finish; fsm=" + current.Name
                    + " generation=" + player.Handle.Generation.ToString(), player.Index + 1);
                return;
            }
        }

        /// <summary>
        /// Returns the name of the hero-controller method an action calls: an enum value, a
        /// SendMessage function name, or a CallMethodProper on HeroController. Returns null for
        /// other actions.
        /// </summary>
        private static string Method(FsmStateAction action)
        {
            switch (action)
            {
                case HeroControllerMethods heroControllerMethods: return heroControllerMethods.method.ToString();
                case SendMessage sendMessage: return sendMessage.functionCall?.FunctionName;
                case CallMethodProper callMethodProper when callMethodProper.behaviour?.Value == "HeroController":
                    return callMethodProper.methodName?.Value;
                default: return null;
            }
        }

        /// <summary>
        /// Returns the clip name for the four tk2d play-animation action types; null otherwise.
        /// </summary>
        private static string Clip(FsmStateAction action)
        {
            switch (action)
            {
                case Tk2dPlayAnimation play: return play.clipName?.Value;
                case Tk2dPlayAnimationWithEvents play: return play.clipName?.Value;
                case Tk2dPlayAnimationWithEventsV2 play: return play.clipName?.Value;
                case Tk2dPlayAnimationWithEventsV3 play: return play.clipName?.Value;
                default: return null;
            }
        }

        /// <summary>
        /// Returns the object an action aims at the hero. That is GetHero's stored result, or the
        /// game object of a weak-clip animation or a control-method call.
        /// </summary>
        private static object Target(FsmStateAction action)
        {
            if (action is GetHero getHero) return getHero.storeResult?.Value;
            FsmOwnerDefault owner;
            if ((action is Tk2dPlayAnimationWithEvents || action is Tk2dPlayAnimationWithEventsV2 || action is Tk2dPlayAnimationWithEventsV3)
                && (Clip(action) == "Weakened Stun" || Clip(action) == "Weakened Stun End"
                    || Clip(action) == "Weak Walk" || Clip(action) == "Weak Rise To Idle"
                    || Clip(action) == "Weak Fall" || Clip(action) == "Taunt CollapseHit"))
            {
                owner = action is Tk2dPlayAnimationWithEvents tk ? tk.gameObject
                    : action is Tk2dPlayAnimationWithEventsV2 tkv2 ? tkv2.gameObject
                    : ((Tk2dPlayAnimationWithEventsV3)action).gameObject;
            }
            else if (action is SendMessage send
                && (Method(send) == "RelinquishControl" || Method(send) == "RelinquishControlNotVelocity"
                    || Method(send) == "RegainControl" || Method(send) == "StopAnimationControl"
                    || Method(send) == "StartAnimationControl"))
            {
                owner = send.gameObject;
            }
            else if (action is CallMethodProper calls && calls.behaviour?.Value == "HeroController"
                && (Method(calls) == "RelinquishControl" || Method(calls) == "RelinquishControlNotVelocity"
                    || Method(calls) == "RegainControl" || Method(calls) == "StopAnimationControl"
                    || Method(calls) == "StartAnimationControl"))
            {
                owner = calls.gameObject;
            }
            else return null;
            // Only an explicitly specified game object counts; owner-default targets yield null.
            return owner != null && owner.OwnerOption == OwnerDefaultOption.SpecifyGameObject
                ? owner.GameObject?.Value : null;
        }
    }
}
