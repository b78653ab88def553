/*
 * Runs a timed test across all connected players and logs every step. Start records the origin
 * scene. Each Tick drives Step, which waits up to 20 seconds for the room or the named destination
 * and for all players to be ready. It then fixes the party and tests one player per pass: an input
 * blocker added under another player's context, a protection lease and a brief teleport, each
 * checking that peers stay unchanged. After the last player it watches for 8 seconds, during which
 * Observe logs events, and Finish writes final state and hands the log to Save. Any session, room
 * or party change cancels the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// In-process composition probe for cross-player native systems. It starts only when at least two players
/// are connected. Every verified player executes each step, so one successful observation cannot hide a peer.
/// </summary>
internal sealed class PartyInteractionProbe
{
    /// <summary>
    /// Gives access to each hero's inputBlockers set, so the test can inspect its token directly.
    /// </summary>
    private static readonly FieldAccess.InstanceField<HeroController, HashSet<object>> Blockers =
        FieldAccess.Instance<HeroController, HashSet<object>>("inputBlockers");
    private readonly LocalSession s;
    private readonly PartyTestTools tools;
    private readonly List<string> log = new();
    private Participant[] party = Array.Empty<Participant>();
    /// <summary>
    /// origin is the scene at start and room the scene the run is bound to once armed; next indexes
    /// the party member tested next.
    /// </summary>
    private int origin, room, next, checks, failures, skipped, observations;
    private float deadline, resumeAt, startedAt;
    private bool armed, watching;
    private string id = "";
    private string destination = "";

    internal bool Active { get; private set; }
    /// <summary>
    /// Observations are accepted only after arming and are capped at 120 per run.
    /// </summary>
    internal bool Recording => Active && armed && observations < 120;
    internal string Status { get; private set; } = "";
    internal bool CanStart => !Active && tools.Available && s.Slots.Count(p => p.Requested && p.Connected) >= 2;
    internal Action<string, IReadOnlyList<string>> Save;

    /// <summary>
    /// Pairs a player with the identity captured at arming, so a later body change shows through
    /// Identity.Current.
    /// </summary>
    private sealed class Participant
    {
        internal readonly PlayerSlot Player;
        internal readonly ActorPreparation Identity;
        internal Participant(LocalSession session, PlayerSlot player)
        { Player = player; Identity = new ActorPreparation(session, player); }
    }

    internal PartyInteractionProbe(LocalSession session, PartyTestTools testTools) { s = session; tools = testTools; }

    internal bool Start(string scene = null)
    {
        if (!CanStart) return false;
        // A 12-character id from a GUID tags every log line of this run.
        id = Guid.NewGuid().ToString("N")[..12];
        origin = room = SceneManager.GetActiveScene().handle;
        // An empty destination means the test runs in the current room; otherwise it waits for
        // that scene to load.
        destination = scene ?? "";
        party = Array.Empty<Participant>();
        next = checks = failures = skipped = observations = 0;
        armed = watching = false; Active = true;
        startedAt = Time.unscaledTime; deadline = startedAt + 20f;
        Status = "Prueba cooperativa en marcha.";
        log.Clear();
        Record($"START origin={SceneManager.GetActiveScene().name} destination={destination} build=0.211.0");
        return true;
    }

    internal void Stop(string reason)
    {
        if (Active) Finish("CANCEL", reason);
    }

    /// <summary>
    /// An event counts as FAIL only when expected and actual are both known and differ; an unknown
    /// seat is logged as a plain observation. Exceptions are swallowed so the caller is not
    /// disturbed.
    /// </summary>
    internal void Observe(string route, PlayerSlot expected, PlayerSlot actual, string detail)
    {
        if (!Recording) return;
        try
        {
            // Events from any other scene are ignored and not counted.
            if (SceneManager.GetActiveScene().handle != room) return;
            observations++;
            bool failed = expected != null && actual != null && expected != actual;
            if (failed) failures++;
            Record($"{(failed ? "FAIL" : "OBSERVE")} route={route} expected={Seat(expected)} actual={Seat(actual)} {detail}", expected);
        }
        catch (Exception) { }
    }

    internal void Tick()
    {
        if (!Active) return;
        // Any exception in a step ends the run as ERROR, with the exception text in the report.
        try { Step(); }
        catch (Exception e) { Finish("ERROR", e.ToString()); }
    }

    private void Step()
    {
        var scene = SceneManager.GetActiveScene(); float now = Time.unscaledTime;
        if (LocalSession.Active != s || !s.AcceptsNewWork) { Stop("session changed"); return; }
        // Before arming, a run without a destination must stay in its origin scene; after arming
        // it must stay in the armed room.
        if ((armed && scene.handle != room) || (!armed && destination.Length == 0 && scene.handle != origin)) { Stop("room changed"); return; }
        if (!armed)
        {
            if (now >= deadline) { Stop("room or controls not ready"); return; }
            // With a destination, waiting continues until the scene has left the origin and has
            // the destination's name.
            if (destination.Length != 0 && (scene.handle == origin || scene.name != destination)) return;
            if (!Ready() || !AllStanding(out var players)) return;
            // Arming fixes the party, rebinds room to this scene and allows 15 seconds for the
            // per-player steps.
            party = players.Select(p => new Participant(s, p)).ToArray(); armed = true; room = scene.handle; deadline = now + 15f; resumeAt = now;
            Record($"READY scene={scene.name} actors={string.Join(",", players.Select(Seat))}");
        }
        if (party.Any(member => !member.Identity.Current || !member.Player.Requested || !member.Player.Connected)) { Stop("a player disconnected or changed body"); return; }
        if (watching)
        {
            if (now >= deadline) Finish(failures > 0 ? "FAIL" : "DONE", "observation window completed");
            return;
        }
        if (now >= deadline) { Stop("players did not settle"); return; }
        // A step runs only when every member can move and at least 0.18 seconds have passed since
        // the previous actor.
        if (!Ready() || now < resumeAt || !party.All(member => tools.ProbeCanMove(member.Player))) return;
        // The decoy is the next member in cyclic order. Example: with three players, the third is
        // tested against the first.
        var target = party[next].Player; var decoy = party[(next + 1) % party.Length].Player;
        Record($"ACTOR target={Seat(target)} competingContext={Seat(decoy)} generation={target.Handle.Generation}", target);
        CheckInputBlocker(target, decoy);
        CheckProtection(target);
        CheckPosition(target);
        next++; resumeAt = now + 0.18f;
        // After the last actor, the deadline becomes the end of the 8-second watch window.
        if (next == party.Length) { watching = true; deadline = now + 8f; Record("WATCH duration=8s incoming, harvest, parry, interaction release"); }
    }

    private bool Ready() => tools.Available && s.GameplayAllowed && !s.Manager.isPaused && s.NativeIdentityCurrent;

    private bool AllStanding(out PlayerSlot[] players)
    {
        players = s.Slots.Where(p => p.Requested && p.Connected).ToArray();
        return players.Length >= 2 && players.All(tools.ProbeCanMove);
    }

    private void CheckInputBlocker(PlayerSlot target, PlayerSlot decoy)
    {
        object token = new(); var hero = target.Hero;
        // Each member's blocker set is captured before the token is added; if any set is null, the
        // check is skipped.
        var retained = party.Select(p => Blockers.Get(p.Player.Hero)).ToArray();
        if (retained.Any(set => set == null)) { Result("input-blocker", null, target, "native blocker list unavailable"); return; }
        bool whileHeld = false, crossed = false, released = false;
        try
        {
            // The blocker goes onto the target's hero while the decoy's context is entered,
            // testing that the context does not redirect it.
            using (s.Context.Enter(decoy, true)) hero.AddInputBlocker(token);
            whileHeld = Blockers.Get(hero).Contains(token);
            crossed = party.Select((p, i) => (p.Player, set: retained[i])).Any(p => p.Player != target && p.set.Contains(token));
            using (s.Context.Enter(decoy, true)) hero.RemoveInputBlocker(token);
            released = retained.All(set => !set.Contains(token));
        }
        finally { foreach (var set in retained) set.Remove(token); }
        Result("input-blocker", whileHeld && !crossed && released, target, $"target={whileHeld} crossed={crossed} freed={released}");
    }

    private void CheckProtection(PlayerSlot target)
    {
        var before = party.Select(member => NativeHooks.HasProtection(s, member.Player)).ToArray();
        int index = Array.FindIndex(party, member => member.Player == target);
        // Skips when the target is already protected or fewer than two members are unprotected,
        // since a change on a peer could not be seen.
        if (before[index] || before.Count(value => !value) < 2) { Result("protection", null, target, "native protection already active"); return; }
        bool[] during;
        using (s.Protection.Acquire(target)) during = party.Select(member => NativeHooks.HasProtection(s, member.Player)).ToArray();
        var after = party.Select(member => NativeHooks.HasProtection(s, member.Player)).ToArray();
        // Passes when the target gains protection, every other member keeps its earlier value, and
        // all values match the earlier ones after the lease is disposed.
        Result("protection", during[index] &&
            during.Where((value, i) => i != index).SequenceEqual(before.Where((value, i) => i != index)) &&
            before.SequenceEqual(after),
            target, $"before={Bits(before)} during={Bits(during)} after={Bits(after)}");
    }

    private void CheckPosition(PlayerSlot target)
    {
        // ProbeStep supplies a nearby destination; without one the check is skipped.
        if (!s.Landing.ProbeStep(target, out var destination)) { Result("position", null, target, "no clear step on the same floor"); return; }
        var hero = target.Hero; var body = hero.Body;
        var oldTransform = hero.transform.position; var oldBody = (Vector2)body.position; var oldVelocity = body.linearVelocity;
        var before = party.Select(member => member.Player.Hero.transform.position).ToArray();
        bool reached = false, crossed = false;
        try
        {
            body.position = destination; hero.transform.position = destination;
            reached = At((Vector2)hero.transform.position, destination) && At(body.position, destination);
            crossed = party.Select((member, i) => (member, i)).Any(pair => pair.member.Player != target && !At((Vector2)pair.member.Player.Hero.transform.position, (Vector2)before[pair.i]));
        }
        finally { body.position = oldBody; hero.transform.position = oldTransform; body.linearVelocity = oldVelocity; }
        // Passes only when the target reached the point, no peer moved, and the restore brought
        // the target back within tolerance.
        Result("position", reached && !crossed && At((Vector2)hero.transform.position, oldTransform) && At(body.position, oldBody),
            target, $"deltaX={destination.x - oldTransform.x:F2} reached={reached} crossed={crossed}");
    }

    private void Result(string step, bool? ok, PlayerSlot player, string detail)
    {
        if (ok == null) skipped++; else { checks++; if (!ok.Value) failures++; }
        Record($"{(ok == null ? "SKIP" : ok.Value ? "PASS" : "FAIL")} step={step} {detail}", player);
    }

    private static string Seat(PlayerSlot p) => p == null ? "unknown" : "P" + (p.Index + 1);
    private static string Bits(IEnumerable<bool> values) => string.Concat(values.Select(value => value ? "1" : "0"));
    /// <summary>
    /// The tolerance is squared: 0.0025 means within 0.05 units.
    /// </summary>
    private static bool At(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 0.0025f;

    private void Record(string line, PlayerSlot p = null)
    {
        string time = (Time.unscaledTime - startedAt).ToString("F2", CultureInfo.InvariantCulture);
        // Line breaks are flattened so each record stays a single log line.
        string text = $"run={id} t={time} {line.Replace("\r", " ").Replace("\n", " | ")}";
        log.Add(text); s.TryReportFlow("probe", text, p == null ? 0 : p.Index + 1);
    }

    private void Finish(string result, string reason)
    {
        // Active is cleared first, so Tick and Stop do nothing if logging or Save calls back in.
        Active = false;
        foreach (var member in party)
        {
            // Final actor state is logged only for completed runs, and only for members whose
            // identity is still current and whose hero object still exists.
            if (result != "CANCEL" && result != "ERROR" &&
                member.Identity.Current && (bool)(UnityEngine.Object)member.Player.Hero)
            {
                var player = member.Player; var hero = player.Hero;
                Record($"END_ACTOR state={hero.hero_state} relinquished={hero.controlReqlinquished} stunned={hero.IsStunned} controlVersion={player.ControlVersion} health={player.Data.health} silk={player.Data.silk}", player);
            }
        }
        Record($"{result} checks={checks} failures={failures} skipped={skipped} observations={observations} {reason}");
        Status = result is "DONE" or "FAIL" ? "Prueba cooperativa terminada. Consulta el informe." : "Prueba cooperativa interrumpida. Consulta el informe.";
        // A failing Save is reported instead of thrown, and the party is cleared either way.
        try { Save?.Invoke(id, log); }
        catch (Exception e) { s.TryReportFlow("probe", $"could not save report run={id} {e.GetBaseException().Message}", 0); }
        finally { party = Array.Empty<Participant>(); }
    }
}
