/*
 * Scales the damage party members deal to enemies by a factor built from difficulty, the number of
 * living players and a debug multiplier, and logs each hit as a receipt for diagnostics. Observe
 * fills a receipt in a 64-slot ring and makes it the thread's current audit receipt. Scale,
 * ScaleEffect or TryScaleLarge then write their outcome into that receipt, and
 * Observation.Complete closes it, records the hp afterwards and restores the receipt that was
 * current before. For damage-tag stacks, AddTag pushes a claim that a TagAddition made through
 * ObserveTag consumes; the addition records player-applied stacks in tagOrigins, and a TagTick
 * lets QualifyTag treat source-less tick hits from those stacks as hero damage. ResetTags bumps a
 * generation that retires every open claim, addition, tick and receipt.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal sealed class PartyDamage
{
    /// <summary>
    /// The session constructor wraps the session in NativeBackend; the other constructor accepts
    /// any DamageBackend, so the rules can run against another backend.
    /// </summary>
    internal PartyDamage(LocalSession session) : this(new NativeBackend(session)) { }
    /// <summary>
    /// For the Hit and TakeDamage routes, sendDamageTo is read to choose whose hp a receipt tracks:
    /// the forwarded HealthManager, or the target when the field is null.
    /// </summary>
    static readonly FieldAccess.InstanceField<HealthManager, HealthManager> ForwardDamage = FieldAccess.Instance<HealthManager, HealthManager>("sendDamageTo");
    static readonly FieldAccess.InstanceField<HealthManager, bool> NativeInvincible = FieldAccess.Instance<HealthManager, bool>("invincible");
    static readonly FieldAccess.InstanceField<HealthManager, bool> NativeDead = FieldAccess.Instance<HealthManager, bool>("isDead");
    static readonly FieldAccess.InstanceField<HealthManager, bool> NativeOverride = FieldAccess.Instance<HealthManager, bool>("damageOverride");
    static readonly FieldAccess.InstanceField<HealthManager, float> NativeEvasion = FieldAccess.Instance<HealthManager, float>("evasionByHitRemaining");
    /// <summary>
    /// The order of these names fixes the bits of Receipt.Immunity: immunity to nail attacks is bit
    /// 0 and lava is bit 8, so nail plus beams gives a mask of 5.
    /// </summary>
    static readonly FieldAccess.InstanceField<HealthManager, bool>[] Immunities = new[] { "immuneToNailAttacks", "immuneToExplosions", "immuneToBeams", "immuneToHunterWeapon", "immuneToCoal", "immuneToTraps", "immuneToWater", "immuneToSpikes", "immuneToLava" }.Select(n => FieldAccess.Instance<HealthManager, bool>(n)).ToArray();
    static readonly FieldAccess.InstanceField<HealthManager, TagDamageTaker> TagTracker = FieldAccess.Instance<HealthManager, TagDamageTaker>("tagDamageTaker");
    readonly DamageBackend backend;
    /// <summary>
    /// These totals survive ResetCombat, which resets only the generation, ring, names and line
    /// counters, so serials keep rising and stay unique across resets.
    /// </summary>
    long combatSerial, combatGeneration, combatCompleted, combatNoChange, combatErrors, combatCaptureErrors, combatSuppressed;
    int combatLines, combatAnomalyLines;
    /// <summary>
    /// Slot index is serial % 64, so serial 65 reuses serial 1's slot; readers compare
    /// Receipt.Serial before trusting a slot.
    /// </summary>
    readonly Receipt[] receipts = new Receipt[64];
    ConditionalWeakTable<HealthManager, Name> combatNames = new();
    /// <summary>
    /// The pair auditOwner/auditSerial names the current receipt on this thread; Observation keeps
    /// the previous pair so nested observations unwind in order.
    /// </summary>
    [ThreadStatic] static PartyDamage auditOwner;
    [ThreadStatic] static long auditSerial;
    /// <summary>
    /// Keys are stack objects and the value TagOrigin.Player marks player-applied stacks; a new
    /// table after ResetTags forgets every mark.
    /// </summary>
    long tagGeneration; ConditionalWeakTable<DamageTagInfo, TagOrigin> tagOrigins = new();
    /// <summary>
    /// Each of these three per-thread fields is the top of a stack chained through each object's
    /// previous field.
    /// </summary>
    [ThreadStatic] static TagClaim sourceTag;
    [ThreadStatic] static TagAddition addingTag;
    [ThreadStatic] static TagTick tickingTag;

    internal PartyDamage(DamageBackend backend) { this.backend = backend; }
    internal int Living => backend.Living;
    /// <summary>
    /// With an inactive backend the factor is 1 even if a debug multiplier is set; otherwise a
    /// debug multiplier of 2 doubles the party factor.
    /// </summary>
    internal double Factor => !backend.Active ? 1d : DamageRules.PartyFactor(backend.Settings.Difficulty.Value, backend.Living) * backend.DebugMultiplier;
    internal int Scale(int damage, HitInstance hit)
    {
        var factor = Factor;
        // The first matching case wins: a manual-trigger hit from an owned source keeps its
        // damage, and factor 1 keeps damage without checking the source. Only "scaled" changes the
        // value.
        var reason = damage <= 0 ? "native-zero-or-negative" : factor == 1d ? "native-factor" : hit.IsManualTrigger ? "manual-trigger" : backend.Retired(hit.Source) ? "retired-source" : hit.IsHeroDamage || backend.Owned(hit.Source) ? "scaled" : "unattributed-source";
        var result = reason == "scaled" ? DamageRules.Scale(damage, factor) : damage;
        // The reason is written to the current receipt, if this instance owns one, before the
        // result is returned.
        ObserveTerminal(damage,result,factor,reason); return result;
    }
    internal bool TryScaleLarge(float value, HitInstance hit, out int result)
    {
        result = 0; var factor = Factor;
        // Only values at or above int.MaxValue are handled here, and only when Scale would have
        // scaled them; false leaves result 0 and the caller's value untouched.
        if (value < 2_147_483_647f || float.IsInfinity(value) || float.IsNaN(value) || factor == 1d || hit.IsManualTrigger || backend.Retired(hit.Source) || (!hit.IsHeroDamage && !backend.Owned(hit.Source))) return false;
        // The value is rounded, multiplied and rounded again, half to even, then clamped to
        // 1..int.MaxValue: 3e9 at factor 0.5 gives 1,500,000,000, and 5e9 at factor 2 clamps to
        // 2,147,483,647.
        result = (int)Math.Max(1d, Math.Min(2_147_483_647d, Math.Round(Math.Round(value, MidpointRounding.ToEven) * factor, MidpointRounding.ToEven)));
        ObserveTerminal(value,result,factor,"large-scaled");
        return true;
    }
    /// <summary>
    /// A retired source is always refused while active; an owned source is refused only when no new
    /// work is accepted, while an unowned source passes.
    /// </summary>
    internal bool AllowsPeriodicDamage(Component source, bool acceptsNewWork) =>
        !backend.Active || !backend.Retired(source) && (acceptsNewWork || !backend.Owned(source));
    internal int ScaleEffect(int damage, Component source)
    {
        var factor=Factor;
        // Without a hit there is no hero flag, so only a source owned by the session qualifies for
        // "scaled-effect".
        var reason=damage<=0?"native-zero-or-negative":factor==1d?"native-factor":backend.Retired(source)?"retired-source":backend.Owned(source)?"scaled-effect":"unattributed-source";
        var result=reason=="scaled-effect"?DamageRules.Scale(damage,factor):damage;
        ObserveTerminal(damage,result,factor,reason); return result;
    }
    /// <summary>
    /// Reports live values; Living and Factor are read from the backend at the time of the call.
    /// </summary>
    internal object Snapshot() => new {
        automatic = true, difficulty = backend.Settings.Difficulty.Value,
        multiplier = backend.DebugMultiplier, living = Living, factor = Factor,
        combat = CombatSnapshot()
    };

    internal Observation Observe(HealthManager target, HitInstance hit, string route, object source = null)
    {
        // With diagnostics off, the default Observation is inactive and its Complete does nothing.
        if (!backend.DiagnosticEnabled) return default;
        try {
            var serial = ++combatSerial; var index = (int)(serial % receipts.Length);
            // Receipt objects are reused in place, so every field is reassigned below to clear
            // data left from the serial that last held this slot.
            ref var slot = ref receipts[index]; var receipt = slot ??= new Receipt();
            receipt.Serial = serial; receipt.Generation = combatGeneration; receipt.Target = target;
            receipt.Receiver = route is "Hit" or "TakeDamage" ? ForwardDamage.Get(target) ?? target : target;
            // The name is looked up once per HealthManager and cut to 96 characters; if the lookup
            // throws, the type name is cached instead.
            if (!combatNames.TryGetValue(target, out var name))
            {
                var safeName = target.GetType().Name;
                try { safeName = TraceBuffer.Bounded(backend.TargetName(target), 96); }
                catch { combatCaptureErrors++; }
                combatNames.Add(target, name = new Name(safeName));
            }
            // The source is stored as an identity hash, not as a reference; SourcePlayer returns 0
            // for an unresolved source and 1 for the first slot.
            receipt.Name = name.Value; source ??= hit.Source; receipt.Route = route; receipt.Source = source is null ? 0 : RuntimeHelpers.GetHashCode(source); receipt.Player = 0;
            receipt.CaptureError = "";
            try { receipt.Player = backend.SourcePlayer(source); }
            catch (Exception exception) { combatCaptureErrors++; receipt.CaptureError = "source:" + exception.GetType().Name; }
            receipt.Attack = hit.AttackType; receipt.Effects = hit.HitEffectsType;
            // Before and After start equal; After is read again in CompleteCombat from the same
            // receiver.
            receipt.Before = receipt.After = receipt.Receiver.hp; receipt.Input = hit.DamageDealt;
            receipt.HitMultiplier = hit.Multiplier; receipt.Hero = hit.IsHeroDamage;
            receipt.Manual = hit.IsManualTrigger; receipt.NonLethal = hit.NonLethal;
            receipt.Automatic = true;
            receipt.Difficulty = backend.Settings.Difficulty.Value; receipt.Multiplier = backend.DebugMultiplier;
            // The values -1 and NaN stay in place if the backend throws while counting, so a
            // failed capture stands out in the log.
            receipt.Living = -1; receipt.Factor = double.NaN;
            try
            {
                receipt.Living = backend.Living;
                receipt.Factor = backend.Active ? DamageRules.PartyFactor(receipt.Difficulty, receipt.Living) * receipt.Multiplier : 1d;
            }
            catch (Exception exception) { combatCaptureErrors++; receipt.CaptureError += " count:" + exception.GetType().Name; }
            // The terminal fields are reset so that "not-reached" shows a hit that no scaling
            // method handled.
            receipt.Raw = 0; receipt.Scaled = 0; receipt.Reason = "not-reached"; receipt.Error = "";
            receipt.Allowed = receipt.Done = receipt.Terminal = false;
            receipt.Invincible = NativeInvincible.Get(target); receipt.Dead = NativeDead.Get(target);
            receipt.Override = NativeOverride.Get(target); receipt.Evasion = NativeEvasion.Get(target);
            // Each set immunity flag ORs in 1 << index, following the order of Immunities.
            receipt.Immunity = 0; for (int i = 0; i < Immunities.Length; i++) if (Immunities[i].Get(target)) receipt.Immunity |= 1 << i;
            // The observation saves the previous current receipt before this one takes over, for
            // restoring in Complete.
            var observation = new Observation(this, serial, auditOwner, auditSerial);
            auditOwner = this; auditSerial = serial; return observation;
        }
        catch { combatCaptureErrors++; return default; }
    }
    internal Observation ObserveEffect(HealthManager target, int amount, object source)
    {
        // The hit passed on is default, so Input is replaced below with the tick amount once the
        // new receipt is confirmed as current.
        var observation = Observe(target, default, "Ticker", source);
        if (!observation.Active) return observation;
        // The receipt must still be this observation's: same serial in its slot, same target and
        // the Ticker route.
        if (auditOwner == this && auditSerial > 0 && receipts[(int)(auditSerial % receipts.Length)] is { } receipt && receipt.Serial == auditSerial && receipt.Target == target && receipt.Route == "Ticker")
        {
            receipt.Input = amount;
        }
        return observation;
    }
    void ObserveTerminal(double raw,int scaled,double factor,string reason)
    {
        // Only the thread's current receipt can be written; calls made with no open observation
        // are ignored.
        if (auditOwner != this || auditSerial <= 0) return;
        var receipt = receipts[(int)(auditSerial % receipts.Length)];
        // Receipts already completed or made before a reset are left alone.
        if (receipt is null || receipt.Serial != auditSerial || receipt.Generation != combatGeneration || receipt.Done) return;
        receipt.Raw = raw; receipt.Scaled = scaled; receipt.Factor = factor; receipt.Reason = reason; receipt.Terminal = true;
    }
    void CompleteCombat(long serial, bool allowed, Exception error)
    {
        var receipt = receipts[(int)(serial % receipts.Length)];
        if (receipt is null || receipt.Serial != serial || receipt.Generation != combatGeneration || receipt.Done) return;
        receipt.Done = true; receipt.Allowed = allowed; receipt.After = receipt.Receiver.hp;
        combatCompleted++; if (error is not null) { combatErrors++; receipt.Error = TraceBuffer.Bounded(error.GetType().Name + ": " + error.Message, 180); }
        // An allowed hit with input 5 and hp 40->40 counts as unchanged; hp 40->35 does not.
        bool noChange = allowed && receipt.Input > 0 && receipt.Before == receipt.After;
        if (noChange) combatNoChange++;
        // Lines go out for the first 96 completions, then for anomalies (error, blocked, or
        // unchanged hp) up to 32 more, and for every 256th serial while under 160 lines. A
        // rule-skipped line, or one dropped because diagnostics were turned off, counts as
        // suppressed.
        bool emit = combatLines < 96 || (!(error is null && !noChange && allowed) && combatAnomalyLines < 32) || (serial % 256 == 0 && combatLines < 160);
        if (emit && backend.DiagnosticEnabled)
        {
            // Any emitted line past the first 96 uses up the 32-line budget, the periodic samples
            // included.
            if (combatLines >= 96) combatAnomalyLines++;
            combatLines++;
            backend.RecordCombat(
                "" +
                "id=" + serial + " route=" + receipt.Route + " target=" + receipt.Name + "#" + RuntimeHelpers.GetHashCode(receipt.Target) + " receiver=" + RuntimeHelpers.GetHashCode(receipt.Receiver) + " source=" + receipt.Source + " owner=P" + receipt.Player +
                " kind=" + receipt.Attack + " effects=" + receipt.Effects + " input=" + receipt.Input + " hitMult=" + receipt.HitMultiplier.ToString("R", CultureInfo.InvariantCulture) + " hero=" + receipt.Hero + " manual=" + receipt.Manual +
                " living=" + receipt.Living + " auto=" + receipt.Automatic + " difficulty=" + receipt.Difficulty + " manualMult=" + receipt.Multiplier.ToString("R", CultureInfo.InvariantCulture) + " factor=" + receipt.Factor.ToString("R", CultureInfo.InvariantCulture) +
                " terminal=" + receipt.Terminal + " raw=" + receipt.Raw.ToString("R", CultureInfo.InvariantCulture) + " final=" + receipt.Scaled + " reason=" + receipt.Reason + " hp=" + receipt.Before + "->" + receipt.After + " allowed=" + allowed +
                " invincible=" + receipt.Invincible + " immuneMask=" + receipt.Immunity + " dead=" + receipt.Dead + " evasion=" + receipt.Evasion.ToString("R", CultureInfo.InvariantCulture) +
                " nonlethal=" + receipt.NonLethal + " override=" + receipt.Override + " error=" + receipt.Error + " capture=" + receipt.CaptureError);
        }
        else combatSuppressed++;
    }
    /// <summary>
    /// Raising the tag generation makes every open claim, addition and tick stale at once, and the
    /// combat log is reset with it.
    /// </summary>
    internal void ResetTags() { tagGeneration++; tagOrigins=new(); ResetCombat(); }
    void ResetCombat()
    {
        combatGeneration++; Array.Clear(receipts, 0, receipts.Length); combatNames=new(); combatLines=combatAnomalyLines=0;
        // The current receipt is cleared only when this instance owns it, so another instance's
        // audit on the thread is kept.
        if (auditOwner == this) { auditOwner = null; auditSerial = 0; }
    }
    /// <summary>
    /// Only filled slots are listed, in serial order, so the oldest of the last 64 comes first.
    /// </summary>
    internal object CombatSnapshot() => new { attempts = combatSerial, completed = combatCompleted, unchangedPositive = combatNoChange, exceptions = combatErrors, captureErrors = combatCaptureErrors, suppressed = combatSuppressed,
        recent = receipts.Where(r => r is not null).OrderBy(r => r.Serial).Select(r => new { r.Serial,r.Route,r.Name,r.Player,r.Source,r.Attack,r.Effects,r.Input,r.HitMultiplier,r.Automatic,r.Difficulty,r.Multiplier,r.Living,r.Factor,r.Terminal,r.Raw,r.Scaled,r.Reason,r.Before,r.After,r.Allowed,r.Invincible,r.Immunity,r.Evasion,r.Dead,r.NonLethal,r.Override,r.Done,r.Error,r.CaptureError }).ToArray() };

    /// <summary>
    /// Proof comes from a hero hit or an owned hit source; the extra source counts only if it is
    /// owned and itself not retired, and a retired hit source rules out both.
    /// </summary>
    internal bool ProvesPlayer(HitInstance hit, object source = null) =>
        backend.Active && !hit.IsManualTrigger && !backend.Retired(hit.Source) &&
        (hit.IsHeroDamage || backend.Owned(hit.Source) || (source is not null && !backend.Retired(source) && backend.Owned(source)));
    internal void AddTag(TagDamageTaker target, DamageTag tag, int amount, HitInstance hit, object source = null)
    {
        // The claim stays pushed for the whole backend call, so a TagAddition made during it can
        // consume the claim; disposing pops the claim again.
        using var _=new TagClaim(this,target,tag,ProvesPlayer(hit,source));
        backend.AddTag(target,tag,amount);
    }
    internal void AddTag(HealthManager target, DamageTag tag, int amount, HitInstance hit, object source = null)
    {
        // Targets without a tracker get the native stack add with no claim and no tracking.
        if (TagTracker.Get(target) is {} tracker) { AddTag(tracker,tag,amount,hit,source); return; }
        target.AddDamageTagToStack(tag,amount);
    }
    /// <summary>
    /// Both actions search the thread's addition stack for current entries: invalidate matches one
    /// tag, cancel matches every tag on the target.
    /// </summary>
    internal void InvalidateTagAddition(TagDamageTaker target, DamageTag tag) => TagAddition.Find(addingTag,this,target,tag)?.Invalidate();
    internal void CancelTagAdditions(TagDamageTaker target) => TagAddition.Cancel(addingTag,this,target);
    internal TagAddition ObserveTag(TagDamageTaker target, DamageTag tag) => new TagAddition(this,target,tag);
    bool PlayerTag(HealthManager target,DamageTag tag)
    {
        if (!backend.Active||TagTracker.Get(target) is not {} tracker) return false;
        var addition=TagAddition.Find(addingTag,this,tracker,tag);
        // A running addition for the tag decides the answer; otherwise the stack object now on the
        // tracker must be marked in tagOrigins.
        return addition is not null ? addition.Player : tracker.TaggedDamage.TryGetValue(tag,out var info)&&tagOrigins.TryGetValue(info,out _);
    }
    /// <summary>
    /// Owners that aren't HealthManagers give a TagTick with a null target, and such a tick never
    /// proves a player stack.
    /// </summary>
    internal IDisposable EnterTag(ITagDamageTakerOwner owner, DamageTag tag) => new TagTick(this, owner as HealthManager, tag);
    internal HitInstance QualifyTag(HealthManager target, HitInstance hit)
    {
        // A hit is promoted only inside a matching tick of the current generation, with no source
        // and no manual trigger, and while the stack is still the one present at tick entry.
        if(tickingTag is {} tick && tick.Generation==tagGeneration && tick.Owner==this && tick.Target==target && hit.Source is null && !hit.IsManualTrigger && tick.ProvesOriginalStack(target))hit.IsHeroDamage=true; return hit;
    }

    sealed class NativeBackend : DamageBackend
    {
        readonly LocalSession session;
        internal NativeBackend(LocalSession session) { this.session = session; }
        /// <summary>
        /// Active only while the session is bound and is the active session, so an old session
        /// stops scaling at once.
        /// </summary>
        internal override bool Active => session.Bound && LocalSession.Active == session;
        internal override LocalSettings Settings => session.Settings;
        internal override int DebugMultiplier => session.TestTools?.DamageMultiplier ?? 1;
        internal override bool DiagnosticEnabled => session.Trace?.Enabled ?? false;
        internal override void RecordCombat(string detail) => session.Trace?.Record("combat", detail, 0);
        internal override string TargetName(HealthManager target) => target.name;
        /// <summary>
        /// Resolve's Index is zero-based; an unresolved source gives -1 + 1 = 0.
        /// </summary>
        internal override int SourcePlayer(object source) => (session.Resolve(source)?.Index ?? -1) + 1;
        internal override int Living
        {
            get
            {
                int living = 0;
                // A slot counts only if it was requested, is ready, connected, current and free of
                // errors, and its hero is alive with health above 0.
                foreach (PlayerSlot slot in session.Slots)
                    if (slot.Requested && slot.Ready && !slot.Down && !slot.Suspended && slot.Connected && slot.Error.Length == 0 && session.IsCurrent(slot) && slot.Hero is not null && slot.Hero.cState is not null && !slot.Hero.cState.dead && slot.Data is not null && slot.Data.health > 0) living++;
                // The count never falls below 1, so with every player down the factor is computed
                // for one player.
                return Math.Max(1, living);
            }
        }
        internal override bool Owned(object source) => session.Resolve(source) != null;
        /// <summary>
        /// A destroyed Component fails Unity's null check and passes null to RetiredSource.
        /// </summary>
        internal override bool Retired(object source) =>
            session.RetiredSource(source is GameObject gameObject ? gameObject : source is Component component && component != null ? component.gameObject : null);
    }
    /// <summary>
    /// This is a mutable record reused across ring slots; Done blocks later terminal writes and a
    /// second completion.
    /// </summary>
    sealed class Receipt
    {
        internal long Serial, Generation; internal HealthManager Target,Receiver; internal string Name="",Route="",Reason="not-reached",Error="",CaptureError="";
        internal int Source,Player,Before,After,Input,Scaled,Living,Difficulty,Immunity;
        internal double Raw,Factor,Multiplier;
        internal float HitMultiplier, Evasion;
        internal bool Automatic,Hero,Manual,NonLethal,Invincible,Dead,Override,Allowed,Terminal,Done;
        internal AttackTypes Attack; internal EnemyHitEffectsProfile.EffectsTypes Effects;
    }
    sealed class Name { internal readonly string Value; internal Name(string value) => Value = value; }
    /// <summary>
    /// The default value has no owner, which makes it inactive and makes Complete do nothing.
    /// </summary>
    internal readonly struct Observation
    {
        readonly PartyDamage owner;
        readonly PartyDamage previous;
        readonly long serial;
        readonly long prior;
        internal bool Active => owner is not null;
        internal Observation(PartyDamage owner, long serial, PartyDamage previous, long prior)
        {
            this.owner = owner;
            this.serial = serial;
            this.previous = previous;
            this.prior = prior;
        }
        internal void Complete(bool allowed, Exception error = null)
        {
            if (owner is null) return;
            try { owner.CompleteCombat(serial, allowed, error); }
            catch { owner.combatCaptureErrors++; }
            finally
            {
                // The previous receipt is restored only if this observation is still current, so
                // completing out of order does not clobber a newer one.
                if (PartyDamage.auditOwner == owner && PartyDamage.auditSerial == serial)
                {
                    PartyDamage.auditOwner = previous;
                    PartyDamage.auditSerial = prior;
                }
            }
        }
    }
    /// <summary>
    /// A single shared instance serves as the table value marking a stack as player-applied.
    /// </summary>
    sealed class TagOrigin { internal static readonly TagOrigin Player = new(); }
    sealed class TagClaim : IDisposable
    {
        readonly TagClaim previous; internal readonly PartyDamage Owner; internal readonly TagDamageTaker Target; internal readonly DamageTag Tag; internal readonly bool Player; internal readonly long Generation; internal bool Consumed;
        /// <summary>
        /// The constructor pushes itself onto the thread's claim stack and takes the generation as
        /// it was at creation.
        /// </summary>
        internal TagClaim(PartyDamage owner, TagDamageTaker target, DamageTag tag, bool player) { Owner = owner; Target = target; Tag = tag; Player = player; Generation = owner.tagGeneration; previous = PartyDamage.sourceTag; PartyDamage.sourceTag = this; }
        public void Dispose() { if (PartyDamage.sourceTag == this) PartyDamage.sourceTag = previous; }
    }
    internal sealed class TagAddition : IDisposable
    {
        /// <summary>
        /// Player can only be cleared after construction, never set back to true.
        /// </summary>
        internal readonly PartyDamage Owner; internal readonly TagDamageTaker Target; internal readonly DamageTag Tag; readonly long generation; readonly TagAddition previous; bool completed; bool cancelled; internal bool Player { get; private set; }
        internal TagAddition(PartyDamage owner, TagDamageTaker target, DamageTag tag)
        {
            Owner = owner; Target = target; Tag = tag; generation = owner.tagGeneration; previous = PartyDamage.addingTag;
            // The nearest enclosing addition for the same tag overrides tagOrigins when the old
            // stack's ownership is judged.
            var inherited = Find(previous, owner, target, tag);
            bool existed = target.TaggedDamage.TryGetValue(tag, out var existing);
            bool previousPlayer = existed && (inherited?.Player ?? owner.tagOrigins.TryGetValue(existing, out _));
            var claim = PartyDamage.sourceTag;
            bool direct = claim is not null && claim.Generation == generation && !claim.Consumed && claim.Owner == owner && claim.Target == target && claim.Tag == tag;
            // The result is player only if an unconsumed matching claim proves a player and
            // nothing non-player is merged: an existing stack must already be the player's, and so
            // must an enclosing addition.
            Player = direct && claim.Player && (!existed || previousPlayer) && (inherited is null || inherited.Player);
            // Consuming the claim keeps a second addition inside the same AddTag call from reusing
            // it.
            if (direct) claim.Consumed = true;
            // The old stack's mark is dropped now; Complete re-marks the resulting stack only if
            // the addition ends as player.
            if (existed) owner.tagOrigins.Remove(existing);
            PartyDamage.addingTag = this;
            // A non-player addition also clears Player on every enclosing addition for the same
            // tag.
            if (!Player) Invalidate();
        }
        /// <summary>
        /// An addition stops being current once cancelled or once ResetTags bumps the generation.
        /// </summary>
        internal bool Current => !cancelled && generation == Owner.tagGeneration;
        internal static void Cancel(TagAddition scope, PartyDamage owner, TagDamageTaker target)
        {
            for (TagAddition a=scope;a is not null;a=a.previous) if (a.Current&&a.Owner==owner&&a.Target==target) { a.cancelled=true; a.Player=false; }
        }
        internal static TagAddition Find(TagAddition scope, PartyDamage owner, TagDamageTaker target, DamageTag tag)
        {
            // The search returns the innermost match, skipping stale or cancelled entries.
            for (TagAddition a=scope;a is not null;a=a.previous) if (a.Current&&a.Owner==owner&&a.Target==target&&a.Tag==tag) return a;
            return null;
        }
        internal void Invalidate()
        {
            Player=false; for(TagAddition a=Find(previous,Owner,Target,Tag);a is not null;a=Find(a.previous,Owner,Target,Tag))a.Player=false;
        }
        internal void Complete()
        {
            // When an enclosing addition for the same tag is still open, marking is left to that
            // one.
            bool suppressed=false; for(TagAddition a=Find(previous,Owner,Target,Tag);a is not null;a=Find(a.previous,Owner,Target,Tag))if(!a.completed){suppressed=true;break;}
            // Remove comes before Add because ConditionalWeakTable.Add throws on a key that is
            // already present.
            if(Owner.backend.Active&&Current&&Player&&!suppressed&&Target.TaggedDamage.TryGetValue(Tag,out var info)){Owner.tagOrigins.Remove(info);Owner.tagOrigins.Add(info,TagOrigin.Player);}
            completed=true;
        }
        /// <summary>
        /// An addition disposed without Complete invalidates itself and its enclosing matches, then
        /// pops only if it is on top.
        /// </summary>
        public void Dispose() { if(!completed&&Current)Invalidate(); if(PartyDamage.addingTag==this)PartyDamage.addingTag=previous; }
    }
    sealed class TagTick : IDisposable
    {
        internal readonly PartyDamage Owner; internal readonly HealthManager Target; internal readonly DamageTag Tag; internal readonly long Generation; readonly TagTick previous; readonly TagDamageTaker tracker; readonly DamageTagInfo info; readonly TagAddition addition; readonly bool playerAtEntry;
        internal TagTick(PartyDamage owner, HealthManager target, DamageTag tag)
        {
            Owner=owner; Target=target; Tag=tag; Generation=owner.tagGeneration;
            // The tracker, the stack object, any open addition and the player answer are captured
            // at entry for comparison later.
            if(target is not null&&tag is not null){tracker=PartyDamage.TagTracker.Get(target);if(tracker is not null){tracker.TaggedDamage.TryGetValue(tag,out info);addition=TagAddition.Find(PartyDamage.addingTag,owner,tracker,tag);playerAtEntry=owner.PlayerTag(target,tag);}}
            previous=PartyDamage.tickingTag; PartyDamage.tickingTag=this;
        }
        internal bool ProvesOriginalStack(HealthManager target)
        {
            // Proof needs a player stack at entry, the same tracker, the same stack object, the
            // same open addition, and player status still holding now.
            if(!playerAtEntry||tracker is null||PartyDamage.TagTracker.Get(target)!=tracker)return false;
            tracker.TaggedDamage.TryGetValue(Tag,out var now); if(now!=info)return false;
            if(TagAddition.Find(PartyDamage.addingTag,Owner,tracker,Tag)!=addition)return false;
            return Owner.PlayerTag(target,Tag);
        }
        /// <summary>
        /// A tick pops itself only when on top; a tick disposed out of order leaves the stack as it
        /// is.
        /// </summary>
        public void Dispose() { if(PartyDamage.tickingTag==this)PartyDamage.tickingTag=previous; }
    }
}
