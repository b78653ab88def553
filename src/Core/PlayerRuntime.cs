/*
 * Holds game-thread bookkeeping: which player is currently acting, which slots gained a player,
 * and a recovery countdown. PlayerContextStack is a nested stack of actor handles. Enter pushes a
 * handle and returns a Lease whose Dispose pops it, and tokens enforce that leases close in
 * reverse order. PresenceEdges compares each slot's handle with the one stored on the previous
 * call and reports new arrivals as a bit mask. RecoveryClock counts down, then switches to seeking
 * a placement and signals an attempt every 0.2 s. Capture and Resume carry that progress across a
 * restart.
 */
namespace Cyrorix.Silksong.Core;

internal sealed class PlayerContextStack
{
    /// <summary>
    /// Captured on the constructing thread. Every later access from any other thread throws.
    /// </summary>
    private readonly int ownerThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
    private readonly ActorHandle[] players = new ActorHandle[64];
    private readonly long[] tokens = new long[64];
    private int depth;
    private long issued;

    internal int Depth => depth;
    internal ActorHandle? Current
    {
        get
        {
            CheckThread();
            return depth == 0 ? null : players[depth - 1];
        }
    }

    internal Lease Enter(ActorHandle actor)
    {
        CheckThread();
        // Rejects an empty session, generation 0, or a slot outside 0..7.
        if (actor.Session == System.Guid.Empty || actor.Generation == 0 || (uint)actor.Slot >= 8)
            throw new System.ArgumentException("Invalid actor handle.", nameof(actor));
        if (depth == players.Length) throw new System.InvalidOperationException("Context nesting limit exceeded.");
        if (issued == long.MaxValue) throw new System.InvalidOperationException("Context token exhausted.");
        var token = ++issued;
        players[depth] = actor;
        tokens[depth++] = token;
        return new Lease(this, token);
    }

    /// <summary>
    /// If the token is not on top but is deeper in the stack, this throws. If it is absent, because
    /// it was already popped, nothing happens, so disposing a lease twice is harmless.
    /// </summary>
    private void Exit(long token)
    {
        CheckThread();
        if (depth == 0) return;
        if (tokens[depth - 1] != token)
        {
            for (var i = 0; i < depth; ++i)
                if (tokens[i] == token)
                    throw new System.InvalidOperationException("Player contexts must close in reverse order.");
            return;
        }
        players[--depth] = default;
        tokens[depth] = 0;
    }

    private void CheckThread()
    {
        if (System.Threading.Thread.CurrentThread.ManagedThreadId != ownerThread)
            throw new System.InvalidOperationException("Unity player contexts belong to the game thread.");
    }

    internal readonly struct Lease : System.IDisposable
    {
        private readonly PlayerContextStack? owner;
        private readonly long token;
        internal Lease(PlayerContextStack owner, long token) { this.owner = owner; this.token = token; }
        /// <summary>
        /// A default Lease has a null owner, so disposing it does nothing.
        /// </summary>
        public void Dispose() => owner?.Exit(token);
    }
}

internal sealed class PresenceEdges
{
    private readonly IActorLifetime lifetime;
    private readonly ActorHandle[] previous;

    internal PresenceEdges(IActorLifetime lifetime)
    {
        this.lifetime = lifetime;
        previous = new ActorHandle[8];
    }

    /// <summary>
    /// Sets bit i when slot i holds a current handle that differs from the one stored last time. If
    /// slot 2 keeps the same handle, only the first call returns 4. A handle in the wrong slot, or
    /// one no longer current, clears the memory so its return counts as new.
    /// </summary>
    internal byte Update(ActorHandle[] current)
    {
        if (current.Length != 8) throw new System.ArgumentException("Expected eight slots.", nameof(current));
        byte entered = 0;
        for (var i = 0; i < 8; i++)
        {
            var handle = current[i];
            if (handle.Slot != i || !lifetime.IsCurrent(handle)) { previous[i] = default; continue; }
            if (previous[i] != handle) entered |= (byte)(1 << i);
            previous[i] = handle;
        }
        return entered;
    }
}

internal sealed class RecoveryClock
{
    internal double Remaining { get; private set; }
    internal bool Seeking { get; private set; }
    private double retry;
    private bool active;

    internal void Start(double seconds)
    {
        // A non-finite value falls back to 2 s; anything else is clamped to 0..60 s.
        Remaining = PartyMath.Finite(seconds) ? PartyMath.Clamp(seconds, 0.0, 60.0) : 2.0;
        Seeking = false;
        retry = 0.0;
        active = true;
    }

    internal Progress Capture() => new(Remaining, Seeking, retry);

    internal void Resume(Progress previous)
    {
        // Goes through Start, so the carried-over remaining time is clamped again.
        Start(previous.Remaining);
        Seeking = previous.Seeking;
        retry = previous.Retry;
    }

    /// <summary>
    /// After Start(0.15) with ticks of 0.1, the first tick leaves 0.05. The second reaches zero,
    /// sets Seeking and returns true because retry is 0. Retry then needs two more 0.1 ticks before
    /// the next true. When canPlace is false, retry still drains, so the next permitted tick can
    /// fire at once.
    /// </summary>
    internal bool Tick(double delta, bool advancing, bool canPlace = true)
    {
        if (!active || !advancing || !PartyMath.Finite(delta) || delta <= 0.0) return false;
        delta = PartyMath.Clamp(delta, 0.0, 0.1);
        Remaining = System.Math.Max(0.0, Remaining - delta);
        if (Remaining > 0.000001) return false;
        Remaining = 0.0;
        Seeking = true;
        retry = System.Math.Max(0.0, retry - delta);
        if (!canPlace || retry > 0.000001) return false;
        retry = 0.2;
        return true;
    }

    internal void Retry()
    {
        // Lets the very next tick signal a placement without waiting out the 0.2 s gap.
        if (active && Seeking) retry = 0.0;
    }

    internal void Reset()
    {
        active = false;
        Remaining = retry = 0.0;
        Seeking = false;
    }

    internal readonly struct Progress
    {
        internal readonly double Remaining;
        internal readonly double Retry;
        internal readonly bool Seeking;
        internal Progress(double remaining, bool seeking, double retry)
        {
            Remaining = remaining;
            Seeking = seeking;
            Retry = retry;
        }
    }
}
