/*
 * Maps objects, state machines, unload callbacks and damage flags from the primary player's hero
 * onto an extra player's hero, and ties each mapping to one body and data instance.
 * ActorReferences finds the matching object under another hero by repeating the same child-name
 * path. ActorUnloadCallbacks wraps an extra player's unload callbacks so they run in that player's
 * context and are dropped once its handle changes. ActorFsmOwnership records which player owns
 * each Fsm in a weak table, spreads that owner to sub-FSMs, and moves a scene FSM tree to
 * whichever player interacts with it. ActorPreparation and ActorDamageState snapshot a player's
 * handle, hero and data, so later checks fail or restores are skipped if any of them changed.
 */
namespace Cyrorix.Silksong.Native;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HarmonyLib;
using UnityEngine;
using InControl;
using Cyrorix.Silksong.Core;
using UnityObject = UnityEngine.Object;
static class ActorReferences
{
    /// <summary>
    /// Returns source unchanged unless the target is a current non-primary slot with a hero, the
    /// primary has a hero, and source is that hero or lies under it. Every lookup is cached in
    /// target.References, misses included.
    /// </summary>
    internal static UnityObject? Remap(LocalSession s, PlayerSlot target, UnityObject? source)
    {
        if (!source || target.Index == 0 || !s.IsCurrent(target) || !target.Hero || !s.Primary.Hero)
            return source;
        Transform? sourceTransform = source is GameObject game ? game.transform
            : source is Component component ? component.transform : null;
        if (!sourceTransform)
            return source;
        Transform root = s.Primary.Hero!.transform;
        if (sourceTransform != root && !sourceTransform.IsChildOf(root))
            return source;
        if (target.References.TryGetValue(source, out UnityObject? known))
            return known ? known : null;
        Transform? equivalent = Equivalent(sourceTransform, root, target.Hero!.transform);
        UnityObject? mapped = null;
        if (equivalent)
        {
            if (source is GameObject)
                mapped = equivalent.gameObject;
            else if (source is Transform)
                mapped = equivalent;
            else if (source is Component sourceComponent)
            {
                // Components are matched by position among components of the same type. If the
                // source is the second of two components of its type, index 1 picks the second
                // such component on the equivalent object, and there is no match if that object
                // has fewer than two.
                int index = Array.IndexOf(sourceComponent.GetComponents(sourceComponent.GetType()), sourceComponent);
                var matches = equivalent.GetComponents(sourceComponent.GetType());
                if (index >= 0 && index < matches.Length)
                    mapped = matches[index];
            }
        }
        // A failed lookup is cached as null so the hierarchy walk is not repeated for the same
        // source.
        target.References[source] = mapped;
        return mapped;
    }
    internal static GameObject? Counterpart(GameObject source, HeroController from, HeroController to)
    {
        Transform root = from.transform, value = source.transform;
        // Only strict descendants map here, so the root itself yields null, unlike Remap.
        if (value == root || !value.IsChildOf(root)) return null;
        return Equivalent(value, root, to.transform)?.gameObject;
    }
    /// <summary>
    /// Records the path from source up to root, then descends from target. At each level it picks
    /// the child with the same name and the same ordinal among same-named siblings. For example, if
    /// the parent holds children A, B, A and the wanted node is the second A, the ordinal is 1 and
    /// the second child named A is chosen. The walk returns null at the first level with no match.
    /// </summary>
    static Transform? Equivalent(Transform source, Transform root, Transform target)
    {
        if (source == root) return target;
        List<Transform> path = new();
        for (Transform? cursor = source; cursor && cursor != root; cursor = cursor.parent)
            path.Add(cursor);
        Transform equivalent = target;
        for (int i = path.Count - 1; i >= 0; --i)
        {
            Transform wanted = path[i];
            int ordinal = 0;
            for (int sibling = 0; sibling < wanted.GetSiblingIndex(); ++sibling)
                if (wanted.parent.GetChild(sibling).name == wanted.name) ++ordinal;
            Transform? next = null; int seen = 0;
            for (int sibling = 0; sibling < equivalent.childCount; ++sibling)
            {
                Transform child = equivalent.GetChild(sibling);
                if (child.name != wanted.name) continue;
                if (seen++ == ordinal) { next = child; break; }
            }
            if (!next) return null;
            equivalent = next;
        }
        return equivalent;
    }
}
sealed class ActorUnloadCallbacks
{
    sealed class Entry
    {
        internal PlayerSlot Owner = null!;
        internal ActorHandle Handle;
        internal Action Original = null!, Wrapped = null!;
        /// <summary>
        /// Active turns false once an entry is removed or forgotten, and Executing blocks a nested
        /// call of the same entry while it runs.
        /// </summary>
        internal bool Active = true, Executing;
    }
    readonly LocalSession s;
    readonly List<Entry> entries = new();
    bool flushing;
    internal ActorUnloadCallbacks(LocalSession session) => s = session;
    internal int Count => entries.Count;
    /// <summary>
    /// A null or primary owner, a targeting registration, or a non-current owner gets the callback
    /// back unwrapped. Otherwise the caller must subscribe the returned wrapper, and Remove later
    /// hands back that same wrapper for unsubscribing.
    /// </summary>
    internal Action Add(PlayerSlot owner, Action callback, bool targeting)
    {
        if (owner is null || owner.Index == 0 || targeting || !s.IsCurrent(owner))
            return callback;
        var entry = new Entry { Owner = owner, Handle = owner.Handle, Original = callback };
        entry.Wrapped = () => Invoke(entry);
        entries.Add(entry);
        return entry.Wrapped;
    }
    /// <summary>
    /// Searches newest first and treats a null owner as matching any owner. If no active entry
    /// matches, it returns the callback itself, so an unwrapped subscription can still be removed.
    /// </summary>
    internal Action Remove(PlayerSlot? owner, Action callback)
    {
        for (int i = entries.Count - 1; i >= 0; --i)
        {
            Entry entry = entries[i];
            if (!entry.Active || entry.Original != callback)
                continue;
            if (owner is not null && (!ReferenceEquals(entry.Owner, owner) || entry.Handle != owner.Handle))
                continue;
            entry.Active = false;
            entries.RemoveAt(i);
            return entry.Wrapped;
        }
        return callback;
    }
    void Invoke(Entry entry)
    {
        if (!entry.Active || entry.Executing)
            return;
        // If the owner's handle changed or the slot is no longer current, the entry is dropped and
        // unsubscribed from UnloadingLevel instead of being run.
        if (entry.Owner.Handle != entry.Handle || !s.IsCurrent(entry.Owner))
        {
            Forget(entry);
            return;
        }
        entry.Executing = true;
        try
        {
            using NativeContext.Lease _ = s.Context.Enter(entry.Owner, false);
            entry.Original();
        }
        finally
        {
            entry.Executing = false;
        }
    }
    internal void Flush()
    {
        // Stops a callback from starting a second Flush while one is already running.
        if (flushing)
            return;
        flushing = true;
        try
        {
            List<Exception> failures = new();
            // Iterates over a copy because Invoke can remove entries. Every entry is attempted,
            // and all failures are thrown together at the end.
            foreach (Entry entry in entries.ToArray())
            {
                try { Invoke(entry); }
                catch (Exception exception) { failures.Add(exception); }
            }
            if (failures.Count > 0) throw new AggregateException("Actor unloading callbacks", failures);
        }
        finally { flushing = false; }
    }
    void Forget(Entry e)
    {
        e.Active = false;
        entries.Remove(e);
        // Unsubscribes the wrapper, which is the delegate that was actually registered.
        s.Manager.UnloadingLevel -= e.Wrapped;
    }
    internal void Retire(PlayerSlot p)
    {
        foreach (Entry entry in entries.ToArray())
            if (ReferenceEquals(entry.Owner, p)) Forget(entry);
    }
    internal void Clear()
    {
        foreach (Entry entry in entries.ToArray()) Forget(entry);
    }
}
static class ActorFsmOwnership
{
    sealed class Binding
    {
        internal readonly LocalSession Session;
        internal readonly PlayerSlot Player;
        internal readonly ActorPreparation Identity;
        internal readonly Fsm? Root;
        internal readonly bool Scene;
        internal readonly string Stamp;
        internal Binding(LocalSession session, PlayerSlot player, Fsm? root = null, bool scene = false)
        {
            Session = session;
            Player = player;
            Identity = new ActorPreparation(session, player);
            Root = root;
            Scene = scene;
            // A diagnostic label built from the player number and the identity hashes of hero and
            // data. Slot index 1, for example, gives "P2 generation=...".
            Stamp = "P" + (player.Index + 1) + " generation=" + player.Handle.Generation
                + " body=" + RuntimeHelpers.GetHashCode(player.Hero)
                + " data=" + RuntimeHelpers.GetHashCode(player.Data);
        }
    }
    /// <summary>
    /// The weak table does not keep an Fsm alive and is keyed by reference. Its Add throws on a key
    /// that already exists, which is why every reassignment removes the key first.
    /// </summary>
    static readonly ConditionalWeakTable<Fsm, Binding> owners = new();
    /// <summary>
    /// Reads the private sub-FSM list of a PlayMaker Fsm.
    /// </summary>
    static readonly FieldAccess.InstanceField<Fsm, List<Fsm>> Children = FieldAccess.Instance<Fsm, List<Fsm>>("subFsmList");
    internal static void Bind(LocalSession session, PlayerSlot player, Fsm fsm)
    {
        Register(fsm, new Binding(session, player));
    }
    internal static void BindScene(LocalSession session, PlayerSlot player, Fsm fsm)
    {
        Register(fsm, new Binding(session, player, fsm, true));
    }
    internal static string Describe(LocalSession session, Fsm? fsm)
    {
        if (fsm is null || !owners.TryGetValue(fsm, out Binding? b)) return "binding=none";
        return "binding=" + (b.Scene ? "scene" : "body") + " " + b.Stamp
            + " current=" + (ReferenceEquals(session, b.Session) && b.Identity.Current)
            + " root=" + Id(b.Root);
    }
    internal static string Id(Fsm? fsm)
    {
        return fsm != null ? fsm.Name + "#" + RuntimeHelpers.GetHashCode(fsm) : "none";
    }
    /// <summary>
    /// Returns true when the fsm is unbound, already belongs to the receiver, or has just been
    /// moved to the receiver. Returns false for body bindings, bindings that are stale or from
    /// another session, and FSMs not reachable from their recorded root. The reason string says
    /// which case applied.
    /// </summary>
    internal static bool ReconcileReceiver(LocalSession session, Fsm fsm, PlayerSlot receiver, out string reason)
    {
        reason = "unbound";
        if (!owners.TryGetValue(fsm, out Binding? binding))
            return true;
        if (!binding.Scene)
        {
            reason = "body-registration";
            return false;
        }
        if (!ReferenceEquals(session, binding.Session) || !binding.Identity.Current)
        {
            reason = "retired-scene-registration";
            return false;
        }
        Fsm? root = binding.Root;
        bool rooted = false;
        int guard = 0;
        // Climbs the Host chain for at most 64 steps, stopping at an FSM that hosts itself, to
        // confirm the fsm sits under the recorded root.
        for (Fsm? cursor = fsm; cursor != null && guard++ < 64; cursor = cursor.Host)
        {
            if (ReferenceEquals(cursor, root)) { rooted = true; break; }
            if (ReferenceEquals(cursor.Host, cursor)) break;
        }
        if (!rooted || root == null || !owners.TryGetValue(root, out Binding? rootBinding) || !ReferenceEquals(rootBinding, binding))
        {
            reason = "independent-scene-root";
            return false;
        }
        if (ReferenceEquals(binding.Player, receiver))
        {
            reason = "scene-receiver-confirmed";
            return true;
        }
        // Moves the whole tree from the root to the receiver, replacing only entries that still
        // hold the old binding.
        Binding next = new(session, receiver, root, true);
        HashSet<Fsm> seen = new(ReferenceComparer<Fsm>.Instance);
        ReconcileTree(root, binding, next, seen);
        guard = 0;
        // Also updates the host chain from fsm up to root, in case ReconcileTree did not reach
        // those nodes through the sub-FSM lists.
        for (Fsm? cursor = fsm; cursor != null && guard++ < 64; cursor = cursor.Host)
        {
            if (owners.TryGetValue(cursor, out Binding? oldBinding) && ReferenceEquals(oldBinding, binding))
            {
                owners.Remove(cursor);
                owners.Add(cursor, next);
            }
            if (ReferenceEquals(cursor, root)) break;
        }
        reason = "scene-receiver-reconciled";
        return true;
    }
    internal static void FromInteraction(LocalSession session, PlayerSlot player, Fsm? fsm)
    {
        // A claim needs a bound session, a current player, interaction routing bound to this
        // player for this fsm, and a scene binding made by this session.
        if (!session.Bound || !session.IsCurrent(player)
            || !ReferenceEquals(session.InteractionRouting.BoundFor(fsm), player)
            || !owners.TryGetValue(fsm, out Binding? binding)
            || !binding.Scene || !ReferenceEquals(binding.Session, session))
            return;
        // Already owned by this player with an unchanged identity, so there is nothing to move.
        if (ReferenceEquals(binding.Player, player) && binding.Identity.Current)
            return;
        Fsm? root = binding.Root;
        bool rooted = false;
        int guard = 0;
        for (Fsm? cursor = fsm; cursor != null && guard++ < 64; cursor = cursor.Host)
        {
            if (ReferenceEquals(cursor, root)) { rooted = true; break; }
        }
        if (!rooted || root == null || !owners.TryGetValue(root, out Binding? rootBinding) || !ReferenceEquals(rootBinding, binding))
            return;
        Binding next = new(session, player, root, true);
        HashSet<Fsm> seen = new(ReferenceComparer<Fsm>.Instance);
        ReconcileTree(root, binding, next, seen);
        guard = 0;
        for (Fsm? cursor = fsm; cursor != null && guard++ < 64; cursor = cursor.Host)
        {
            if (owners.TryGetValue(cursor, out Binding? oldBinding) && ReferenceEquals(oldBinding, binding))
            {
                owners.Remove(cursor);
                owners.Add(cursor, next);
            }
            if (ReferenceEquals(cursor, root)) break;
        }
        session.Trace?.Record("interaction-fsm", "scene claim root=" + Id(root) + " fsm=" + Id(fsm)
            + " old=" + binding.Stamp + " next=" + next.Stamp + " requestVersion=" + session.InteractionRouting.Version, player.Index + 1);
    }
    static void ReconcileTree(Fsm fsm, Binding old, Binding next, HashSet<Fsm> seen)
    {
        // The seen set stops cycles. A child that holds its own separate binding, along with its
        // subtree, is left untouched, and only children whose Host is this fsm are followed.
        if (!seen.Add(fsm) || !owners.TryGetValue(fsm, out Binding? binding) || !ReferenceEquals(binding, old)) return;
        owners.Remove(fsm);
        owners.Add(fsm, next);
        List<Fsm>? children = Children.Get(fsm);
        if (children is null) return;
        foreach (Fsm? child in children)
            if (child is not null && ReferenceEquals(child.Host, fsm)) ReconcileTree(child, old, next, seen);
    }
    /// <summary>
    /// The fsm's own binding is always replaced. Children that are already bound keep their
    /// binding, and unbound descendants take the binding of their nearest bound ancestor.
    /// </summary>
    static void Register(Fsm fsm, Binding binding)
    {
        if (fsm is null) return;
        owners.Remove(fsm);
        owners.Add(fsm, binding);
        List<Fsm>? children = Children.Get(fsm);
        if (children is null || children.Count == 0) return;
        HashSet<Fsm> seen = new(ReferenceComparer<Fsm>.Instance) { fsm };
        RegisterChildren(fsm, binding, seen);
    }
    static void RegisterChildren(Fsm parent, Binding binding, HashSet<Fsm> seen)
    {
        List<Fsm>? children = Children.Get(parent);
        if (children is null) return;
        foreach (Fsm child in children)
        {
            if (child is null || !ReferenceEquals(child.Host, parent) || !seen.Add(child)) continue;
            Binding childBinding = binding;
            if (!owners.TryGetValue(child, out Binding? inherited))
            {
                childBinding = binding;
                owners.Add(child, binding);
            }
            else childBinding = inherited;
            RegisterChildren(child, childBinding, seen);
        }
    }
    internal static void Inherit(LocalSession session, Fsm child, Fsm host)
    {
        // The child takes the host's binding only when the host is bound in this session and the
        // child has no binding yet.
        if (host is null || !owners.TryGetValue(host, out Binding? b) || !ReferenceEquals(b.Session, session)) return;
        if (owners.TryGetValue(child, out _)) return;
        owners.Add(child, b);
    }
    /// <summary>
    /// Returns true for any bound fsm, even a stale one or one from another session; in those cases
    /// player stays null, which separates "bound but not current" from "unbound".
    /// </summary>
    internal static bool TryOwner(LocalSession session, Fsm? fsm, out PlayerSlot player)
    {
        player = null!;
        if (fsm is null || !owners.TryGetValue(fsm, out Binding? b)) return false;
        if (ReferenceEquals(session, b.Session) && b.Identity.Current) player = b.Player;
        return true;
    }
}
readonly struct ActorPreparation
{
    readonly LocalSession session;
    readonly PlayerSlot player;
    readonly ActorHandle handle;
    readonly HeroController hero;
    readonly PlayerData data;
    internal ActorPreparation(LocalSession session, PlayerSlot player)
    {
        this.session = session;
        this.player = player;
        handle = player.Handle;
        hero = player.Hero!;
        data = player.Data!;
    }
    /// <summary>
    /// Current only while the slot keeps the same handle, hero and data instances and the session
    /// still counts it as current.
    /// </summary>
    internal bool Current => session is not null && player.Handle == handle
        && ReferenceEquals(player.Hero, hero) && ReferenceEquals(player.Data, data) && session.IsCurrent(player);
    internal void Require()
    {
        // Beyond Current, this requires the session to be active, the slot to be requested and
        // ready, the context to sit on this player outside target selection, native state to be
        // current, and no action cleanup to be running. Otherwise it throws.
        if (!Current || !ReferenceEquals(LocalSession.Active, session) || !player.Requested || !player.Ready
            || !ReferenceEquals(session.Context.Current, player) || session.Context.IsTargetSelection || !session.NativeStateCurrent
            || session.ActionCleanup.IsActive(player))
            throw new InvalidOperationException("La preparación de esta Hornet se interrumpió porque cambió su cuerpo o contexto, o ya se estaban cancelando sus acciones.");
    }
    /// <summary>
    /// Checks again after cancelling, so a body or context change caused by the cancellation itself
    /// is reported.
    /// </summary>
    internal void CancelActions(bool preserveDamage = false) { Require(); session.CancelOwnedActions(player, preserveDamage); Require(); }
    internal void StopCoroutines() { Require(); hero.StopAllCoroutines(); Require(); }
}
readonly struct ActorDamageState
{
    readonly LocalSession session;
    readonly PlayerSlot player;
    readonly ActorHandle handle;
    readonly HeroController hero;
    readonly PlayerData data;
    readonly GlobalEnums.DamageMode mode;
    readonly bool invincible;
    internal ActorDamageState(LocalSession session, PlayerSlot player)
    {
        this.session = session;
        this.player = player;
        handle = player.Handle;
        hero = player.Hero!;
        data = player.Data!;
        mode = hero.damageMode;
        invincible = data.isInvincible;
    }
    internal void Restore()
    {
        // Restores only for the same identity, and only while the hero is at FULL_DAMAGE and not
        // invincible, so damage settings that something else changed in the meantime are kept.
        if (player.Handle != handle || !ReferenceEquals(player.Hero, hero) || !ReferenceEquals(player.Data, data)
            || !session.IsCurrent(player) || hero.damageMode != GlobalEnums.DamageMode.FULL_DAMAGE || data.isInvincible)
            return;
        hero.damageMode = mode;
        data.isInvincible = invincible;
    }
}
