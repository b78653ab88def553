/*
 * Routes trap contact to the local player whose collider touched the trap, and gives ownership of
 * pooled combat objects to the player whose action spawned them; it also builds, checks and
 * installs the Harmony patches that do this. Cog hits go through a prefix on the trigger-enter
 * handler, and grinder hits go through a transpiler that sends PlayMaker's stay dispatch into
 * DispatchGrinderStay. CombatPoolTranspiler redirects pool activation and instantiation into
 * ActivateCombatSpawn and InstantiateCombatSpawn. Both read the top of the shared poolSpawns
 * stack, bind the spawned object and replace that entry with a prepared one. Patch and Named
 * either record targets into a plan (planning mode) or apply them through Harmony, and Validate
 * checks every patch signature first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native {
    internal sealed partial class NativeHooks : IDisposable {
        /// <summary>
        /// Both patches fail loudly when the game code differs: Named throws if no method body
        /// matches, and the transpiler throws unless it replaced exactly one call.
        /// </summary>
        private void InstallCogHazards() {
            Named(typeof(CogMultiHitter), "OnTriggerEnter2D", nameof(CogContactPrefix));
            Patch(typeof(PlayMakerTriggerStay2D).GetMethod(
                "OnTriggerStay2D", BindingFlags.Instance | BindingFlags.NonPublic |
                    BindingFlags.Public), transpiler: nameof(GrinderStayTranspiler));
        }

        /// <summary>
        /// The instance call Fsm.OnTriggerStay2D(collider) leaves the receiver and the argument on
        /// the stack, which matches the static DispatchGrinderStay(Fsm, Collider2D), so only the
        /// opcode and operand change. The opcode is forced to Call because the original may be
        /// callvirt. Copying the instruction keeps its labels and exception blocks, so branches
        /// into it still land.
        /// </summary>
        internal static IEnumerable<CodeInstruction> GrinderStayTranspiler(
            IEnumerable<CodeInstruction> instructions) {
            var target = typeof(Fsm).GetMethod(
                nameof(Fsm.OnTriggerStay2D), new[] { typeof(Collider2D) });
            int replacements = 0;
            foreach (var instruction in instructions) {
                if (!instruction.Calls(target)) {
                    yield return instruction;
                    continue;
                }
                replacements++;
                yield return new CodeInstruction(instruction) {
                    opcode = OpCodes.Call,
                    operand = Callback(nameof(DispatchGrinderStay))
                };
            }
            // This check runs only after Harmony has enumerated every instruction, because this is
            // an iterator. Zero or several matches means the method's shape is not the one
            // expected, and throwing stops installation instead of leaving stay events unrouted.
            if (replacements != 1) {
                throw new InvalidOperationException(
                    "Native PlayMaker stay dispatch changed: " + replacements);
            }
        }

        /// <summary>
        /// Native dispatch runs only when no bound session is active or when RouteGrinderStay
        /// declines. A true result means the stay was handled or deliberately dropped.
        /// </summary>
        private static void DispatchGrinderStay(Fsm sensor, Collider2D collider) {
            var s = LocalSession.Active;
            if (s == null || !s.Bound || !RouteGrinderStay(s, sensor, collider)) {
                sensor.OnTriggerStay2D(collider);
            }
        }

        /// <summary>
        /// Harmony prefix: returning true lets the native hit run. Solo sessions, destroyed or
        /// missing colliders and colliders off layer 20 keep native behaviour.
        /// </summary>
        private static bool CogContactPrefix(CogMultiHitter __instance, Collider2D __0) {
            var s = LocalSession.Active;
            if (s == null || !s.Bound || s.Count < 2 || !__0
                || __0.gameObject.layer != 20) {
                return true;
            }
            var p = s.Resolve(__0);
            // A collider with no player runs natively unless RetiredSource claims it, in which
            // case the hit is dropped.
            if (p == null) return !s.RetiredSource(__0.gameObject);
            // From here the native hit is always suppressed. The cooldown is read per cog
            // instance, so a cog still inside its damage window does nothing.
            if (!HazardBody(s, p, __0, __instance.gameObject)
                || Time.timeAsDouble < CogDamageTime.Get(__instance)) return false;
            // The hit runs inside p's context scope. HazardContext re-checks inside the scope
            // because the body check alone does not prove that the context switched to p. The
            // reported index is one-based.
            using (s.Context.Enter(p, false)) {
                if (HazardContext(s, p, __0, __instance.gameObject)) {
                    CogNativeHit(__instance, p.Hero);
                    s.TryReportFlow(
                        "trap", "cog contact routed from " + __instance.name, p.Index + 1);
                }
                return false;
            }
        }

        internal static bool GrinderContactGraph(string sensor, string machine, string parent) {
            return sensor == "Hero Damager" && machine == "Multihitter" && IsGrinder(parent);
        }

        /// <summary>
        /// Names outside the fixed list still match through the "Understore_Grinder (" prefix. A
        /// null name returns false, because null == true is false.
        /// </summary>
        private static bool IsGrinder(string name) {
            switch (name) {
            case "Understore_Grinder":
            case "Understore_Grinder A Boss":
            case "Understore_Grinder B Boss":
            case "Understore_Grinder C Boss":
            case "Understore_Grinder D Boss":
            case "Understore_Grinder A Buddy":
            case "Understore_Grinder C Buddy":
            case "Understore_Grinder D Buddy":
            case "Understore_Grinder B Buddy1":
            case "Understore_Grinder B Buddy2":
                return true;
            default:
                return name?.StartsWith(
                    "Understore_Grinder (", StringComparison.Ordinal) == true;
            }
        }

        /// <summary>
        /// True for cog hitters, delayed spike volumes, or a "Hero Damager" child under a grinder
        /// parent that carries an FSM named "Multihitter".
        /// </summary>
        internal static bool CoopTrapVolume(Collider2D collider) {
            if (collider.GetComponent<CogMultiHitter>() || IsDelayedSpikeVolume(collider)) return true;
            if (collider.name != "Hero Damager") return false;
            var parent = collider.transform.parent;
            if (!parent || !GrinderContactGraph(
                collider.name, "Multihitter", parent.name)) return false;
            var fsms = collider.GetComponents<PlayMakerFSM>();
            foreach (var fsm in fsms) {
                if (fsm && fsm.FsmName == "Multihitter") return true;
            }
            return false;
        }

        /// <summary>
        /// Results are cached per sensor FSM, and only when found. The scan wants exactly one
        /// enabled DamageHeroDirectly with a spike or sink flag in a "Hazard Hit" state of a
        /// "Control" FSM on the parent. A second match returns null uncached, so ambiguous grinders
        /// are rescanned on each stay and fall back to native dispatch.
        /// </summary>
        private static GrinderHit FindGrinderHit(Fsm contact, Transform parent) {
            if (GrinderHits.TryGetValue(contact, out var cached)) return cached;
            GrinderHit found = null;
            var fsms = parent.GetComponents<PlayMakerFSM>();
            foreach (var owner in fsms) {
                if (!owner || !(owner.Fsm is Fsm machine)
                    || machine.Name != "Control") continue;
                foreach (var state in machine.States ?? Array.Empty<FsmState>()) {
                    if (state.Name != "Hazard Hit") continue;
                    foreach (var item in state.Actions ?? Array.Empty<FsmStateAction>()) {
                        if (!(item is DamageHeroDirectly action) || !action.Enabled
                            || !(action.spikeHazard || action.sinkHazard)) continue;
                        if (found != null) return null;
                        found = new GrinderHit(machine, action);
                    }
                }
            }
            if (found != null) GrinderHits.Add(contact, found);
            return found;
        }

        /// <summary>
        /// Returning false hands the stay back to native PlayMaker. Once a receiver is found, every
        /// other exit returns true, so native stay is suppressed even for colliders that get no
        /// damage.
        /// </summary>
        private static bool RouteGrinderStay(
            LocalSession s, Fsm sensor, Collider2D collider) {
            if (s.Count < 2 || sensor.Name != "Multihitter" || !sensor.Owner) return false;
            var parent = sensor.GameObject.transform.parent;
            if (!parent || !GrinderContactGraph(
                sensor.GameObject.name, sensor.Name, parent.name)) return false;
            var route = FindGrinderHit(sensor, parent);
            if (route == null) {
                s.Trace?.RecordLimited(
                    "trap", 0, parent.GetInstanceID().ToString(),
                    "no authored Hazard Hit receiver for " + parent.name);
                return false;
            }
            var p = s.Resolve(collider);
            // Only the player's own hero rigidbody counts. Child colliders on other bodies resolve
            // to the player but are ignored.
            if (p == null || !collider || collider.attachedRigidbody != p.Hero.Body
                || !HazardBody(s, p, collider, parent.gameObject)) return true;
            var original = route.Action;
            using (s.Context.Enter(p, false)) {
                if (!HazardContext(s, p, collider, parent.gameObject)
                    || !p.Hero.CanTakeDamage()) return true;
                // The cached action is re-checked on each stay, because it was cached per sensor
                // and may since have been disabled or moved to another owner.
                if (!original.Enabled
                    || route.Control.GameObject != parent.gameObject) return true;
                var damager = route.Control.GetOwnerDefaultTarget(original.damager);
                // A missing damage amount becomes 0, and zero or negative damage skips the hit.
                int amount = original.damageAmount?.Value ?? 0;
                if (!damager || amount <= 0) return true;
                // Sink hazards are applied as NON_HAZARD and all others as SPIKES. The side
                // compares x positions: a damager at x=5 and a hero at x=3 gives right.
                var hazard = original.sinkHazard
                    ? GlobalEnums.HazardType.NON_HAZARD : GlobalEnums.HazardType.SPIKES;
                var side = damager.transform.position.x > p.Hero.transform.position.x
                    ? GlobalEnums.CollisionSide.right
                    : GlobalEnums.CollisionSide.left;
                p.Hero.TakeDamage(damager, side, amount, hazard,
                    GlobalEnums.DamagePropertyFlags.None, true);
                s.Trace?.RecordLimited(
                    "trap", p.Index + 1, damager.GetInstanceID().ToString(),
                    "grinder contact routed from " + damager.name);
                return true;
            }
        }

        /// <summary>
        /// False if the room is not ready, the player is disconnected or not allowed contact, the
        /// hero is not in position or is invincible, or either the source's scene or the active
        /// scene is not the session room. Otherwise the collider's parent HeroController must be
        /// p's hero.
        /// </summary>
        private static bool HazardBody(
            LocalSession s, PlayerSlot p, Collider2D collider, GameObject source) {
            return !s.RoomReady || !p.Connected || !ContactAllowed(s, p)
                || !p.Hero.isHeroInPosition || p.Data.isInvincible
                || source.scene.handle != s.RoomHandle
                || SceneManager.GetActiveScene().handle != s.RoomHandle
                ? false : collider.GetComponentInParent<HeroController>() == p.Hero;
        }

        /// <summary>
        /// Used inside a context scope: the current context must be p's real identity and not
        /// target selection, and native state must be current, before the body check repeats.
        /// </summary>
        private static bool HazardContext(
            LocalSession s, PlayerSlot p, Collider2D collider, GameObject source) {
            return s.Context.CurrentIdentity && !s.Context.IsTargetSelection
                && s.Context.Current == p && s.NativeStateCurrent
                && HazardBody(s, p, collider, source);
        }

        /// <summary>
        /// Reads the top of the stack without removing it, and falls back to the default value when
        /// the stack is null or empty.
        /// </summary>
        private static CombatPoolSpawn CurrentPoolSpawn =>
            poolSpawns?.Count > 0 ? poolSpawns.Peek() : default;

        /// <summary>
        /// Currency, anything with a HealthManager, and hero-only damagers are excluded. The
        /// remaining prefabs qualify if any child, inactive ones included, carries a damage, tag,
        /// ticker or fluke component.
        /// </summary>
        private static bool IsCombatPrefab(GameObject prefab) {
            if (!prefab || prefab.GetComponent<CurrencyObjectBase>() || prefab.GetComponent<HealthManager>()
                || (prefab.GetComponent<DamageHero>() && !prefab.GetComponent<DamageEnemies>())) {
                return false;
            }
            return prefab.GetComponentInChildren<DamageEnemies>(true)
                || prefab.GetComponentInChildren<TagDamager>(true)
                || prefab.GetComponentInChildren<DamageEffectTicker>(true)
                || prefab.GetComponentInChildren<SpellFluke>(true);
        }

        /// <summary>
        /// The top entry is swapped for one that records the result, which marks it Prepared. This
        /// way later spawns in the same scope skip preparation, and PreparedPoolOwner can find the
        /// root object.
        /// </summary>
        private static void PrepareCombatSpawn(
            CombatPoolSpawn spawn, GameObject prefab, GameObject result) {
            if (!spawn.Source.Current || !result || spawn.Prepared) return;
            var session = spawn.Source.Session;
            var player = spawn.Source.Player;
            poolSpawns.Pop();
            poolSpawns.Push(new CombatPoolSpawn(spawn.Source, result));
            session.BindPooled(
                result, player, ClothBodyPrefabs.Matches(player.Hero, prefab), false);
        }

        /// <summary>
        /// Returns the player only while the prepared spawn belongs to this session and is current,
        /// outside target selection. An Fsm is judged by its Owner and any other non-Component
        /// gives null. The instance must sit under the prepared object and must also resolve to the
        /// same player.
        /// </summary>
        private static PlayerSlot PreparedPoolOwner(LocalSession session, object instance) {
            var spawn = CurrentPoolSpawn;
            if (spawn.Source.Session != session || !spawn.Prepared
                || !spawn.Source.Current || session.Context.IsTargetSelection) {
                return null;
            }
            var component = instance as Fsm is Fsm machine ? machine.Owner : instance as Component;
            if (!component || !component.transform.IsChildOf(spawn.Prepared.transform)) return null;
            var player = spawn.Source.Player;
            return session.Resolve(instance) == player ? player : null;
        }

        /// <summary>
        /// Binding happens before the cached native activation runs, and only for the first combat
        /// prefab in the current scope.
        /// </summary>
        private static void ActivateCombatSpawn(
            GameObject result, bool activeRecycler, GameObject prefab) {
            var spawn = CurrentPoolSpawn;
            if (spawn.Source.Current && !spawn.Prepared && IsCombatPrefab(prefab)) {
                PrepareCombatSpawn(spawn, prefab, result);
            }
            activatePooled(result, activeRecycler);
        }

        /// <summary>
        /// Parented, inactive, non-combat or out-of-scope spawns use plain Instantiate. On the
        /// staged path parent is null, so the clone is built under an inactive holder and stays
        /// inactive until it is bound. It is then moved to the scene root with its world pose kept.
        /// The holder is destroyed after the clone has left it.
        /// </summary>
        private static GameObject InstantiateCombatSpawn(
            GameObject prefab, Vector3 position, Quaternion rotation, Transform parent) {
            var spawn = CurrentPoolSpawn;
            if (parent || !spawn.Source.Current || !prefab.activeSelf
                || !IsCombatPrefab(prefab)) {
                return UnityEngine.Object.Instantiate(prefab, position, rotation, parent);
            }
            var holder = new GameObject("Cyrorix combat spawn staging");
            holder.SetActive(false);
            try {
                var result = UnityEngine.Object.Instantiate(
                    prefab, position, rotation, holder.transform);
                PrepareCombatSpawn(spawn, prefab, result);
                result.transform.SetParent(parent, true);
                return result;
            } finally {
                UnityEngine.Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Instructions are buffered, because the counts must be checked before any code is
        /// returned. Exactly two activation calls and one four-argument Instantiate returning
        /// GameObject are expected. The Instantiate call keeps its opcode and takes
        /// InstantiateCombatSpawn, whose parameters match.
        /// </summary>
        internal static IEnumerable<CodeInstruction> CombatPoolTranspiler(
            IEnumerable<CodeInstruction> instructions) {
            var list = new List<CodeInstruction>();
            int activations = 0, spawns = 0;
            foreach (var instruction in instructions) {
                if (instruction.Calls(NativePoolActivation)) {
                    var replacement = DamageCall(
                        instruction, OpCodes.Ldarg_0, nameof(ActivateCombatSpawn));
                    list.AddRange(replacement);
                    activations++;
                    continue;
                }
                if (instruction.operand is MethodInfo create
                    && create.DeclaringType == typeof(UnityEngine.Object)
                    && create.Name == nameof(UnityEngine.Object.Instantiate)
                    && create.IsGenericMethod
                    && create.ReturnType == typeof(GameObject)
                    && create.GetParameters().Length == 4) {
                    list.Add(new CodeInstruction(instruction) {
                        operand = Callback(nameof(InstantiateCombatSpawn))
                    });
                    spawns++;
                    continue;
                }
                list.Add(instruction);
            }
            if (activations != 2 || spawns != 1) {
                throw new InvalidOperationException("Native combat pool activation changed.");
            }
            // Created once. CreateDelegate throws unless NativePoolActivation is static with a
            // (GameObject, bool) signature.
            activatePooled ??= (Action<GameObject, bool>)Delegate.CreateDelegate(
                typeof(Action<GameObject, bool>), NativePoolActivation);
            return list;
        }

        /// <summary>
        /// Each target method is patched at most once per instance, whatever patches a later call
        /// names.
        /// </summary>
        private readonly HashSet<MethodBase> installed = new HashSet<MethodBase>();
        private readonly HashSet<Type> scanned = new HashSet<Type>();
        private readonly HashSet<Type> inventoryTypes = new HashSet<Type>();

        /// <summary>
        /// A planning instance has no Harmony object, so Patch only records targets and never
        /// touches game code.
        /// </summary>
        internal NativeHooks(LocalSession s, bool planning = false) {
            this.s = s;
            this.planning = planning;
            if (!planning) harmony = new HarmonyLib.Harmony(Owner);
        }

        /// <summary>
        /// Looks up a static non-public method of this class by name, and returns null when none
        /// exists.
        /// </summary>
        private static MethodInfo Callback(string name) {
            return typeof(NativeHooks).GetMethod(
                name, BindingFlags.Static | BindingFlags.NonPublic);
        }

        private void Patch(
            MethodBase method, string prefix = null, string postfix = null,
            string finalizer = null, string transpiler = null) {
            Validate(method, prefix, postfix, finalizer);
            // Transpilers are checked only for their return type, because Validate inspects only
            // the injected parameters of prefix, postfix and finalizer.
            if (transpiler != null && Callback(transpiler).ReturnType
                != typeof(IEnumerable<CodeInstruction>)) {
                throw new InvalidOperationException("Changed inventory transpiler contract.");
            }
            if (!installed.Add(method)) return;
            if (planning) {
                // Plans record the four patch names per target, with "" for any that is absent.
                // plannedBindings is created on first use.
                planned++;
                (plannedBindings ?? (plannedBindings = new Dictionary<MethodBase, string[]>())
                    )[method] = new[] { prefix ?? "", postfix ?? "", finalizer ?? "",
                        transpiler ?? "" };
                return;
            }
            // Harmony failures are rethrown with the target and all patch names attached, and the
            // original exception is kept as the inner one.
            try {
                harmony.Patch(method,
                    prefix == null ? null : new HarmonyMethod(Callback(prefix)),
                    postfix == null ? null : new HarmonyMethod(Callback(postfix)),
                    transpiler == null ? null : new HarmonyMethod(Callback(transpiler)),
                    finalizer == null ? null : new HarmonyMethod(Callback(finalizer)));
            } catch (Exception exception) {
                throw new InvalidOperationException(
                    "Cyrorix hook installation failed: " + method.DeclaringType?.FullName
                    + " :: " + method + " [prefix=" + prefix + ", postfix=" + postfix
                    + ", finalizer=" + finalizer + ", transpiler=" + transpiler + "]",
                    exception);
            }
        }

        /// <summary>
        /// Checks each patch's Harmony-injected parameters against the target. __instance may be a
        /// base type, but ordinary arguments must match exactly once by-ref is stripped. The
        /// __state type comes from the prefix, so a postfix or finalizer using __state fails when
        /// the prefix lacks it or uses another type.
        /// </summary>
        private static void Validate(
            MethodBase method, string prefix, string postfix, string finalizer) {
            if (method == null) throw new MissingMethodException("Null native hook target.");
            var stateType = prefix == null ? null : Callback(prefix).GetParameters()
                .FirstOrDefault(p => p.Name == "__state")?.ParameterType;
            if (stateType?.IsByRef == true) stateType = stateType.GetElementType();
            foreach (var name in new[] { prefix, postfix, finalizer }) {
                if (name == null) continue;
                var patch = Callback(name);
                if (patch == null) throw new MissingMethodException(typeof(NativeHooks).FullName, name);
                foreach (var parameter in patch.GetParameters()) {
                    var parameterName = parameter.Name;
                    var constraint = parameter.ParameterType.IsByRef
                        ? parameter.ParameterType.GetElementType()
                        : parameter.ParameterType;
                    if (parameterName == "__instance") {
                        if (method.IsStatic || !constraint.IsAssignableFrom(method.DeclaringType)) {
                            throw new InvalidOperationException(
                                "Hook instance mismatch: " + method + " -> " + name);
                        }
                    } else if (parameterName == "__result") {
                        var info = method as MethodInfo;
                        if (info == null || info.ReturnType == typeof(void)
                            || !constraint.IsAssignableFrom(info.ReturnType)) {
                            throw new InvalidOperationException(
                                "Hook result mismatch: " + method + " -> " + name);
                        }
                    } else if (parameterName == "__state") {
                        if (stateType == null || stateType != constraint) {
                            throw new InvalidOperationException(
                                "Hook state mismatch: " + method + " -> " + name);
                        }
                    } else if (parameterName == "__runOriginal") {
                        if (constraint != typeof(bool) || parameter.ParameterType.IsByRef) {
                            throw new InvalidOperationException(
                                "Hook run-original mismatch: " + method + " -> " + name);
                        }
                    } else if (parameterName != "__originalMethod" && parameterName != "__args"
                        && parameterName != "__exception") {
                        int number;
                        // Positional names such as __0 map to the target's parameters by index. In
                        // CogContactPrefix, __0 must be exactly Collider2D. The uint cast turns a
                        // negative index like "__-1" into a huge value, so it fails the bound.
                        if (parameterName.Length > 2 && parameterName.StartsWith(
                            "__", StringComparison.Ordinal) && int.TryParse(
                            parameterName.Substring(2), out number)
                            && (uint)number < (uint)method.GetParameters().Length
                            && method.GetParameters()[number].ParameterType == constraint) {
                            continue;
                        }
                        // Other names must match a target parameter by name. Unknown names throw,
                        // except the three injected names excluded above.
                        var actualType = method.GetParameters().FirstOrDefault(
                            p => p.Name == parameterName)?.ParameterType;
                        if (actualType?.IsByRef == true) actualType = actualType.GetElementType();
                        if (actualType == null || constraint != actualType) {
                            throw new InvalidOperationException(
                                "Hook argument mismatch: " + method + " -> " + name
                                + "." + parameterName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the full install in planning mode with no session and then scans the actor types,
        /// so the plan lists every target without patching. Each Inspect call builds a fresh plan.
        /// </summary>
        private static NativeHooks BuildPlan() {
            var plan = new NativeHooks(null, true);
            plan.Install();
            var actorTypes = new[] {
                typeof(HeroController), typeof(HeroAnimationController), typeof(HeroBox),
                typeof(HeroWaterController), typeof(HeroVibrationController),
                typeof(HeroTalkAnimation), typeof(HeroChargeEffects),
                typeof(CollectableItemHeroReaction), typeof(HeroPerformanceRegion),
                typeof(VibrationPlayer), typeof(tk2dSpriteAnimator)
            };
            foreach (var type in actorTypes) plan.ScanActorType(type);
            return plan;
        }

        internal static int InspectTargets() => BuildPlan().planned;

        internal static MethodBase[] InspectPlan() => BuildPlan().installed.ToArray();

        /// <summary>
        /// Null when nothing was planned, because the dictionary is created lazily.
        /// </summary>
        internal static IReadOnlyDictionary<MethodBase, string[]> InspectBindings() =>
            BuildPlan().plannedBindings;

        /// <summary>
        /// Every declared overload with that name is patched with the same patches, skipping
        /// generic definitions and methods without an IL body. Validate then checks each overload,
        /// so an overload whose parameters do not fit the patch throws.
        /// </summary>
        private void Named(
            Type type, string name, string prefix = null, string postfix = null,
            string finalizer = null) {
            var targets = type.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Where(m => m.Name == name && !m.ContainsGenericParameters
                    && m.GetMethodBody() != null).ToArray();
            if (targets.Length == 0) throw new MissingMethodException(type.FullName, name);
            foreach (var m in targets) Patch(m, prefix, postfix, finalizer);
        }
    }
}
