/*
 * Tracks join, leave and connection changes for eight player slots and shows them one at a time as
 * timed notices that fade in and out. It also times a one-shot rescue hint for a single actor.
 * Observe is called per slot with occupancy, readiness and attachment, and keeps at most one
 * pending notice per slot. A later change to that slot overwrites the notice's kind but keeps its
 * place in the queue. Advance ages the notice on screen and then promotes the oldest pending slot.
 * RescueHintEpisode works the same way: its Observe decides when the hint appears and its Present
 * runs the display clock.
 */
namespace Cyrorix.Silksong.Core;

internal readonly struct PartyNotice
{
    internal readonly int Slot;
    internal readonly PartyNoticeKind Kind;

    internal PartyNotice(int slot, PartyNoticeKind kind)
    {
        Slot = slot;
        Kind = kind;
    }
}

internal sealed class PartyNotices
{
    private readonly bool[] requested = new bool[8];
    private readonly bool[] announced = new bool[8];
    private readonly bool[] connected = new bool[8];
    private readonly bool[] pending = new bool[8];
    private readonly PartyNoticeKind[] kinds = new PartyNoticeKind[8];
    private readonly ulong[] order = new ulong[8];
    private ulong sequence;
    private PartyNotice current;
    private bool active;
    private double elapsed;

    internal const double Duration = 3.0;
    internal bool Active => active;
    internal PartyNotice Current => current;
    /// <summary>
    /// Fades in over the first 0.15 s and out over the last 0.35 s. For example, elapsed 0.075
    /// gives 0.5, and elapsed 2.825 gives (3 - 2.825) / 0.35 = 0.5.
    /// </summary>
    internal double Opacity => !active ? 0.0 : System.Math.Min(1.0,
        System.Math.Min(elapsed / 0.15, (Duration - elapsed) / 0.35));
    internal int Pending
    {
        get
        {
            var value = 0;
            for (var i = 0; i < 8; i++) if (pending[i]) value++;
            return value;
        }
    }

    /// <summary>
    /// Slot 0 never gets a Joined or Left notice, but once announced it still gets Reconnected and
    /// Disconnected notices through the last branch.
    /// </summary>
    internal void Observe(int slot, bool occupied, bool ready, bool attached)
    {
        if ((uint)slot >= 8) throw new System.ArgumentOutOfRangeException(nameof(slot));
        if (!occupied)
        {
            // A Left notice needs the slot to have been announced. A slot that empties before
            // becoming ready instead drops whatever notice is still pending for it.
            if (requested[slot] && announced[slot] && slot != 0)
                Queue(slot, PartyNoticeKind.Left);
            else if (requested[slot] && !announced[slot]) pending[slot] = false;
            requested[slot] = announced[slot] = false;
            connected[slot] = attached;
            return;
        }
        // The first occupied observation records attachment as the baseline, so it raises no
        // change notice by itself.
        if (!requested[slot]) { requested[slot] = true; announced[slot] = false; connected[slot] = attached; }
        if (!announced[slot] && ready)
        {
            announced[slot] = true;
            connected[slot] = attached;
            if (slot != 0)
            {
                Queue(slot, attached ? PartyNoticeKind.Joined : PartyNoticeKind.Disconnected);
                return;
            }
        }
        else if (announced[slot] && attached != connected[slot])
        {
            connected[slot] = attached;
            Queue(slot, attached ? PartyNoticeKind.Reconnected : PartyNoticeKind.Disconnected);
        }
    }

    private void Queue(int slot, PartyNoticeKind kind)
    {
        // A newer notice for the slot now on screen cuts the current one short, so the slot's
        // latest state replaces it.
        if (active && current.Slot == slot) { active = false; elapsed = 0.0; }
        kinds[slot] = kind;
        // Only the first queued notice takes a new sequence number. If slot 3 queues Joined at
        // sequence 5 and then Disconnected, it still sorts at 5 but shows Disconnected.
        if (!pending[slot]) order[slot] = ++sequence;
        pending[slot] = true;
    }

    internal void Advance(double delta, bool visible)
    {
        // While hidden, or when the delta is invalid, neither the timer nor the queue moves.
        if (!visible || !PartyMath.Finite(delta) || delta < 0.0) return;
        if (active)
        {
            // Each step is capped at 0.25 s, so one long frame cannot use up most of the 3 s
            // notice.
            elapsed += System.Math.Min(0.25, delta);
            if (elapsed >= Duration) { active = false; elapsed = 0.0; }
        }
        if (active) return;
        var selected = -1;
        var age = ulong.MaxValue;
        // Picks the smallest order value. Sequence numbers only grow, so the oldest pending slot
        // wins without ties.
        for (var i = 0; i < 8; i++)
        {
            if (!pending[i] || order[i] >= age) continue;
            age = order[i]; selected = i;
        }
        if (selected < 0) return;
        current = new PartyNotice(selected, kinds[selected]);
        pending[selected] = false;
        active = true;
        elapsed = 0.0;
    }

    /// <summary>
    /// Unlike Dismiss, this also forgets which slots were seen, so the next Observe treats current
    /// occupants as new and announces them again.
    /// </summary>
    internal void Clear()
    {
        System.Array.Clear(requested, 0, requested.Length);
        System.Array.Clear(announced, 0, announced.Length);
        System.Array.Clear(connected, 0, connected.Length);
        System.Array.Clear(pending, 0, pending.Length);
        System.Array.Clear(order, 0, order.Length);
        active = false;
        current = default;
        elapsed = 0.0;
        sequence = 0;
    }

    /// <summary>
    /// Drops the queue and the shown notice but keeps slot tracking, so present players are not
    /// announced again.
    /// </summary>
    internal void Dismiss()
    {
        System.Array.Clear(pending, 0, pending.Length);
        active = false;
        elapsed = 0.0;
    }
}

internal sealed class RescueHintEpisode
{
    private ActorHandle actor;
    private double away;
    private double home;
    private double shown;
    private bool fired;
    internal bool Active { get; private set; }
    internal double Opacity => !Active ? 0.0 : System.Math.Min(1.0,
        System.Math.Min(shown / 0.15, (5.0 - shown) / 0.35));

    /// <summary>
    /// The hint shows once after 1.25 s of continuous eligible time outside. It re-arms only after
    /// 1.5 s spent back inside. Becoming ineligible restarts the outside count without re-arming. A
    /// different handle clears everything.
    /// </summary>
    internal void Observe(ActorHandle handle, bool outside, bool eligible, bool visible, double delta)
    {
        if (handle != actor) { Clear(); actor = handle; }
        if (!visible || !PartyMath.Finite(delta) || delta < 0.0) return;
        delta = System.Math.Min(0.25, delta);
        if (!outside) { away = 0.0; Active = false; home += delta; if (home >= 1.5) { fired = false; shown = 0.0; } return; }
        home = 0.0;
        if (!eligible) { away = 0.0; Active = false; return; }
        away += delta;
        if (fired || away < 1.25) return;
        Active = true; fired = true; shown = 0.0;
    }

    /// <summary>
    /// Runs the 5 s display separately from Observe, so the hint keeps counting down even after the
    /// actor returns home.
    /// </summary>
    internal void Present(double delta)
    {
        if (!Active || !PartyMath.Finite(delta) || delta < 0.0) return;
        shown += System.Math.Min(0.25, delta);
        if (shown >= 5.0) Active = false;
    }

    internal void Clear()
    {
        actor = default;
        away = home = shown = 0.0;
        fired = Active = false;
    }
}
