/*
 * Switches the game's single-player globals to one local player for the length of a scope, then
 * puts them back. These globals are the hero, the player data, the manager's and input handler's
 * copies of both, and the per-hero input, control, cancellable, tool, charge, talk and reaction
 * state. Enter saves the live pointers in a Frame on a fixed stack, captures the outgoing player's
 * state, routes world data through the primary slot, points every global at the new slot and
 * applies its state. Disposing the returned Lease runs Exit, which captures again and restores the
 * frame. Scopes open and close on the constructing thread in strict reverse order.
 */
using System;
using System.Threading;
using HutongGames.PlayMaker;

namespace Cyrorix.Silksong.Native;

internal sealed class NativeContext
{
    /// <summary>
    /// Accessors for game fields named by string; Capture, Apply, RestoreOwner and Exit read and
    /// write them together as one player's state.
    /// </summary>
    private static readonly FieldAccess.StaticField<PlayerData> DataInstance =
        FieldAccess.Static<PlayerData>(typeof(PlayerData), "_instance");
    private static readonly FieldAccess.StaticField<HeroController> Hero =
        FieldAccess.Static<HeroController>(typeof(HeroController), "_instance");
    private static readonly FieldAccess.InstanceField<GameManager, HeroController> GameHero =
        FieldAccess.Instance<GameManager, HeroController>("<hero_ctrl>k__BackingField");
    private static readonly FieldAccess.InstanceField<InputHandler, HeroController> InputHero =
        FieldAccess.Instance<InputHandler, HeroController>("heroCtrl");
    private static readonly FieldAccess.InstanceField<InputHandler, PlayerData> InputData =
        FieldAccess.Instance<InputHandler, PlayerData>("playerData");
    private static readonly FieldAccess.InstanceField<InputHandler, float[]> InputQueue =
        FieldAccess.Instance<InputHandler, float[]>("buttonQueueTimers");
    private static readonly FieldAccess.InstanceField<InputHandler, bool> Pause =
        FieldAccess.Instance<InputHandler, bool>("<PauseAllowed>k__BackingField");
    private static readonly FieldAccess.StaticField<int> Control =
        FieldAccess.Static<int>(typeof(HeroController), "<ControlVersion>k__BackingField");
    private static readonly FieldAccess.StaticField<UniqueList<ICancellable>> Cancellables =
        FieldAccess.Static<UniqueList<ICancellable>>(typeof(HeroUtility), "cancellables");
    private static readonly FieldAccess.StaticField<HeroChargeEffects> Charge =
        FieldAccess.Static<HeroChargeEffects>(typeof(ManagerSingleton<HeroChargeEffects>), "<UnsafeInstance>k__BackingField");
    private static readonly FieldAccess.StaticField<HeroTalkAnimation> Talk =
        FieldAccess.Static<HeroTalkAnimation>(typeof(HeroTalkAnimation), "_instance");
    private static readonly FieldAccess.StaticField<CollectableItemHeroReaction> Reaction =
        FieldAccess.Static<CollectableItemHeroReaction>(typeof(CollectableItemHeroReaction), "_instance");
    private static readonly FieldAccess.StaticField<UnityEngine.Vector2> ReactionOffset =
        FieldAccess.Static<UnityEngine.Vector2>(typeof(CollectableItemHeroReaction), "<NextEffectOffset>k__BackingField");
    private static readonly FieldAccess.StaticField<RandomAudioClipTable> TalkAudio =
        FieldAccess.Static<RandomAudioClipTable>(typeof(HeroTalkAnimation), "overrideTalkAudioTable");
    private static readonly FieldAccess.StaticField<int> TalkOverride =
        FieldAccess.Static<int>(typeof(HeroTalkAnimation), "talkOverrideID");
    private static readonly FieldAccess.InstanceField<GameManager, int> QueuedBlue =
        FieldAccess.Instance<GameManager, int>("queuedBlueHealth");

    /// <summary>
    /// Handle returned by Enter. A default Lease has a null owner, so disposing it does nothing,
    /// and Enter returns one whenever it opens no scope. The level and serial let Exit ignore a
    /// repeated Dispose or a lease whose frame was already popped.
    /// </summary>
    internal readonly struct Lease : IDisposable
    {
        private readonly NativeContext owner;
        private readonly int level;
        private readonly long id;

        internal Lease(NativeContext owner, int level, long id)
        {
            this.owner = owner;
            this.level = level;
            this.id = id;
        }

        public void Dispose() => owner?.Exit(level, id);
    }

    /// <summary>
    /// What Enter saw before it switched: the six pointers, the slot and selection flag to return
    /// to, identity checks for the owner and primary slots, the active session, and a serial unique
    /// to each pushed frame.
    /// </summary>
    private struct Frame
    {
        internal PlayerSlot Previous;
        internal PlayerSlot Owner;
        internal bool Selection;
        internal HeroController Hero;
        internal HeroController GameHero;
        internal HeroController InputHero;
        internal PlayerData Data;
        internal PlayerData GameData;
        internal PlayerData InputData;
        internal ActorPreparation Actor;
        internal ActorPreparation PrimaryActor;
        internal LocalSession ActiveSession;
        internal long Serial;
    }

    private readonly LocalSession session;
    /// <summary>
    /// The thread that built the context is the only one allowed to enter or exit scopes.
    /// </summary>
    private readonly int thread = Thread.CurrentThread.ManagedThreadId;
    /// <summary>
    /// Fixed capacity of 64 nested scopes; Enter throws rather than growing it.
    /// </summary>
    private readonly Frame[] frames = new Frame[64];
    private int depth;
    /// <summary>
    /// Only ever incremented, so a stale lease whose level was reused by a newer frame no longer
    /// matches that frame's serial.
    /// </summary>
    private long serial;

    internal PlayerSlot Current { get; private set; }
    internal bool IsTargetSelection { get; private set; }
    internal bool IsOwnerThread => Thread.CurrentThread.ManagedThreadId == thread;
    /// <summary>
    /// True only while the innermost frame belongs to Current, that slot's identity recorded at
    /// Enter still holds, and the same session is active as at Enter. Enter throws if a scope is
    /// open and this has gone false.
    /// </summary>
    internal bool CurrentIdentity => Current != null && depth > 0 &&
        ReferenceEquals(Current, frames[depth - 1].Owner) &&
        frames[depth - 1].Actor.Current &&
        ReferenceEquals(LocalSession.Active, frames[depth - 1].ActiveSession);

    internal NativeContext(LocalSession session) => this.session = session;

    /// <summary>
    /// Returns an inert Lease when slot is null, is not current in the session, or is already
    /// Current with the same selection flag. Throws off the owner thread, under another active
    /// session, when the open scope lost its identity, or at the depth or serial limit.
    /// </summary>
    internal Lease Enter(PlayerSlot slot, bool targetSelection = false)
    {
        if (slot == null) return default;
        if (!IsOwnerThread)
            throw new InvalidOperationException("Cyrorix actor context is main-thread only.");
        if (LocalSession.Active != null && !ReferenceEquals(LocalSession.Active, session))
            throw new InvalidOperationException("Cyrorix context belongs to a different session.");
        if (!session.IsCurrent(slot))
            return default;
        if (Current != null && !CurrentIdentity)
            throw new InvalidOperationException("Cyrorix actor context no longer owns its body.");
        // Re-entering the same player opens no frame and repairs the live pointers in place. A mix
        // of current players' objects resets all six to this slot. If they already point here but
        // input, cancellables or animation belong to another current player, only the per-player
        // state is reapplied.
        if (ReferenceEquals(Current, slot) && IsTargetSelection == targetSelection)
        {
            var snapshot = new Frame {
                ActiveSession = LocalSession.Active, Hero = Hero.Get(),
                GameHero = GameHero.Get(session.Manager), InputHero = InputHero.Get(session.Input),
                Data = DataInstance.Get(), GameData = session.Manager.playerData,
                InputData = InputData.Get(session.Input)
            };
            if (KnownForeignSnapshot(snapshot, slot)) RestoreOwner(slot);
            else if (ReferenceEquals(LocalSession.Active, session) &&
                OwnerPointersMatch(slot) &&
                (ForeignInput(slot, session.Input.inputActions, InputQueue.Get(session.Input)) ||
                 ForeignCancellables(slot, Cancellables.Get()) ||
                 ForeignAnimation(slot, Talk.Get(), Reaction.Get())))
                Apply(slot);
            // Charge effects are repaired separately because neither check above looks at them.
            if (ReferenceEquals(LocalSession.Active, session) && OwnerPointersMatch(slot))
                RepairForeignCharge(slot);
            return default;
        }
        if (depth >= frames.Length)
            throw new InvalidOperationException("Cyrorix nested actor limit exceeded.");
        if (serial == long.MaxValue)
            throw new InvalidOperationException("Cyrorix actor context token exhausted.");
        // Saves the live pointers before anything changes so Exit can put them back; Actor and
        // PrimaryActor let Exit test whether those slots were replaced while the scope was open.
        var next = new Frame {
            ActiveSession = LocalSession.Active,
            Owner = slot,
            Actor = new ActorPreparation(session, slot),
            PrimaryActor = new ActorPreparation(session, session.Primary),
            Previous = Current,
            Selection = IsTargetSelection,
            Hero = Hero.Get(),
            GameHero = GameHero.Get(session.Manager),
            InputHero = InputHero.Get(session.Input),
            Data = PlayerData.instance,
            GameData = session.Manager.playerData,
            InputData = InputData.Get(session.Input)
        };
        next.Serial = ++serial;
        // Stores the outgoing player's state into its own slot before the globals are overwritten;
        // with no scope open, the outgoing player is the primary.
        Capture(Current ?? session.Primary);
        // World state travels through the primary slot's data. A non-primary player leaving copies
        // its world part into the primary, and a non-primary player entering gets the primary's
        // copy. For P2 to P3 that is P2 into P1, then P1 into P3; for P1 to P2 only the second
        // copy runs.
        if (Current != null && Current.Index != 0)
            PlayerDataPartition.CopyWorld(Current.Data, session.Primary.Data);
        if (slot.Index != 0) PlayerDataPartition.CopyWorld(session.Primary.Data, slot.Data);
        Hero.Set(slot.Hero);
        GameHero.Set(session.Manager, slot.Hero);
        InputHero.Set(session.Input, slot.Hero);
        PlayerData.instance = slot.Data;
        session.Manager.playerData = slot.Data;
        InputData.Set(session.Input, slot.Data);
        // The frame is pushed and Current set before Apply, so if Apply throws, disposing the
        // lease finds this level with this serial and unwinds it normally.
        int level = depth;
        frames[depth++] = next;
        Current = slot;
        IsTargetSelection = targetSelection;
        var lease = new Lease(this, level, next.Serial);
        try
        {
            Apply(slot);
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// True only when the handler's actions or button queue differ from p's and are the exact
    /// object held by another slot. Objects owned by no slot are not foreign, and other slots need
    /// not be current here, unlike the two checks below.
    /// </summary>
    private bool ForeignInput(PlayerSlot p, HeroActions actions, float[] queue)
    {
        bool action = !ReferenceEquals(actions, p.Actions);
        bool buffer = !ReferenceEquals(queue, p.Queue);
        if (!action && !buffer) return false;
        foreach (var other in session.Slots)
        {
            if (other == null || ReferenceEquals(other, p)) continue;
            if ((action && actions != null && ReferenceEquals(other.Actions, actions)) ||
                (buffer && queue != null && ReferenceEquals(other.Queue, queue)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when the global cancellable list is not p's and is another current slot's; a null list
    /// or one owned by no slot is left alone.
    /// </summary>
    internal bool ForeignCancellables(PlayerSlot p, UniqueList<ICancellable> list)
    {
        if (list == null || ReferenceEquals(list, p.Cancellables)) return false;
        foreach (var other in session.Slots)
            if (other != null && !ReferenceEquals(other, p) && session.IsCurrent(other) &&
                ReferenceEquals(list, other.Cancellables)) return true;
        return false;
    }

    /// <summary>
    /// Same rule for the talk animation and item reaction: a null object, or one no other current
    /// slot owns, is not foreign.
    /// </summary>
    private bool ForeignAnimation(
        PlayerSlot p,
        HeroTalkAnimation talk,
        CollectableItemHeroReaction reaction)
    {
        bool talkDelegate = talk != null && !ReferenceEquals(talk, p.Talk);
        bool reactionDelegate = reaction != null && !ReferenceEquals(reaction, p.Reaction);
        if (!talkDelegate && !reactionDelegate) return false;
        foreach (var other in session.Slots)
        {
            if (other == null || ReferenceEquals(other, p) || !session.IsCurrent(other)) continue;
            if ((talkDelegate && ReferenceEquals(talk, other.Talk)) ||
                (reactionDelegate && ReferenceEquals(reaction, other.Reaction)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Replaces the global charge effects with p's only when they are another current player's;
    /// null on either side or an unowned object leaves them untouched.
    /// </summary>
    private void RepairForeignCharge(PlayerSlot p)
    {
        var current = Charge.Get();
        if (current == null || p.Charge == null || ReferenceEquals(current, p.Charge)) return;
        foreach (var other in session.Slots)
            if (other != null && !ReferenceEquals(other, p) && session.IsCurrent(other) &&
                ReferenceEquals(current, other.Charge))
            {
                Charge.Set(p.Charge);
                return;
            }
    }

    /// <summary>
    /// Saves the live per-player globals into p. It does nothing unless p is current and all six
    /// pointers already point at p, so a slot is not filled from another player's globals.
    /// </summary>
    private void Capture(PlayerSlot p, bool repairInput = false)
    {
        var input = session.Input;
        if (!session.IsCurrent(p) || !OwnerPointersMatch(p)) return;
        if (repairInput && ReferenceEquals(LocalSession.Active, session))
            RepairForeignCharge(p);
        var actions = input.inputActions;
        var queue = InputQueue.Get(input);
        var cancellables = Cancellables.Get();
        var talk = Talk.Get();
        var reaction = Reaction.Get();
        // If any input, cancellable or animation object belongs to another player, capturing would
        // store that player's objects in p, so it is skipped. With repairInput, the globals are
        // reset to p's state instead.
        if (ForeignInput(p, actions, queue) || ForeignCancellables(p, cancellables) ||
            ForeignAnimation(p, talk, reaction)) {
            if (repairInput) Apply(p);
            return;
        }
        p.NativeController = input.gameController;
        p.AcceptingInput = input.acceptingInput;
        p.ForceDreamRepress = input.ForceDreamNailRePress;
        p.PauseAllowed = Pause.Get(input);
        p.Actions = actions;
        p.Queue = queue;
        p.ControlVersion = Control.Get();
        p.BoxInactive = HeroBox.Inactive;
        p.Cancellables = cancellables;
        p.Tools.Capture(session.ToolManager);
        p.Tools.CaptureBottle();
        p.Talk = talk;
        p.Reaction = reaction;
        p.ReactionOffset = ReactionOffset.Get();
        p.TalkAudio = TalkAudio.Get();
        p.TalkOverride = TalkOverride.Get();
        p.QueuedBlueHealth = QueuedBlue.Get(session.Manager);
        session.Bounces?.Capture(p);
    }

    /// <summary>
    /// Adopts the input handler's button queue as the primary slot's. This happens only with no
    /// scope open and every pointer, including the hero's own player data, already at the primary.
    /// </summary>
    internal void InitialisePrimaryInput()
    {
        AssertOutside();
        var primary = session.Primary;
        var input = session.Input;
        var hero = primary.Hero;
        var data = primary.Data;
        if (!session.IsCurrent(primary) || !ReferenceEquals(Hero.Get(), hero) ||
            !ReferenceEquals(GameHero.Get(session.Manager), hero) ||
            !ReferenceEquals(InputHero.Get(input), hero) || !ReferenceEquals(hero.playerData, data) ||
            !ReferenceEquals(DataInstance.Get(), data) || !ReferenceEquals(session.Manager.playerData, data))
            return;
        var queue = InputQueue.Get(input);
        // Array.Resize makes a zero-filled array from null and truncates or zero-pads an existing
        // one, so the queue ends at exactly ButtonQueueLength entries.
        if (queue == null || queue.Length != PlayerSlot.ButtonQueueLength)
        {
            Array.Resize(ref queue, PlayerSlot.ButtonQueueLength);
            InputQueue.Set(input, queue);
        }
        primary.Queue = queue;
        if (!ReferenceEquals(InputData.Get(input), data)) InputData.Set(input, data);
        RefreshPrimaryInput();
    }

    /// <summary>
    /// Writes p's input state into the shared input handler; a longer queue is truncated first,
    /// while a shorter one is kept as is.
    /// </summary>
    private void ApplyInput(PlayerSlot p)
    {
        if (p.Queue.Length > PlayerSlot.ButtonQueueLength)
            Array.Resize(ref p.Queue, PlayerSlot.ButtonQueueLength);
        var input = session.Input;
        // The primary slot gets back the controller captured from the handler; other players get
        // their own Device.
        input.gameController = p.Index == 0 ? p.NativeController : p.Device;
        input.acceptingInput = p.AcceptingInput;
        input.ForceDreamNailRePress = p.ForceDreamRepress;
        Pause.Set(input, p.PauseAllowed);
        input.inputActions = p.Actions;
        InputQueue.Set(input, p.Queue);
    }

    /// <summary>
    /// Counterpart of Capture: writes back everything Capture saves, plus p's charge effects and
    /// performance state, which Capture does not read.
    /// </summary>
    private void Apply(PlayerSlot p)
    {
        ApplyInput(p);
        Control.Set(p.ControlVersion);
        HeroBox.Inactive = p.BoxInactive;
        Cancellables.Set(p.Cancellables);
        p.Tools.Apply(session.ToolManager);
        p.Tools.ApplyBottle();
        Charge.Set(p.Charge);
        Talk.Set(p.Talk);
        Reaction.Set(p.Reaction);
        ReactionOffset.Set(p.ReactionOffset);
        TalkAudio.Set(p.TalkAudio);
        TalkOverride.Set(p.TalkOverride);
        QueuedBlue.Set(session.Manager, p.QueuedBlueHealth);
        session.Bounces?.Apply(p);
        session.Performances?.Apply(p);
    }

    /// <summary>
    /// True when f holds a mix of current players' objects that is not wholly expected's, so
    /// resetting to expected is sound. Each of the six pointers sets one bit when it matches any
    /// current slot's hero or data, and only all six (63) count. Hero from P2 and the rest from P1
    /// gives 1 + 2+4+8+16+32 = 63, true; an unowned hero leaves bit 1 clear, false.
    /// </summary>
    private bool KnownForeignSnapshot(Frame f, PlayerSlot expected)
    {
        // Repairs only within this session while it is still the active one.
        if (!ReferenceEquals(f.ActiveSession, session) ||
            !ReferenceEquals(LocalSession.Active, session)) return false;
        // Already wholly expected's, so there is nothing foreign to repair.
        if (ReferenceEquals(f.Hero, expected.Hero) &&
            ReferenceEquals(f.GameHero, expected.Hero) &&
            ReferenceEquals(f.InputHero, expected.Hero) &&
            ReferenceEquals(f.Data, expected.Data) &&
            ReferenceEquals(f.GameData, expected.Data) &&
            ReferenceEquals(f.InputData, expected.Data)) return false;
        int known = 0;
        foreach (var candidate in session.Slots)
        {
            if (candidate == null || !session.IsCurrent(candidate)) continue;
            if (candidate.Hero != null)
            {
                if (ReferenceEquals(f.Hero, candidate.Hero)) known |= 1;
                if (ReferenceEquals(f.GameHero, candidate.Hero)) known |= 2;
                if (ReferenceEquals(f.InputHero, candidate.Hero)) known |= 4;
            }
            if (candidate.Data != null)
            {
                if (ReferenceEquals(f.Data, candidate.Data)) known |= 8;
                if (ReferenceEquals(f.GameData, candidate.Data)) known |= 16;
                if (ReferenceEquals(f.InputData, candidate.Data)) known |= 32;
            }
        }
        return known == 63;
    }

    /// <summary>
    /// Points all six globals at p, then applies p's per-player state.
    /// </summary>
    private void RestoreOwner(PlayerSlot p)
    {
        Hero.Set(p.Hero);
        GameHero.Set(session.Manager, p.Hero);
        InputHero.Set(session.Input, p.Hero);
        PlayerData.instance = p.Data;
        session.Manager.playerData = p.Data;
        InputData.Set(session.Input, p.Data);
        Apply(p);
    }

    /// <summary>
    /// Closes the scope at level if its serial still matches. A stale or repeated dispose is
    /// ignored, and closing a scope that is not innermost throws.
    /// </summary>
    private void Exit(int level, long id)
    {
        if (!IsOwnerThread)
            throw new InvalidOperationException("Cyrorix actor context is main-thread only.");
        if (level >= depth || frames[level].Serial != id) return;
        if (level != depth - 1)
            throw new InvalidOperationException("Cyrorix scopes must close in reverse order.");
        var f = frames[--depth];
        frames[depth] = default;
        // If the active session changed, only Current and the selection flag unwind and the game
        // pointers stay as they are. The exception is a session that became null while the scope's
        // session, owner identity and primary are intact and all six pointers still point at the
        // owner; the full restore below then runs.
        if (!ReferenceEquals(LocalSession.Active, f.ActiveSession) &&
            (LocalSession.Active != null || !ReferenceEquals(f.ActiveSession, session) ||
             !f.Actor.Current || !session.IsCurrent(session.Primary) ||
             !ReferenceEquals(Hero.Get(), f.Owner.Hero) ||
             !ReferenceEquals(GameHero.Get(session.Manager), f.Owner.Hero) ||
             !ReferenceEquals(InputHero.Get(session.Input), f.Owner.Hero) ||
             !ReferenceEquals(DataInstance.Get(), f.Owner.Data) ||
             !ReferenceEquals(session.Manager.playerData, f.Owner.Data) ||
             !ReferenceEquals(InputData.Get(session.Input), f.Owner.Data)))
        {
            Current = f.Previous;
            IsTargetSelection = f.Selection;
            return;
        }
        // primary: the primary slot is unchanged since Enter. restore: the enclosing scope still
        // belongs to f.Previous with its identity intact. The world copies and reapplication below
        // depend on both.
        bool primary = f.PrimaryActor.Current;
        bool restore = f.Previous != null && depth > 0 &&
            ReferenceEquals(frames[depth - 1].Owner, f.Previous) &&
            frames[depth - 1].Actor.Current;
        try
        {
            // Saves the leaving player's state and pushes its world data back to the primary,
            // mirroring the copies Enter made.
            if (Current != null && ReferenceEquals(Current, f.Owner) && f.Actor.Current)
            {
                Capture(Current);
                if (Current.Index != 0 && primary)
                    PlayerDataPartition.CopyWorld(Current.Data, session.Primary.Data);
            }
            if (restore && primary && f.Previous.Index != 0)
                PlayerDataPartition.CopyWorld(session.Primary.Data, f.Previous.Data);
        }
        finally
        {
            // Runs even if capture or copying threw, so Current and the pointers always unwind.
            Current = f.Previous; IsTargetSelection = f.Selection;
            // Outermost scope whose primary slot was replaced since Enter: the saved pointers are
            // not restored. The globals are reset to the present primary only if it is current and
            // the session is unchanged.
            if (f.Previous == null && !primary)
            {
                var target = session.Primary;
                if (session.IsCurrent(target) && ReferenceEquals(LocalSession.Active, f.ActiveSession))
                    RestoreOwner(target);
            }
            else
            {
                var target = f.Previous ?? session.Primary;
                // Saved pointers that were a known mix of players are replaced by the target's.
                // Anything else is restored exactly as saved, and the returning player's state is
                // reapplied only when its identity checks held.
                if ((f.Previous == null ? primary : restore) && KnownForeignSnapshot(f, target))
                    RestoreOwner(target);
                else
                {
                    Hero.Set(f.Hero); GameHero.Set(session.Manager, f.GameHero);
                    InputHero.Set(session.Input, f.InputHero);
                    PlayerData.instance = f.Data; session.Manager.playerData = f.GameData;
                    InputData.Set(session.Input, f.InputData);
                    if (f.Previous == null ? primary : restore)
                        Apply(Current ?? session.Primary);
                }
            }
        }
    }

    /// <summary>
    /// Diagnostic text naming the slot that owns each live pointer, or null or unregistered.
    /// </summary>
    internal string InputSnapshot() =>
        "context=" + (Current == null ? "outside" : "P" + (Current.Index + 1)) +
        " depth=" + depth + " selection=" + IsTargetSelection.ToString() +
        " hero=" + amb(Hero.Get(), 0) + " managerHero=" + amb(GameHero.Get(session.Manager), 0) +
        " inputHero=" + amb(InputHero.Get(session.Input), 0) + " actions=" + amb(session.Input.inputActions, 2) +
        " data=" + amb(PlayerData.instance, 1) + " managerData=" + amb(session.Manager.playerData, 1) +
        " inputData=" + amb(InputData.Get(session.Input), 1);

    internal bool PrimaryPointersMatch() => OwnerPointersMatch(session.Primary);

    internal bool OwnerPointersMatch(PlayerSlot p)
    {
        var input = session.Input;
        return ReferenceEquals(Hero.Get(), p.Hero) && ReferenceEquals(GameHero.Get(session.Manager), p.Hero) &&
            ReferenceEquals(InputHero.Get(input), p.Hero) && ReferenceEquals(DataInstance.Get(), p.Data) &&
            ReferenceEquals(session.Manager.playerData, p.Data) && ReferenceEquals(InputData.Get(input), p.Data);
    }

    /// <summary>
    /// Runs at a stable room boundary with no scope open and the session bound, active and
    /// accepting work. It resets the globals to the primary when they hold a known mix of players
    /// and returns whether it did.
    /// </summary>
    internal bool TryRepairPrimaryAtBoundary(bool stableRoom)
    {
        if (!stableRoom || !IsOwnerThread || depth != 0 || Current != null ||
            !session.Bound || !session.AcceptsNewWork || !ReferenceEquals(LocalSession.Active, session))
            return false;
        var p = session.Primary;
        if (!p.Requested || !p.Ready || !session.IsCurrent(p)) return false;
        var snapshot = new Frame {
            ActiveSession = LocalSession.Active, Hero = Hero.Get(), GameHero = GameHero.Get(session.Manager),
            InputHero = InputHero.Get(session.Input), Data = DataInstance.Get(),
            GameData = session.Manager.playerData, InputData = InputData.Get(session.Input)
        };
        if (!KnownForeignSnapshot(snapshot, p)) return false;
        RestoreOwner(p);
        return true;
    }

    /// <summary>
    /// Only outside any scope, since inside one the globals belong to the entered player;
    /// repairInput makes Capture reapply the primary's state if it finds another player's objects.
    /// </summary>
    internal void RefreshPrimaryInput()
    {
        if (depth == 0) Capture(session.Primary, repairInput: true);
    }

    internal void AssertOutside()
    {
        if (depth != 0)
            throw new InvalidOperationException("Actor context escaped a callback.");
    }

    /// <summary>
    /// kind picks the slot member to compare: 0 hero, 1 player data, anything else input actions;
    /// the label is one-based.
    /// </summary>
    private string amb(object value, int kind)
    {
        if (value == null) return "null";
        foreach (var player in session.Slots)
        {
            if (ReferenceEquals(value, kind == 1 ? player.Data : kind == 0 ? player.Hero : player.Actions))
                return "P" + (player.Index + 1);
        }
        return "unregistered";
    }
}
