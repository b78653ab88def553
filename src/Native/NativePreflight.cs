/*
 * Runs once at startup to check that game types still have fields, methods and enum values of the
 * shapes the mod reads. It also forces the static constructors of many mod types to run, so
 * failures in their own setup happen here. Any mismatch throws InvalidOperationException. Phase
 * names the step in progress, so after a failure it shows where Run stopped, and it becomes
 * "ready" only after every check passes. PlannedHooks is the count returned by
 * NativeHooks.InspectTargets.
 */
using Cyrorix.Silksong.Core;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Cyrorix.Silksong.Native {
    /// <summary>Verifies API shapes, then runs prepared cross-system setup.</summary>
    internal static class NativePreflight {
        internal static string Phase { get; private set; } = "not started";
        internal static int PlannedHooks { get; private set; }

        internal static void Run() {
            // These four constructors run before Phase changes and outside the wrapping try, so a
            // failure here leaves Phase at "not started".
            RuntimeHelpers.RunClassConstructor(typeof(ParticleScaleLifecycle).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(DialogueCloseRoutines).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(SlideSurfaceRouting).TypeHandle);
            // GetNestedType with NonPublic finds the non-public nested class; if it is absent, the
            // null result makes this line throw.
            RuntimeHelpers.RunClassConstructor(typeof(PartyArenas).GetNestedType(
                "NativeBackend", BindingFlags.NonPublic).TypeHandle);
            // Each pair gives a field name and its expected type; both must be instance fields of
            // exactly that type.
            foreach (var field in new[] { new { Name = "vignettes", Type = typeof(Animator[]) },
                new { Name = "inkLevels", Type = typeof(GameObject[]) } }) {
                FieldInfo info = FieldAccess.Field(typeof(StatusVignette), field.Name);
                if (info.FieldType != field.Type || info.IsStatic)
                    throw new InvalidOperationException("StatusVignette changed " + field.Name);
            }
            // Needs a parameterless static GetInstance returning StatusVignette; a missing method
            // gives a null return type and also throws.
            if (typeof(StatusVignette).GetMethod("GetInstance", BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null)
                    ?.ReturnType != typeof(StatusVignette)) {
                throw new InvalidOperationException("StatusVignette changed its instance lookup.");
            }
            // Constructors run in listed order, with Phase set to each type's name first. Any
            // failure is rethrown with that name and the base message, and the original exception
            // is kept as the inner one.
            foreach (Type owner in new[] { typeof(ToolRuntime), typeof(CrestVersions),
                typeof(NativeContext), typeof(PartyCancellables), typeof(NativeHooks),
                typeof(EnemyTargetScope), typeof(WorldContacts),
                typeof(SurfaceContacts), typeof(PlayerDataPartition),
                typeof(PartyLighting), typeof(PartyHaptics),
                typeof(PartyInteractions), typeof(PartyTransitions),
                typeof(RoomArrivalWorld), typeof(PartyInventory),
                typeof(PartyBenches), typeof(PartyMaggots), typeof(PartyAbyssWater),
                typeof(PartyAbyssWater).GetNestedType("NativeBackend",
                    BindingFlags.NonPublic),
                typeof(PartyInteractionPrompts).GetNestedType("NativeBackend",
                    BindingFlags.NonPublic),
                typeof(PartyProtection), typeof(NativeHudArt),
                typeof(PartyHarpoons).GetNestedType("NativeBackend",
                    BindingFlags.NonPublic),
                typeof(PartyRecovery).GetNestedType("NativeBackend",
                    BindingFlags.NonPublic),
                typeof(PartyTransports).GetNestedType("NativeBackend",
                    BindingFlags.NonPublic),
                typeof(PartyDeliveries).GetNestedType("NativeBackend",
                    BindingFlags.NonPublic) }) {
                Phase = owner.FullName ?? owner.Name;
                try { RuntimeHelpers.RunClassConstructor(owner.TypeHandle); }
                catch (Exception error) {
                    throw new InvalidOperationException("Contrato nativo: " + Phase +
                        " -> " + error.GetBaseException().Message, error);
                }
            }
            Phase = "Weaver scene metadata";
            // All three must be instance fields of type GameObject.
            foreach (string name in new[] { "heroTeleportObject", "preTeleportActivate",
                "chargeActivate" }) {
                FieldInfo field = FieldAccess.Field(typeof(WeaverLift), name);
                if (field.IsStatic || field.FieldType != typeof(GameObject))
                    throw new InvalidOperationException("WeaverLift changed " + name);
            }
            // The active lift must be a static WeaverLift field; the running routine must be an
            // instance Coroutine field.
            FieldInfo active = FieldAccess.Field(typeof(WeaverLift), "_isTeleportingLift");
            FieldInfo running = FieldAccess.Field(typeof(WeaverLift), "teleportRoutine");
            if (!active.IsStatic || active.FieldType != typeof(WeaverLift) ||
                running.IsStatic || running.FieldType != typeof(Coroutine)) {
                throw new InvalidOperationException(
                    "WeaverLift changed its active transport fields.");
            }
            // The cleanup method must be an instance method with no parameters returning void.
            if (typeof(WeaverLift).GetMethod("ChargeUpStopped",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null)?.ReturnType != typeof(void)) {
                throw new InvalidOperationException(
                    "WeaverLift changed its charge cleanup method.");
            }
            Phase = "Needolin metadata";
            Type region = typeof(HeroPerformanceRegion);
            // Instance fields on HeroPerformanceRegion, checked by the local InstanceField below.
            foreach (var field in new[] { new { Name = "isPerforming", Type = typeof(bool) },
                new { Name = "amplifyAudioSource", Type = typeof(AudioSource) },
                new { Name = "needolinAudioSource", Type = typeof(AudioSource) } })
                InstanceField(field.Name, field.Type);
            foreach (string effect in new[] { "amplifyEffect", "amplifyEffectB" })
                InstanceField(effect, typeof(Animator));
            foreach (string coroutine in new[] { "amplifyAudioFadeRoutine",
                "endAmplifyEffectRoutineA", "endAmplifyEffectRoutineB" })
                InstanceField(coroutine, typeof(Coroutine));
            // Both performance events must be static fields of type Action.
            foreach (string eventName in new[] { "StartedPerforming", "StoppedPerforming" }) {
                FieldInfo field = FieldAccess.Field(region, eventName);
                if (!field.IsStatic || field.FieldType != typeof(Action))
                    throw new InvalidOperationException("HeroPerformanceRegion changed " + eventName);
            }
            FieldInfo instance = FieldAccess.Field(region, "_instance");
            if (!instance.IsStatic || instance.FieldType != region)
                throw new InvalidOperationException("HeroPerformanceRegion changed its instance.");
            // Enum.GetValues returns values sorted by value, so this requires exactly three
            // members numbered 0, 1 and 2.
            Array states = Enum.GetValues(typeof(HeroPerformanceRegion.AffectedState));
            if (states.Length != 3 || Convert.ToInt32(states.GetValue(0)) != 0 ||
                Convert.ToInt32(states.GetValue(1)) != 1 ||
                Convert.ToInt32(states.GetValue(2)) != 2) {
                throw new InvalidOperationException("HeroPerformanceRegion changed its range states.");
            }
            // Local function used by the loops above; C# allows calling it before its declaration,
            // and it reads region from the enclosing method.
            void InstanceField(string name, Type expected) {
                FieldInfo field = FieldAccess.Field(region, name);
                if (field.IsStatic || field.FieldType != expected)
                    throw new InvalidOperationException("HeroPerformanceRegion changed " + name);
            }
            // Hook targets are inspected last, after every shape check has passed.
            Phase = "native hook signatures";
            PlannedHooks = NativeHooks.InspectTargets();
            Phase = "ready";
        }
    }
}
