/*
 * Runs the single live co-op session: eight seats, a registry that gives each spawned hero a
 * handle, and the party subsystems, all built against this instance. EnsureBound attaches seat 0
 * to the game's existing hero, manager and input handler, installs hooks and subscribes to level
 * unloading, while Join and ApplyController reserve guest seats and input devices. Tick checks
 * that the bound world is still current, spawns at most one guest per call from a staged inactive
 * prefab, and advances the subsystems, re-checking session and room after steps that can change
 * them. Bodies and pooled objects map back to seats through ActorMarker components cached in
 * owners and pooled, and lookups re-check the seat's handle. BeforeUnload retires guest bodies
 * when the room changes, ResetSession tears everything down while resetting blocks new work, and a
 * Dispose call made during a reset is deferred until that reset ends.
 */
#nullable disable
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using GlobalSettings;
using GlobalEnums;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using InControl;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Dispose does nothing after its first call, and a call made while a reset is in progress is
/// recorded in disposeAfterReset and replayed when that reset finishes.
/// </summary>
sealed class LocalSession : IDisposable
{
    /// <summary>
    /// Set by EnsureBound only after Context exists. It is cleared by a failed startup and by
    /// ResetSession, and only if it still points to this instance, so an older session never clears
    /// a newer one.
    /// </summary>
    internal static LocalSession Active;
    internal readonly Core.GameBuildProfile GameBuild;

    /// <summary>
    /// Fixed at eight seats. Index 0 is the primary seat bound to the game's own hero. Join,
    /// ApplyController and Leave accept only indices 1 to 7.
    /// </summary>
    internal readonly PlayerSlot[] Slots = new PlayerSlot[8];
    /// <summary>
    /// Register returns a handle for a seat's index, identity and hero. IsCurrent compares that
    /// handle with the seat's hero, and Retire invalidates it, so markers and closures that still
    /// hold an old handle stop resolving.
    /// </summary>
    internal readonly Core.ActorRegistry<HeroController> Registry = new();
    internal readonly PanelInput PanelInput = new();
    internal readonly SlotRemoval Removal = new();
    /// <summary>
    /// CancelWorldRoutines disposes a copy of this set, so routines may remove themselves from it
    /// while they are disposed.
    /// </summary>
    internal readonly HashSet<WorldRoutine> WorldRoutines = new();
    internal readonly ActorUnloadCallbacks UnloadCallbacks;
    /// <summary>
    /// The user-facing status line. Many steps overwrite it, and the last writer wins.
    /// </summary>
    internal string Status = "Prepara el grupo y aplica los controles antes de empezar.";
    internal GameManager Manager;
    internal InputHandler Input;
    internal ToolItemManager ToolManager;
    internal NativeContext Context;
    internal readonly LocalSettings Settings;
    internal readonly PartyLighting Lighting;
    internal readonly PartyAppearance Appearance;
    internal readonly PartyHaptics Haptics;
    internal readonly NativeHudArt HudArt;
    internal readonly PartyHealing Healing;
    internal readonly PartyRecovery Recovery;
    internal readonly PartyDeath Death;
    internal readonly PartyTransports Transports;
    internal readonly PartyProtection Protection;
    internal readonly PartyBounces Bounces;
    internal readonly PartyParticleHits ParticleHits;
    internal readonly PartySwitches Switches;
    internal readonly PartyPlatforms Platforms;
    internal readonly PartyTriggers Triggers;
    internal readonly PartyLobby Lobby;
    internal readonly PartyRoomArrival Arrival;
    internal readonly PersonalCheckpoints Checkpoints;
    internal readonly PartyCoal Coal;
    internal readonly PartyNailClashes NailClashes;
    internal readonly Func<PlayerSlot, InteractionBodyTargets> TargetBindings;
    internal readonly PanelPause PanelPause;
    internal readonly NativeMenuInput MenuInput;
    internal readonly PartyTransitions Transitions;
    internal readonly PartyInteractionRouting InteractionRouting;
    internal readonly PartyInteractions Interactions;
    internal readonly PartyInventory Inventory;
    internal readonly PartyBenches Benches;
    internal readonly PartyInteractionPrompts InteractionPrompts;
    internal readonly PartyAbyssWater AbyssWater;
    internal readonly PartyMaggots Maggots;
    internal readonly PartyFrost Frost;
    internal readonly PartyFleaGames FleaGames;
    internal readonly PartyCancellables Cancellations;
    internal readonly PartyActionCleanup ActionCleanup;
    internal readonly PartyDamage Damage;
    internal readonly CameraPositioning CameraPositions;
    internal readonly PartyScreenEffects ScreenEffects;
    internal readonly SlideSurfaceRouting Slides;
    internal readonly PartyArenas Arenas;
    internal readonly PartyPerformances Performances;
    internal readonly PartySequences Sequences;
    internal readonly PartyTestTools TestTools;
    internal readonly PartyMemories Memories;
    internal readonly SilkHeartWake MemoryWake;
    readonly SceneAudioArrival sceneAudio;
    readonly NeedolinRevealRecovery needolinReveal;
    internal readonly SceneEntryWaits EntryWaits;
    internal readonly PartySilkFinale SilkFinale;
    internal readonly PartyStoryEquipment StoryEquipment;
    internal readonly ShrineSkills ShrineSkills;
    internal readonly PartyDeliveries Deliveries;
    internal readonly LiftCameraMoves LiftCameras;
    internal readonly CompatibilityGate Compatibility;
    internal readonly LocalControls Controls;
    internal readonly SafeLanding Landing;
    internal readonly SilkRescue Rescue;
    internal readonly GroupCamera Camera;
    internal readonly EnemyTargets Enemies;
    internal readonly WorldContacts Contacts;
    internal readonly LocalProfiles Profiles;
    internal readonly SurfaceContacts Surfaces;
    internal Diagnostics.GameplayTrace Trace;
    /// <summary>
    /// Becomes true only after hooks are installed and the primary body is bound inside
    /// EnsureBound. It is reset to false by a failed startup and by ResetSession, and most
    /// per-frame work returns early while it is false.
    /// </summary>
    internal bool Bound;
    internal bool PanelOpen;
    readonly ConfigFile configuration;
    readonly ManualLogSource log;
    NativeHooks hooks;
    bool disposed;
    /// <summary>
    /// An unscaled-time gate for guest spawning. It moves forward by at least 0.15 s after each
    /// spawn attempt, and to 0.35 s ahead while no verified floor has been found.
    /// </summary>
    float nextSpawn;
    /// <summary>
    /// The single in-progress guest join: an inactive prefab instance kept across frames, together
    /// with the seat, its PlayerData and the room handle it was staged for. CurrentJoin compares
    /// all three before the staged body or point is reused.
    /// </summary>
    GameObject joiningBody;
    PlayerSlot joiningSeat;
    PlayerData joiningData;
    Vector3 joiningPoint;
    int joiningRoom;
    float joinStartedAt;
    /// <summary>
    /// Open-instance delegates to two non-public InputHandler methods, created once with Harmony's
    /// AccessTools. UpdateQueue invokes them on the shared Input for guest seats.
    /// </summary>
    readonly Action<InputHandler> updateQueue;
    readonly Action<InputHandler> playingInput;
    /// <summary>
    /// While true, AcceptsNewWork is false. It is set during startup rollback and ResetSession, and
    /// disposeAfterReset records a Dispose call that arrived in the meantime.
    /// </summary>
    bool resetting;
    bool disposeAfterReset;
    /// <summary>
    /// The Unity scene handle and name of the room the session currently considers active. Tick
    /// compares the handle with the active scene each time it runs to detect a room change.
    /// </summary>
    int roomHandle;
    string room = "";
    /// <summary>
    /// Maps each component of a bound body or pooled object to its ActorMarker, and Resolve adds
    /// marker lookups to it. Entries are removed when a body retires or a pooled object is
    /// forgotten, and the whole map is cleared on reset.
    /// </summary>
    readonly Dictionary<Component, ActorMarker> owners = new(Core.ReferenceComparer<Component>.Instance);
    /// <summary>
    /// The pooled or cloned objects routed to a seat through BindPooled, keyed by root object.
    /// RetireBody and ResetSession walk it to recycle, deactivate or forget a seat's objects.
    /// </summary>
    readonly Dictionary<GameObject, ActorMarker> pooled = new(Core.ReferenceComparer<GameObject>.Instance);

    internal PlayerSlot Primary => Slots[0];
    internal bool AcceptsNewWork => !resetting && !disposed;
    /// <summary>
    /// Counts seats that are Ready and still have a hero, seat 0 included. Example: primary plus
    /// two ready guests plus one still initializing gives 3.
    /// </summary>
    internal int Count { get { var n = 0; foreach (var p in Slots) if (p.Ready && p.Hero) n++; return n; } }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the last group reads as: primary recovery is
    /// active, or the primary hero is in position, not transitioning and not dead. A recovering
    /// primary therefore keeps the room usable even while it is not in position.
    /// </summary>
    internal bool RoomReady => AcceptsNewWork && Bound && Manager && Primary.Hero && Manager.HasFinishedEnteringScene && Manager.IsGameplayScene() && !Manager.IsInSceneTransition && !Death.Active && (Recovery.Active(Primary) || Primary.Hero.isHeroInPosition && !Primary.Hero.cState.transitioning && !Primary.Hero.cState.dead);
    internal bool PresentationAllowed => RoomReady && Manager.GameState == GameState.PLAYING && !Manager.isPaused && !Primary.Data.isInventoryOpen && !Inventory.Active && PlayingUi();
    /// <summary>
    /// A missing UI object counts as the playing state.
    /// </summary>
    static bool PlayingUi() { var ui = NativeSceneObjects.UI; return !ui || ui.uiState == UIState.PLAYING; }
    /// <summary>
    /// Adds to PresentationAllowed that the F8 panel is closed, the window has focus, the
    /// compatibility gate is not blocking input and no transition is starting.
    /// </summary>
    internal bool GameplayAllowed => PresentationAllowed && !PanelOpen && Application.isFocused && !Compatibility.BlocksInput && !Transitions.Starting;
    internal int RoomHandle => roomHandle;
    internal string RoomName => room;
    /// <summary>
    /// The strictest gate, and the one used for guest spawning. It also requires that no transition
    /// is pending, no shared weakness, cinematic, transport or lift travel blocks it, and that the
    /// memory-wake subsystem is not holding guests. A null MemoryWake counts as not holding.
    /// </summary>
    internal bool GuestEntryAllowed =>
        PresentationAllowed && Application.isFocused && !Compatibility.BlocksInput && !Transitions.Starting &&
        !Transitions.Pending && !SharedWeakness.Active(this) && !Sequences.CinematicActive && !Transports.Busy &&
        !UnderworksLift.BlocksTravel(this) && MemoryWake?.HoldingGuests != true;
    // One live, persistent session may own an action set for every assigned slot.
    // Never create an additional source context for the same device.

    internal LocalSession(
        ConfigFile config,
        ManualLogSource logger,
        Core.GameBuildProfile gameBuild)
    {
        // Creates a new InteractionBodyTargets for every call. The lambda captures this session.
        TargetBindings = p => new InteractionBodyTargets(this, p);
        TestTools = new PartyTestTools(this);
        GameBuild = gameBuild;
        // Runs before any field or subsystem is set up, so an exception here aborts construction
        // and no session is created.
        NativePreflight.Run();
        log = logger;
        configuration = config;
        // Config writes are batched instead of saved on every set. FlushConfig persists them at
        // the end of this constructor, when F8 closes and on Dispose.
        config.SaveOnConfigSet = false;
        Settings = new LocalSettings(config);
        Damage = new PartyDamage(this);
        Compatibility = new CompatibilityGate();
        PanelPause = new PanelPause(null, this);
        MenuInput = new NativeMenuInput(this, null, null, null);
        ScreenEffects = new PartyScreenEffects(this, null);
        Slides = new SlideSurfaceRouting(this, null);
        Arenas = new PartyArenas(this);
        // Each seat gets a persistent GUID identity from the config. A fresh GUID is the default
        // on first bind.
        for (var index = 0; index < Slots.Length; index++)
        {
            var identity = config.Bind("Players", "Player" + (index + 1) + "Identity",
                Guid.NewGuid().ToString("D"),
                "Identidad persistente del jugador.");
            // A stored value that cannot be parsed, or that parses to Guid.Empty, is replaced with
            // a new GUID and written back, so every seat is built with a non-empty identity that
            // later runs reuse.
            if (!Guid.TryParse(identity.Value, out var parsed) || parsed == Guid.Empty)
            {
                parsed = Guid.NewGuid();
                identity.Value = parsed.ToString("D");
            }
            Slots[index] = new PlayerSlot(index, parsed);
        }
        CameraPositions = new CameraPositioning(this);
        Controls = new LocalControls(this, config);
        Lobby = new PartyLobby(this, config);
        Landing = new SafeLanding(this);
        Rescue = new SilkRescue(this);
        Camera = new GroupCamera(this);
        Enemies = new EnemyTargets(this);
        Contacts = new WorldContacts(this);
        Profiles = new LocalProfiles(this);
        Surfaces = new SurfaceContacts(this);
        Lighting = new PartyLighting(this);
        Appearance = new PartyAppearance(this);
        Haptics = new PartyHaptics(this);
        Interactions = new PartyInteractions(this);
        InteractionRouting = new PartyInteractionRouting(this);
        Transitions = new PartyTransitions(this);
        UnloadCallbacks = new ActorUnloadCallbacks(this);
        Inventory = new PartyInventory(this);
        Benches = new PartyBenches(this);
        HudArt = new NativeHudArt(this);
        Protection = new PartyProtection(this);
        Recovery = new PartyRecovery(this);
        Death = new PartyDeath(this);
        Healing = new PartyHealing(this);
        Transports = new PartyTransports(this);
        Bounces = new PartyBounces(this);
        ParticleHits = new PartyParticleHits(this);
        Switches = new PartySwitches(this);
        Platforms = new PartyPlatforms(this);
        Triggers = new PartyTriggers(this);
        Performances = new PartyPerformances(this);
        Sequences = new PartySequences(this);
        Arrival = new PartyRoomArrival(this);
        MemoryWake = new SilkHeartWake(this);
        EntryWaits = new SceneEntryWaits(this);
        SilkFinale = new PartySilkFinale(this);
        Memories = new PartyMemories(this);
        StoryEquipment = new PartyStoryEquipment(this);
        Deliveries = new PartyDeliveries(this);
        LiftCameras = new LiftCameraMoves(this);
        InteractionPrompts = new PartyInteractionPrompts(this);
        AbyssWater = new PartyAbyssWater(this);
        Maggots = new PartyMaggots(this);
        Frost = new PartyFrost(this);
        FleaGames = new PartyFleaGames(this);
        Cancellations = new PartyCancellables(this);
        ActionCleanup = new PartyActionCleanup(this);
        Checkpoints = new PersonalCheckpoints(this);
        NailClashes = new PartyNailClashes(this);
        // AccessTools.Method looks up the named non-public methods by name, and MethodDelegate
        // binds them as delegates taking the InputHandler as their argument.
        updateQueue = AccessTools.MethodDelegate<Action<InputHandler>>(
            AccessTools.Method(typeof(InputHandler), "UpdateButtonQueueing"));
        playingInput = AccessTools.MethodDelegate<Action<InputHandler>>(
            AccessTools.Method(typeof(InputHandler), "PlayingInput"));
        // Saves the identities bound above. A save failure only sets Status and a warning, and
        // construction continues.
        FlushConfig();
        needolinReveal = new NeedolinRevealRecovery(this);
        sceneAudio = new SceneAudioArrival(this);
        ShrineSkills = new ShrineSkills(this);
        Coal = new PartyCoal(this);
    }

    /// <summary>
    /// Throws while the session is closing or before a playable gameplay scene is fully entered.
    /// Once Bound is true it returns immediately, so Join and ApplyController can call it on every
    /// use.
    /// </summary>
    internal void EnsureBound()
    {
        if (!AcceptsNewWork) throw new InvalidOperationException(
            "La sesión cooperativa se está cerrando.");
        if (Bound) return;
        var hero = HeroController.UnsafeInstance;
        var gameManager = GameManager.UnsafeInstance;
        if (!hero || !gameManager || hero.playerData == null || !gameManager.HasFinishedEnteringScene ||
            !gameManager.IsGameplayScene() || gameManager.IsInSceneTransition)
            throw new InvalidOperationException(
                "Entra en una partida y espera a poder mover a Hornet.");
        // Disposes any hooks instance still held before the seat and a new NativeHooks are set up,
        // so two installations never coexist.
        ReleaseStartupHooks();

        Manager = gameManager;
        Input = gameManager.inputHandler;
        ToolManager = ManagerSingleton<ToolItemManager>.UnsafeInstance;
        if (!Input || !ToolManager) throw new InvalidOperationException(
            "Los controles todavía no están preparados.");
        // Seat 0 adopts the game's own hero, PlayerData and input actions rather than a spawned
        // copy, and is registered at index 0 with its persistent identity.
        Primary.Hero = hero;
        Primary.Data = hero.playerData;
        Primary.Actions = Input.inputActions;
        Primary.Requested = Primary.Ready = true;
        Primary.SilkMaximum = Primary.Data.CurrentSilkMax;
        Primary.HealthMaximum = Primary.Data.CurrentMaxHealth;
        Primary.DeviceLabel = "Principal";
        Primary.Handle = Registry.Register(0, Primary.Identity, hero);
        // Context and Active are set before the try block, so hooks installed inside it can
        // already reach this session. A failure then rolls both back.
        Context = new NativeContext(this);
        Active = this;
        LocalProfiles.Campaign profileCampaign = null;
        // Any exception from here on runs the rollback below with the original error kept for
        // rethrow.
        try
        {
            profileCampaign = Profiles.BeginCampaign();
            Context.InitialisePrimaryInput();
            hooks = new NativeHooks(this, false);
            hooks.Install();
            BindBody(Primary);
            Context.RefreshPrimaryInput();
            Bound = true;
            Inventory.Prepare();
            var scene = SceneManager.GetActiveScene();
            room = scene.name;
            roomHandle = scene.handle;
            Manager.UnloadingLevel += OnUnloadingLevel;
            hooks.WriteManifest();
            Lighting.Register(Primary);
            Lighting.Install();
            ScreenEffects.Install();
        }
        catch (Exception error)
        {
            // Setting resetting makes AcceptsNewWork false during rollback, so a Dispose call
            // reached from a cleanup step is deferred to disposeAfterReset instead of running in
            // the middle.
            resetting = true;
            var failures = new List<Exception>();
            try
            {
                // Every undo step runs even if an earlier one throws. Their failures are collected
                // and the original error is reported first.
                StartupCleanup(failures,
                    () => { if (Manager) Manager.UnloadingLevel -= OnUnloadingLevel; },
                    () => { if (ReferenceEquals(Active, this)) Active = null; },
                    Inventory.Clear,
                    ScreenEffects.Dispose,
                    Lighting.Dispose,
                    Appearance.Reset,
                    ReleaseStartupHooks,
                    () => RemoveMarker(hero),
                    owners.Clear,
                    Registry.Clear);
            }
            finally
            {
                // The primary seat is emptied in a finally block, so it is left unbound even if a
                // cleanup step threw. EndCampaign receives null when BeginCampaign itself failed.
                Primary.Ready = Primary.Requested = false;
                Primary.Hero = null;
                Primary.Charge = null;
                Bound = false;
                StartupCleanup(failures, () => Profiles.EndCampaign(profileCampaign));
                resetting = false;
                // A Dispose call deferred during rollback runs here after resetting is cleared, so
                // it performs a full dispose rather than deferring again.
                if (disposeAfterReset)
                {
                    disposeAfterReset = false;
                    StartupCleanup(failures, Dispose);
                }
            }
            // If rollback also failed, the startup error leads an AggregateException. Otherwise
            // the original exception is rethrown unchanged.
            if (failures.Count > 0)
            {
                failures.Insert(0, error);
                throw new AggregateException(
                    "Cyrorix startup failed; rollback also encountered errors", failures);
            }
            throw;
        }
    }
    void ReleaseStartupHooks()
    {
        if (hooks == null) return;
        hooks.Dispose();
        hooks = null;
    }
    /// <summary>
    /// Runs each action in order and appends every exception to errors rather than stopping, so
    /// later undo steps still run after an earlier one fails.
    /// </summary>
    internal static void StartupCleanup(List<Exception> errors, params Action[] actions)
    {
        foreach (var action in actions) try { action(); } catch (Exception error) { errors.Add(error); }
    }

    /// <summary>
    /// Reserves a guest seat and its input but does not spawn a body; Tick spawns it once a safe
    /// point exists. The checks run in order: index range, seat not being removed or exiting,
    /// session bound (binding it if needed), then seat not already taken.
    /// </summary>
    internal void Join(int index, InputDevice device = null)
    {
        if (index < 1 || index > 7) throw new ArgumentOutOfRangeException(nameof(index));
        var p = Slots[index];
        if (Removal.Active(p)) throw new InvalidOperationException(
            "Esta plaza todavía se está retirando; espera a que termine.");
        if (p.ExitPending) throw new InvalidOperationException(
            "La retirada anterior no terminó. Reinténtala desde F8 antes de reutilizar esta plaza.");
        EnsureBound();
        if (p.Requested) throw new InvalidOperationException("Esta plaza ya está ocupada.");
        // A null device means a keyboard seat, represented by InputDevice.Null, and only real
        // devices must be attached. Example: Join(2) builds keyboard actions for P3, while Join(2,
        // pad) requires pad.IsAttached.
        device ??= InputDevice.Null;
        HeroActions created = null;
        var excluded = false;
        if (device != InputDevice.Null && !device.IsAttached)
            throw new InvalidOperationException("Conecta primero el mando.");
        try
        {
            created = device == InputDevice.Null ? Controls.Keyboard(index) : Controls.Controller(index, device);
            // The new action set starts disabled. Tick enables it each frame only when
            // MenuInput.ActionsAllowed and the lift check permit it.
            created.Enabled = false;
            // The pad is excluded from the primary action set so it does not also drive P1.
            // excluded records whether this call added the exclusion, so rollback removes only
            // what it added.
            if (device != InputDevice.Null &&
                !Primary.Actions.ExcludeDevices.Contains(device))
            {
                Primary.Actions.ExcludeDevices.Add(device);
                excluded = true;
            }

            // The guest gets its own PlayerData partition derived from the primary, with stored
            // memory state and amounts cleared. Its profile is marked unloaded so Started will
            // load it.
            p.Data = PlayerDataPartition.Create(Primary.Data);
            p.PendingShardPickups = 0;
            p.Data.HasStoredMemoryState = false;
            p.Data.PreMemoryState = default;
            PlayerDataPartition.ClearAmounts(p.Data);
            p.ProfileLoaded = false;
            p.DeferredProfile = null;
            Memories.Forget(p);
            p.Tools.Seed(ToolManager);
            p.Actions = created;
            p.OwnsActions = true;
            p.Device = device;
            p.Controller = ControllerIdentity.Of(device);
            p.DeviceLabel = device == InputDevice.Null ? "Teclado" : device.Name;
            p.ExcludedDeviceAdded = excluded;
            p.ControllerAttached = device.IsAttached;
            // Only gamepads must return to neutral before their input counts, and a keyboard seat
            // never waits for it.
            p.ControllerNeedsNeutral = device != InputDevice.Null;
            // Requested is set near the end of the reservation. Tick treats a Requested,
            // connected, not-ready seat as waiting to spawn.
            p.Requested = true;
            p.Error = "";
            Lobby?.Joined(index, device);
            Status = "P" + (index + 1) + " se incorporará cuando haya un lugar seguro.";
            TryReportFlow("join", "seat reserved; waiting for safe spawn", index + 1);
        }
        catch
        {
            created?.Destroy();
            if (excluded) Primary.Actions.ExcludeDevices.Remove(device);
            throw;
        }
    }
    internal void AssignDevice(int index, InputDevice device, string profile = null)
        => ApplyController(index, device, profile, false);

    internal void ReconnectController(int index, InputDevice device)
        => ApplyController(index, device, null, true);

    /// <summary>
    /// Shared by AssignDevice, which needs the F8 panel open and may load a profile, and
    /// ReconnectController, which works with the panel closed and returns early if the seat is
    /// already connected.
    /// </summary>
    void ApplyController(int index, InputDevice device, string profile, bool reconnect)
    {
        if (index < 1 || index > 7) throw new ArgumentOutOfRangeException(nameof(index));
        var p = Slots[index];
        if (Removal.Active(p)) throw new InvalidOperationException(
            "Esta plaza todavía se está retirando; espera a que termine.");
        if (p.ExitPending) throw new InvalidOperationException(
            "La retirada anterior no terminó. Reinténtala desde F8 antes de reutilizar esta plaza.");
        EnsureBound();
        if (!p.Requested || (!reconnect && !PanelOpen))
            throw new InvalidOperationException(
                "Selecciona en F8 un jugador unido.");
        if (reconnect && p.Connected) return;
        // Only an attached, non-passive real device may be applied. The keyboard placeholder is
        // rejected here.
        if (device == InputDevice.Null || !device.IsAttached || device.Passive)
            throw new InvalidOperationException("Conecta primero el mando.");
        // A device is refused if the lobby reserved it for another seat, if it is the primary's
        // device or the primary reservation, or if any other seat that is requested or still
        // exiting already uses it.
        if (Lobby?.Reserved(device, index) == true)
            throw new InvalidOperationException(
                "Ese mando está reservado para otra plaza.");
        if (Primary.Actions.Device == device || Lobby?.PrimaryReservation == device)
            throw new InvalidOperationException(
                "Este mando está fijado a P1.");
        foreach (var other in Slots)
            if (other != p && (other.Requested || other.ExitPending) &&
                other.Device == device)
                throw new InvalidOperationException(
                    "Ese mando tiene otro jugador.");

        var oldDevice = p.Device;
        var unchanged = oldDevice == device;
        // Re-applying the same connected device without a profile changes nothing.
        if (unchanged && profile == null && p.Connected) return;
        // A keyboard seat needs a profile to move to a controller, because its keyboard bindings
        // cannot simply be pointed at a pad. Example: P2 on keyboard, AssignDevice(1, pad) with no
        // profile throws.
        if (profile == null && oldDevice == InputDevice.Null)
            throw new InvalidOperationException(
                "Aplica un perfil de mando para cambiar este jugador.");
        // Every field the try block changes is captured first so a failure can restore them. The
        // current profile is saved only when a new one is about to be loaded over it.
        var oldProfile = profile == null ? null : p.Actions.Save();
        var oldExcluded = p.ExcludedDeviceAdded;
        var oldAttached = p.ControllerAttached;
        var oldNeedsNeutral = p.ControllerNeedsNeutral;
        var oldIdentity = p.Controller;
        var oldLabel = p.DeviceLabel;
        var added = !Primary.Actions.ExcludeDevices.Contains(device);
        if (added) Primary.Actions.ExcludeDevices.Add(device);
        try
        {
            Haptics.Retire(p);
            if (profile != null) p.Actions.Load(profile);
            p.Actions.Device = device;
            PartyControllers.ClearOwnInput(p);
            p.Device = device;
            p.Controller = ControllerIdentity.Of(device);
            p.DeviceLabel = device.Name;
            // The seat owns the exclusion if this call added it, or if the device is unchanged and
            // the seat already owned it. Example: re-applying the same pad with a new profile
            // keeps an exclusion P3 added at Join.
            p.ExcludedDeviceAdded = added || (unchanged && oldExcluded);
            p.ControllerAttached = true;
            p.ControllerNeedsNeutral = true;
            Lobby?.Joined(index, device, profile);
            // The old device's exclusion is removed only after everything else succeeds, and only
            // when the device changed and this seat had added that exclusion.
            if (!unchanged && oldExcluded)
                Primary.Actions.ExcludeDevices.Remove(oldDevice);
        }
        catch
        {
            p.Device = oldDevice;
            p.Controller = oldIdentity;
            p.DeviceLabel = oldLabel;
            p.ExcludedDeviceAdded = oldExcluded;
            p.ControllerAttached = oldAttached;
            p.ControllerNeedsNeutral = oldNeedsNeutral;
            try
            {
                if (oldProfile != null) p.Actions.Load(oldProfile);
            }
            finally
            {
                p.Actions.Device = oldDevice;
                if (added) Primary.Actions.ExcludeDevices.Remove(device);
            }
            throw;
        }
        // Status is changed only for a panel assignment. Reconnects and assignments are both
        // traced.
        if (!reconnect)
            Status = "Mando de " + Settings.Name(index) +
                     " reasignado. Cierra F8 para continuar.";
        TryReportFlow("input", reconnect
            ? "controller reconnected to live seat"
            : "controller applied to live seat", index + 1);
    }

    internal void Tick()
    {
        // While unbound only the lobby ticks. Bound and AcceptsNewWork are read again afterwards,
        // and the rest of Tick runs only if they now hold.
        if (!AcceptsNewWork) return;
        if (!Bound)
        {
            Lobby?.Tick();
            if (!Bound || !AcceptsNewWork) return;
        }
        // Tick itself must run outside any seat context that Context.Enter opened.
        Context.AssertOutside();
        if (!VerifyCampaign()) return;
        CheckJoinPreparation();
        // If the game's hero singleton or the manager's PlayerData no longer match what seat 0
        // holds, the world has been replaced. A root repair is tried first, and the session is
        // reset only if that fails.
        if (!Manager || !Primary.Hero ||
            !ReferenceEquals(HeroController.UnsafeInstance, Primary.Hero) ||
            !ReferenceEquals(Manager.playerData, Primary.Data))
        {
            if (TryRepairRootAtStableBoundary()) return;
            ResetSession();
            Status = Lobby?.Count > 1
                ? "La partida cambió. El grupo preparado esperará a la nueva carga."
                : "La partida cambió. Únete de nuevo desde F8.";
            return;
        }
        // A primary input pointer mismatch only ends this tick if the repair succeeds. Otherwise
        // the input is refreshed and the tick continues.
        if (Input && !Context.PrimaryPointersMatch() && TryRepairRootAtStableBoundary()) return;
        Context.RefreshPrimaryInput();
        SyncSilkProgression();
        Lobby?.Tick();
        PartyControllers.Sync(this);
        Appearance.Tick();
        var scene = SceneManager.GetActiveScene();
        // On a room change this call only records the new room and warms the arrival. Seat
        // processing waits for the next tick.
        if (scene.handle != roomHandle)
        {
            // A destination entering callback deliberately runs before Unity's
            // SceneManager reports the loaded scene. Treating that as an external
            // reload would discard the arrival before it can be presented.
            if (Arrival?.LoadedDestination(scene.handle, scene.name) != true)
                BeforeUnload(scene.handle);
            room = scene.name; roomHandle = scene.handle;
            Arrival?.Warm(Time.frameCount);
            return;
        }
        // This is the recurring guard after steps that can reenter the game: when the step reports
        // work, the tick stops if the session was unbound, replaced as Active, lost its native
        // identity or changed rooms meanwhile.
        if (CinematicRestoration.TickPending(this, session =>
                session.Bound && !session.Manager.IsInSceneTransition &&
                !session.Manager.isPaused && !session.PanelOpen &&
                !session.Inventory.Active && Application.isFocused)
            && (!Bound || !ReferenceEquals(Active, this) ||
               !NativeIdentityCurrent ||
               SceneManager.GetActiveScene().handle != roomHandle)) return;
        if ((sceneAudio?.Tick(scene, Time.unscaledDeltaTime) == true ||
             EntryWaits?.Tick() == true ||
             MemoryWake?.Tick(Time.unscaledDeltaTime) == true) &&
            (!Bound || !AcceptsNewWork || !ReferenceEquals(Active, this) ||
             !NativeIdentityCurrent || SceneManager.GetActiveScene().handle != roomHandle)) return;
        if (needolinReveal?.Tick(scene.handle, scene.name, Time.unscaledDeltaTime) == true &&
            (!Bound || !AcceptsNewWork || !ReferenceEquals(Active, this) ||
             !NativeIdentityCurrent || SceneManager.GetActiveScene().handle != roomHandle)) return;
        // A host pause is a game pause, the F8 panel or lost focus. It stops lifetimes and waits,
        // while unpausedNativeFrame additionally requires the inventory to be closed.
        bool hostPaused = Manager.isPaused || PanelOpen || !Application.isFocused;
        float unscaledFrame = Time.unscaledDeltaTime;
        Inventory.Tick();
        Inventory.TrySeatedPrimaryShortcut();
        // Transition lifetimes receive a zero delta while paused or in the inventory, so their
        // timers freeze rather than expire behind a menu.
        Transitions.Lifetimes.Tick(hostPaused || Inventory.Active ? 0 : unscaledFrame);
        Transitions.TickWait(unscaledFrame, hostPaused);
        Arrival?.Warm(Time.frameCount);
        // Gameplay subsystems use scaled deltaTime, while UI, transition and lifetime timers use
        // unscaled time, so time-scale effects slow only the former.
        float gameplayFrame = Time.deltaTime;
        bool unpausedNativeFrame = !hostPaused && !Inventory.Active;
        SilkFinale?.Tick(gameplayFrame, unpausedNativeFrame);
        ActThreeWeakness.Tick(this, unscaledFrame, unpausedNativeFrame);
        SharedWeakness.Tick(this, gameplayFrame, unpausedNativeFrame);
        WeakEventRecovery.Tick(this, gameplayFrame, unpausedNativeFrame);
        if (unpausedNativeFrame)
        {
            DialogueHandoff.Tick(this, gameplayFrame);
            // A grand-gate step that reports handling ends the tick at once, with no revalidation
            // needed.
            if (GameplayAllowed && GrandGateControl.Tick(this, gameplayFrame)) return;
            if (GameplayAllowed && Sequences?.SharedCinematic != true &&
                SequenceControlRecovery.Tick(this, gameplayFrame) &&
                (!Bound || !AcceptsNewWork || !ReferenceEquals(Active, this) ||
                 !NativeIdentityCurrent || SceneManager.GetActiveScene().handle != roomHandle))
                return;
        }
        CanvasMessages.Tick(this);
        // Menu windows advance only on unpaused, room-ready, non-transition frames; otherwise they
        // receive a zero delta.
        MenuWindows.Tick(this, unpausedNativeFrame && RoomReady &&
            !Manager.IsInSceneTransition ? unscaledFrame : 0);
        if (!Bound || !AcceptsNewWork || !NativeIdentityCurrent ||
            SceneManager.GetActiveScene().handle != roomHandle) return;
        if (InteractionRouting.Approaches.TickWaiting(unscaledFrame) ||
            InteractionRouting.TryRecoverSilentDialogue(unscaledFrame))
        {
            if (!Bound || !AcceptsNewWork || !ReferenceEquals(Active, this) || !NativeIdentityCurrent ||
                SceneManager.GetActiveScene().handle != roomHandle) return;
        }
        UiMessages.Tick(this);
        UpgradeCinematics.Tick(this, false);
        ReceptacleUnlocks.Tick(this);
        InteractionRouting.Tick();
        Performances.Tick();
        StoryEquipment.Tick();
        Memories.Tick();
        ShrineSkills?.Tick(unscaledFrame);
        Protection.Purge();
        Transports.Tick();
        Death.Tick();
        AbyssWater?.Tick();
        Maggots?.Tick(Time.deltaTime);
        Deliveries.Tick(Time.deltaTime, Time.frameCount, !PanelOpen && !Inventory.Active &&
                                                         !Manager.isPaused && Manager.GameState == GameState.PLAYING &&
                                                         !Manager.IsInSceneTransition && Manager.HasFinishedEnteringScene &&
                                                         !Death.Active && Application.isFocused);
        // Deferred recovery cleanup can retire or move actors, so the world is validated again if
        // it ran.
        if (Recovery.TickDeferredCleanup() && (!Bound || !AcceptsNewWork || !NativeIdentityCurrent ||
                                          SceneManager.GetActiveScene().handle != roomHandle)) return;
        // When the room is not ready, transient prompts, platforms and rescues are cleared and the
        // camera is told the room is unavailable. No seat is processed, so no guest can spawn or
        // act.
        if (!RoomReady)
        {
            InteractionPrompts?.Clear();
            Platforms.Clear();
            Switches.Tick();
            Triggers.Tick();
            Rescue.CancelAll();
            Camera.RoomUnavailable();
            return;
        }
        // Seats being removed, unrequested seats and seats held by a room arrival are skipped.
        // Everything after this runs per remaining seat, with guest-only work below the seat 0
        // check.
        foreach (var p in Slots)
        {
            if (Removal.Active(p)) continue;
            if (!p.Requested) continue;
            if (Arrival?.Holds(p) == true) continue;
            if (p.Ready && p.Hero)
            {
                // A live seat is frozen when its controller is disconnected, or, for guests only,
                // while compatibility blocks input. Velocity, physics simulation, haptics and own
                // input are changed only when the hold state flips, not every frame.
                bool shouldHold = !p.Connected || (p.Index != 0 && Compatibility.BlocksInput);
                if (shouldHold != p.Suspended)
                {
                    p.Suspended = shouldHold;
                    if (shouldHold) Haptics.Retire(p);
                    var rb = p.Hero.Body;
                    // Velocity is cleared on non-static bodies only. p.Simulation computes the
                    // resulting simulated flag from the current one.
                    if (rb.bodyType != RigidbodyType2D.Static) rb.linearVelocity = Vector2.zero;
                    rb.simulated = shouldHold
                        ? p.Simulation.Hold(rb.simulated)
                        : p.Simulation.Release(rb.simulated);
                    PartyControllers.ClearOwnInput(p);
                }
                // The ActorPreparation is taken before the hook call. Afterwards, a failed global
                // check ends the whole tick, while a failed seat check only skips this seat.
                var arrivalHit = new ActorPreparation(this, p);
                if (NativeHooks.ClearInterruptedHits(this, p))
                {
                    if (!Bound || !AcceptsNewWork || !ReferenceEquals(Active, this) ||
                        Context.Current != null || !NativeIdentityCurrent ||
                        SceneManager.GetActiveScene().handle != roomHandle || !RoomReady) return;
                    if (!arrivalHit.Current || !p.Requested || !p.Ready || Removal.Active(p) ||
                        Arrival?.Holds(p) == true) continue;
                }
                var pendingSteam = new ActorPreparation(this, p);
                if (NativeHooks.ObservePendingSteam(this, p, Time.deltaTime))
                {
                    if (!Bound || !AcceptsNewWork || !ReferenceEquals(Active, this) ||
                        Context.Current != null || !NativeIdentityCurrent ||
                        SceneManager.GetActiveScene().handle != roomHandle || !RoomReady) return;
                    if (!pendingSteam.Current || !p.Requested || !p.Ready || Removal.Active(p) ||
                        Arrival?.Holds(p) == true) continue;
                }
                Checkpoints.Tick(p, Time.unscaledTime);
            }
            if (p.CarriedKnockout != null && GameplayAllowed && p.Connected && !p.Suspended)
                Recovery.RestoreCarriedKnockout(p);
            if (p.Index == 0) continue;
            // A seat with an error is not spawned. If it owns the open inventory, its actions are
            // disabled and the inventory is asked to close first; otherwise a ready or
            // initializing body is retired.
            if (p.Error.Length > 0)
            {
                if (ReferenceEquals(Inventory.Owner, p))
                {
                    p.Actions.Enabled = false;
                    Inventory.RequestClose();
                }
                else if (p.Ready || p.Initializing)
                    RetireBody(p);
                continue;
            }
            // A ready seat whose hero object was destroyed elsewhere is retired and left with an
            // error until it is removed and joined again.
            if (p.Ready && !p.Hero)
            {
                RetireBody(p);
                p.Error = "El cuerpo desapareció; retira esta plaza y vuelve a unirla.";
                continue;
            }
            // Both operands of | are evaluated. A seat spawns either through the normal entry gate
            // with the panel closed, or when a shared-weakness join anchor exists and no panel,
            // inventory, pause, compatibility block or starting transition is in the way.
            if (!p.Ready && !p.Initializing && p.Connected && Arrival?.WaitingForArrival(p) != true && Time.unscaledTime >= nextSpawn)
            {
                var anchored = SharedWeakness.JoinAnchor(this, p) != null && !PanelOpen && !Inventory.Active &&
                               !hostPaused && !Compatibility.BlocksInput && !Transitions.Starting;
                if ((!PanelOpen && GuestEntryAllowed) | anchored)
                {
                    try { Spawn(p); }
                    catch (Exception e)
                    {
                        p.Error = e.Message; log.LogError("P" + (p.Index + 1) + " spawn: " + e);
                        RetireBody(p);
                    }
                    // After one spawn attempt, successful or not, the loop breaks, so later seats
                    // wait at least 0.15 s of unscaled time. Example: P2 attempts at 10.00 and P3
                    // can try from 10.15.
                    nextSpawn = Mathf.Max(nextSpawn, Time.unscaledTime + .15f);
                    break;
                }
            }
            if (!p.Ready || !p.Hero) continue;
            // Zero health starts recovery only once: not while down, carrying a knockout, already
            // recovering, in a party death, paused, disconnected, suspended, exiting or held.
            // Recovery.Begin can change the room or seat, so both are checked again.
            if (p.Data.health <= 0 && !p.Down && p.CarriedKnockout == null && !Recovery.Active(p) &&
                !Death.Active && GameplayAllowed && p.Connected && !p.Suspended &&
                !p.WaitingForExit && Arrival?.Holds(p) != true)
            {
                Recovery.Begin(p, false);
                if (!Bound || !AcceptsNewWork || !RoomReady) return;
                if (!p.Ready || !IsCurrent(p)) continue;
            }
            // Guest actions are re-enabled or disabled every frame from the menu gate and the lift
            // hold, so a guest stops responding as soon as gameplay is disallowed.
            p.Actions.Enabled = MenuInput.ActionsAllowed(p, GameplayAllowed) &&
                                !UnderworksLift.Holds(this, p);
            // Unlocks and appearance are shared from the primary at most once per 0.75 s of
            // unscaled time, not every frame.
            if (Time.unscaledTime >= p.NextUnlockSync)
            {
                // Masks and abilities restore gradually by design. Share that
                // progression without copying the transient world health throttle.
                PlayerDataPartition.ShareUnlocks(Primary.Data, p.Data);
                p.NextUnlockSync = Time.unscaledTime + .75f;
                ApplyAppearance(p);
            }
            // When the primary's base health changes, CharmUpdate runs inside the guest's context
            // to recompute its derived stats. Storing the new base means it runs once per change.
            if (p.HealthBase != Primary.Data.maxHealthBase)
            {
                using var bootstrap = Context.Enter(p);
                p.Hero.CharmUpdate();
                p.HealthBase = Primary.Data.maxHealthBase;
            }
        }
        // Updraft volumes are advanced after the seat loop, and the world is validated again
        // before the room-wide subsystems run.
        NativeHooks.TickUpdraftVolumes(this);
        if (!Bound || !AcceptsNewWork || !NativeIdentityCurrent ||
            SceneManager.GetActiveScene().handle != roomHandle) return;
        FleaGames?.Tick();
        ParticleHits?.Tick(roomHandle);
        Coal?.Tick();
        Benches.Tick();
        Transitions.Tick();
        Arenas?.Tick(Time.deltaTime);
        Recovery.Tick();
        Lighting.FollowLivingDarkness();
        Rescue.Tick();
        Rescue.TickOffscreen();
        Switches.Tick(session => session.GameplayAllowed);
        Platforms.Tick();
        Triggers.Tick();
        InteractionPrompts?.Tick();
        // Protection advances for every seat. The timer's active flag needs presentation allowed,
        // no panel, no starting transition, and a ready, connected, unsuspended seat that is not
        // down, exiting or a rescue ghost.
        foreach (var p in Slots)
            Protection.Advance(p, Time.deltaTime,
                PresentationAllowed && !PanelOpen && !Transitions.Starting && p.Ready &&
                p.Connected && !p.Suspended && !p.Down && !p.WaitingForExit && !Rescue.IsGhost(p));
    }
    // A live same-slot body can lose only its root-to-Manager link while the vanilla
    // transition objects are being unloaded. Repair that link immediately at a
    // quiescent gameplay boundary instead of waiting for flags to expose the failure.
    bool TryRepairRootAtStableBoundary() =>
        Context.TryRepairPrimaryAtBoundary(
            Manager && Primary.Hero && Input &&
            ReferenceEquals(GameManager.UnsafeInstance, Manager) &&
            ReferenceEquals(Manager.inputHandler, Input) &&
            SceneManager.GetActiveScene().handle == roomHandle &&
            Manager.GameState == GameState.PLAYING && RoomReady &&
            !Transitions.Starting && !Transitions.Pending &&
            !Transports.Busy);

    /// <summary>
    /// Returns false and resets the session when no campaign profile is selected. The status tells
    /// a lobby of more than one that the group will wait for the next load.
    /// </summary>
    internal bool VerifyCampaign()
    {
        if (!AcceptsNewWork) return false;
        if (Profiles.CampaignSelected) return true;
        ResetSession();
        Status = Lobby?.Count > 1
            ? "La partida cambió. El grupo preparado esperará a la nueva carga."
            : "La partida cambió. Únete de nuevo desde F8.";
        return false;
    }

    /// <summary>
    /// True only while the seat's handle is still registered and resolves to exactly the hero the
    /// seat holds. Retired or re-registered handles fail.
    /// </summary>
    internal bool IsCurrent(PlayerSlot p) =>
        Registry.TryGet(p.Handle, out var h) && ReferenceEquals(h, p.Hero);
    // Complete cooperative placement for the active native actor. This stronger
    // wider-value boundary complements HeroControllerPatch's callback boundary
    // for reentrant code that reaches native state through another bridge.
    internal bool NativeStateCurrent
    {
        get
        {
            // A seat context whose identity is no longer current fails outright. Otherwise the
            // checked actor is the current context seat, or seat 0 when none is entered.
            if (Context == null || Manager is null || (Context.Current != null && !Context.CurrentIdentity)) return false;
            var actor = Context.Current ?? Primary;
            // The game's hero singleton, PlayerData.instance and the manager's PlayerData must all
            // be this actor's own objects.
            return actor.Requested && IsCurrent(actor) && ReferenceEquals(HeroController.UnsafeInstance, actor.Hero) &&
                   ReferenceEquals(PlayerData.instance, actor.Data) && ReferenceEquals(Manager.playerData, actor.Data);
        }
    }
    internal bool NativeIdentityCurrent
    {
        get
        {
            if (Context == null || Manager is null || (Context.Current != null && !Context.CurrentIdentity)) return false;
            var actor = Context.Current ?? Primary;
            // Identical to NativeStateCurrent except that Requested is not required, so it still
            // holds for a seat whose Requested flag has just been cleared during a leave.
            return IsCurrent(actor) && ReferenceEquals(HeroController.UnsafeInstance, actor.Hero) &&
                   ReferenceEquals(PlayerData.instance, actor.Data) && ReferenceEquals(Manager.playerData, actor.Data);
        }
    }
    internal PlayerSlot Resolve(object obj)
    {
        // FSMs resolve through their recorded owners first, then through their owning object.
        // GameObjects resolve through their transform, so every path ends as a Component lookup.
        switch (obj)
        {
            case Fsm fsm:
                if (ActorFsmOwnership.TryOwner(this, fsm, out var fsmOwner)) return fsmOwner;
                if (NativeControlOwners.TryOwner(this, fsm, out var controlOwner)) return controlOwner;
                obj = fsm.Owner; break;
            case GameObject body:
                if (!body) return null;
                obj = body.transform; break;
        }
        if (obj is not Component c || !c) return null;
        // Bodies and pooled projectiles never change owners. Cache the positive
        // marker result but still validate its current seat, generation and room.
        if (!owners.TryGetValue(c, out var marker) && (marker = c.GetComponentInParent<ActorMarker>()))
            owners[c] = marker;
        var slot = marker ? marker.Slot : null;
        // The cached marker is only trusted while its seat still carries the same handle and is
        // current. A marker from a retired generation resolves to null.
        return slot != null && slot.Handle == marker.Handle && IsCurrent(slot) ? slot : null;
    }
    /// <summary>
    /// True when the nearest marker belongs to a seat whose handle changed or is no longer current.
    /// A marker with no seat counts as retired only if it marks a body.
    /// </summary>
    internal bool RetiredSource(GameObject body)
    {
        if (!body) return false;
        var marker = body.GetComponentInParent<ActorMarker>();
        return marker && (marker.Slot != null
            ? marker.Handle != marker.Slot.Handle || !IsCurrent(marker.Slot)
            : marker.IsBody);
    }
    internal void ForgetTemporaryMarker(ActorMarker marker)
    {
        // Scans a copy of owners so entries can be removed during the loop, dropping every
        // component mapped to this marker.
        foreach (var pair in owners.ToArray())
            if (ReferenceEquals(pair.Value, marker)) owners.Remove(pair.Key);
    }
    internal bool IsHud(Component component)
    {
        var cameras = GameCameras.SilentInstance;
        return cameras && cameras.hudCamera && component.transform.IsChildOf(cameras.hudCamera.transform);
    }
    /// <summary>
    /// Resolves closures and other objects by their captured fields when the object itself does not
    /// resolve. Only Component-typed and PlayerSlot fields are read, so GameObject or object fields
    /// are ignored.
    /// </summary>
    internal PlayerSlot ResolveDelegateOwner(object value)
    {
        var direct = Resolve(value);
        if (direct != null || value == null) return direct;
        PlayerSlot found = null;
        const BindingFlags FieldKinds = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        foreach (var field in value.GetType().GetFields(FieldKinds))
        {
            if (!typeof(Component).IsAssignableFrom(field.FieldType) && field.FieldType != typeof(PlayerSlot)) continue;
            var nested = field.GetValue(value);
            // PlayerSlot is not a Unity Component or GameObject, so resolve the
            // common direct-capture shape explicitly before testing the body.
            var owner = (nested as PlayerSlot) ?? Resolve(nested);
            if (owner == null) continue;
            // Conflicting captures make the owner ambiguous and return null. Example: a closure
            // holding P2's slot and a component of P3's hero resolves to no one.
            if (found != null && !ReferenceEquals(found, owner)) return null;
            found = owner;
        }
        return found;
    }
    /// <summary>
    /// Can run more than once for the same body. ActivateBody calls it before and after activation,
    /// and the marker lookup plus dictionary assignment overwrite earlier entries rather than
    /// duplicating them.
    /// </summary>
    internal void BindBody(PlayerSlot p)
    {
        p.Charge = p.Hero.GetComponentInChildren<HeroChargeEffects>(true);
        if (p.Charge) ChargeEffectsOwnership.Bind(this, p, p.Charge);
        p.Talk = p.Hero.GetComponent<HeroTalkAnimation>();
        p.Reaction = p.Hero.GetComponent<CollectableItemHeroReaction>();
        var performanceRegion = p.Hero.GetComponentInChildren<HeroPerformanceRegion>(true);
        // When a body has no performance region of its own, seat 0 falls back to the shared
        // primary region and guests get none.
        Performances.Bind(p, performanceRegion ? performanceRegion
            : p.Index == 0 ? Performances.PrimaryFallback : null);
        var marker = p.Hero.GetComponent<ActorMarker>() ?? p.Hero.gameObject.AddComponent<ActorMarker>();
        marker.Slot = p; marker.Handle = p.Handle; marker.IsBody = true;
        // Every component, including inactive children, is mapped to the body marker. FSMs and
        // bind effects get seat ownership, and hooks are extended to any new component types
        // found.
        var components = p.Hero.GetComponentsInChildren<Component>(true);
        foreach (var c in components)
        {
            if (!c) continue;
            owners[c] = marker;
            if (c is PlayMakerFSM fsm) ActorFsmOwnership.Bind(this, p, fsm.Fsm);
            if (c is WitchBindEffects witchBind) WitchBindOwnership.Bind(this, p, witchBind);
        }
        hooks?.EnsureActorTypes(components);
        Appearance.Register(p);
        ScreenEffects?.Register(p);
    }
    internal void PrepareInventory(GameObject root) => hooks?.EnsureInventoryTypes(root);
    /// <summary>
    /// Marks a pooled or cloned object as non-body content of a seat. The flags tell RetireBody and
    /// ResetSession whether to deactivate it as a room strike or recycle it.
    /// </summary>
    internal void BindPooled(GameObject body, PlayerSlot p, bool bodyVisual = false, bool sceneStrike = false)
    {
        var marker = body.GetComponent<ActorMarker>() ?? body.AddComponent<ActorMarker>();
        marker.Slot = p; marker.Handle = p.Handle; marker.IsBody = false;
        marker.IsBodyVisual = bodyVisual;
        marker.IsSceneStrike = sceneStrike;
        pooled[body] = marker;
        var components = body.GetComponentsInChildren<Component>(true);
        foreach (var component in components)
        {
            if (!component) continue;
            owners[component] = marker;
            if (component is WitchBindEffects witchBind) WitchBindOwnership.Bind(this, p, witchBind);
        }
        hooks?.EnsureActorTypes(components);
        Appearance.RegisterRoot(p, body);
    }
    internal void ForgetPooled(GameObject body)
    {
        // Unknown objects are ignored. The marker stays on the object but loses its seat, so
        // Resolve returns null for it afterwards.
        if (!pooled.TryGetValue(body, out var marker)) return;
        Appearance.DetachRoot(body);
        foreach (var component in body.GetComponentsInChildren<Component>(true))
            if (component) owners.Remove(component);
        marker.Slot = null;
        marker.IsBodyVisual = marker.IsSceneStrike = false;
        pooled.Remove(body);
    }
    internal GameObject PersonalNailStrike(PlayerSlot owner, GameObject template, PlayerSlot source, bool activate)
    {
        // One clone is cached per owner and template. An existing live clone is returned even when
        // activate is false, and a new one is created only for an activate request while both
        // seats are current.
        if (owner.NailStrikes.TryGetValue(template, out var bound) && bound) return bound;
        if (!activate || !IsCurrent(owner) || !IsCurrent(source)) return null;
        // Instantiate through a detached temporary parent, then reparent while
        // inactive so no prefab setup runs before the local transform is corrected.
        var staging = new GameObject("Cyrorix Nail Art staging");
        staging.SetActive(false);
        GameObject local = null;
        var setupIdentity = new ActorPreparation(this, owner);
        try
        {
            // The template's pose is taken relative to the source hero and reapplied under the
            // owner. Example: a template one unit to the source's right becomes a clone one unit
            // to the owner's right, in the owner's local space.
            var localPosition = source.Hero.transform.InverseTransformPoint(template.transform.position);
            var localRotation = Quaternion.Inverse(source.Hero.transform.rotation) * template.transform.rotation;
            local = UnityEngine.Object.Instantiate(template, staging.transform);
            local.SetActive(false);
            local.transform.SetParent(owner.Hero.transform, false);
            local.transform.localPosition = localPosition;
            local.transform.localRotation = localRotation;
            // If the owner's identity changed during instantiation, the clone is discarded rather
            // than cached for the wrong generation.
            if (!setupIdentity.Current)
            {
                UnityEngine.Object.Destroy(local);
                return null;
            }
            owner.NailStrikes[template] = local;
            return local;
        }
        catch
        {
            if (local) UnityEngine.Object.Destroy(local);
            throw;
        }
        finally { UnityEngine.Object.Destroy(staging); }
    }
    void ClearNailStrikes(PlayerSlot p)
    {
        // The cache is copied and cleared before any destruction. The nested finally blocks ensure
        // each clone is forgotten and destroyed even if deactivating it throws.
        if (p.NailStrikes.Count == 0) return;
        var cached = p.NailStrikes.Values.ToArray();
        p.NailStrikes.Clear();
        foreach (var local in cached)
        {
            if (!local) continue;
            try { local.SetActive(false); }
            finally
            {
                try { ForgetPooled(local); }
                finally { UnityEngine.Object.Destroy(local); }
            }
        }
    }

    /// <summary>
    /// Two phases across ticks. The first calls stage an inactive body, returning null frames while
    /// the prefab loads; a later call activates it at a verified floor point. A staged body
    /// survives between ticks only while CurrentJoin still matches.
    /// </summary>
    void Spawn(PlayerSlot p)
    {
        // Prepare the exact seat fingerprint once. PrepareBody returns null while
        // Unity is still async-loading; polling must not create a new object/frame.
        if (!CurrentJoin(p))
        {
            ClearJoinPreparation();
            joiningSeat = p;
            joiningData = p.Data;
            joiningRoom = roomHandle;
            joinStartedAt = Time.unscaledTime;
        }
        // A fresh landing point replaces the remembered one. When none is found, the staged point
        // is reused only if Landing accepts it again.
        var canSpawn = TryJoinPosition(p, out var point);
        if (canSpawn) joiningPoint = point;
        if (!joiningBody)
        {
            var start = Stopwatch.GetTimestamp();
            // A body the arrival subsystem already prepared is preferred over loading the prefab.
            var prepared = Arrival?.TakePrepared(p) ?? PrepareBody();
            ReportSlowJoin(p, "prepare", start);
            // Preparation can take long enough for the seat to leave or the room to change. A body
            // prepared for a join that is no longer current is destroyed, not kept.
            if (!AcceptsNewWork || !p.Requested || !CurrentJoin(p))
            {
                if (prepared) UnityEngine.Object.Destroy(prepared);
                return;
            }
            joiningBody = prepared;
            Status = "Preparando los cuerpos del grupo…";
            return;
        }
        if (!canSpawn)
        {
            // The floor-wait trace is written only when the status first switches to waiting, not
            // on every 0.35 s retry.
            if (Status != "Buscando suelo")
                TryReportFlow("join", "prepared; awaiting verified floor in " + room +
                                      "; anchor=" + Primary.Hero.transform.position +
                                      " grounded=" + Primary.Hero.cState.onGround +
                                      " seated=" + Primary.Data.atBench +
                                      " bounds=" + Manager.sceneWidth + "x" + Manager.sceneHeight,
                    p.Index + 1);
            Status = "Buscando suelo";
            nextSpawn = Time.unscaledTime + .35f;
            return;
        }
        // The staged body is detached from the join record before activation, so clearing the
        // record afterwards cannot destroy the body being activated.
        var body = joiningBody;
        joiningBody = null;
        try
        {
            var start = Stopwatch.GetTimestamp();
            ActivateBody(p, body, point, false);
            ReportSlowJoin(p, "activate", start);
        }
        finally
        {
            if (ReferenceEquals(joiningSeat, p)) ClearJoinPreparation();
        }
    }
    bool CurrentJoin(PlayerSlot p) =>
        ReferenceEquals(joiningSeat, p) && ReferenceEquals(joiningData, p.Data) && joiningRoom == roomHandle;
    // A prefab remains staged across the loading frames required by its scene
    // dependencies. Install it as inactive at the safe point without exposing
    // the old collision, relationship or native HUD identity.
    internal GameObject StagedJoinBody(PlayerSlot p) => CurrentJoin(p) ? joiningBody : null;
    /// <summary>
    /// Example: a fresh landing point is returned directly. Otherwise, for the same seat, data and
    /// room, the previously found point is returned if Landing still accepts it.
    /// </summary>
    internal bool TryJoinPosition(PlayerSlot p, out Vector3 point)
    {
        if (Landing.JoinPoint(p, out point)) return true;
        point = joiningPoint;
        return CurrentJoin(p) && Landing.ReuseJoinPoint(p, point);
    }
    // After its splash delay the guest can occupy the shared preparation period.
    internal bool JoinLoadingVisible =>
        AcceptsNewWork && Bound && !PanelOpen && !Manager.isPaused &&
        joiningSeat is { Requested: true, Connected: true } p &&
        Time.unscaledTime - joinStartedAt is >= .35f and < 12f;
    /// <summary>
    /// Drops the staged join when its seat is no longer a pending, connected, error-free join for
    /// the current data and room, including once it has become ready or started initializing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void CheckJoinPreparation()
    {
        if (joiningSeat == null) return;
        if (!joiningSeat.Requested || joiningSeat.Ready || joiningSeat.Initializing ||
            joiningSeat.Error.Length > 0 || !joiningSeat.Connected || !CurrentJoin(joiningSeat))
            ClearJoinPreparation();
    }
    void ClearJoinPreparation()
    {
        var body = joiningBody;
        joiningBody = null; joiningSeat = null; joiningData = null;
        joiningPoint = default; joinStartedAt = 0;
        if (body) UnityEngine.Object.Destroy(body);
    }

    void ReportSlowJoin(PlayerSlot p, string phase, long start)
    {
        // Converts Stopwatch ticks to milliseconds. Example: 2,500,000 ticks at 10,000,000 ticks
        // per second is 250 ms, which is reported because it is at least 100 ms.
        var localMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        if (localMs >= 100)
            TryReportFlow("join", phase + " took " + localMs.ToString("0") + " ms", p.Index + 1);
    }
    internal GameObject PrepareBody()
    {
        // Returns null while the prefab load is still running, so the caller polls on later ticks.
        // It throws only when a finished load is invalid or empty.
        var operation = Manager.LoadHeroPrefab();
        if (!operation.IsDone) return null;
        if (!operation.IsValid() || !operation.Result)
            throw new InvalidOperationException("El prefab nativo de Hornet no está disponible.");
        var staging = new GameObject("Cyrorix.InactiveStaging");
        GameObject body = null;
        try
        {
            // Instantiating under an inactive parent keeps the clone inactive in the hierarchy,
            // and deactivating it before unparenting keeps it inactive as a root object that can
            // be marked DontDestroyOnLoad.
            staging.SetActive(false);
            body = UnityEngine.Object.Instantiate(operation.Result, staging.transform);
            body.SetActive(false);
            // Temporary prefab parenting must not move the object into Manager's
            // DontDestroyOnLoad hierarchy or make its initial state persistent.
            body.transform.SetParent(null);
            UnityEngine.Object.DontDestroyOnLoad(body);
            return body;
        }
        catch
        {
            if (body) UnityEngine.Object.Destroy(body);
            throw;
        }
        finally { UnityEngine.Object.Destroy(staging); }
    }

    /// <summary>
    /// Turns a staged body into a new generation for the seat. Stale per-seat state is cleared, the
    /// hero is registered, world data is copied from the primary, then the body is bound and
    /// activated inside the seat's context.
    /// </summary>
    internal void ActivateBody(PlayerSlot p, GameObject body, Vector3 point, bool arriving)
    {
        bool registered = false;
        var setupIdentity = default(ActorPreparation);
        try
        {
            body.name = "Hornet Cyrorix P" + (p.Index + 1);
            var hero = body.GetComponent<HeroController>();
            if (!hero) throw new InvalidOperationException(
                "Prefab sin HeroController.");
            // This is a new actor generation. Before any one-frame body
            // initializer can run, drop values that belonged to a retired slot.
            p.Tools.ClearSceneReservation();
            p.References.Clear();
            p.Simulation.Reset();
            p.Recovery.Reset();
            p.Bounce = BounceGlobals.Empty;
            p.Suspended = false;
            p.Hero = hero;
            // The handle is registered before any initializer runs, so callbacks during activation
            // can resolve the body. The registered flag decides how the catch block cleans up.
            p.Handle = Registry.Register(p.Index, p.Identity, hero);
            registered = true;
            // Any one-shot initializer can validate the complete seat against
            // its returning identity. Begin that boundary before the first one.
            setupIdentity = new ActorPreparation(this, p);
            p.Initializing = true;
            p.Ready = false;
            p.Down = false;
            p.Queue = new float[PlayerSlot.ButtonQueueLength];
            p.Cancellables = new UniqueList<ICancellable>();
            // World state is copied from the primary, while bench, inventory and pause flags are
            // cleared so the guest does not start seated or in a menu.
            PlayerDataPartition.CopyWorld(Primary.Data, p.Data);
            p.Data.atBench = p.Data.isInventoryOpen = p.Data.disablePause = false;
            hero.playerData = p.Data;
            hero.transform.position = point;
            p.SafePoint = point; p.HasSafePoint = !arriving;
            // An arriving body starts with no hazard respawn, physics off and input disabled, and
            // the arrival subsystem takes control of it. HasSafePoint is set only for non-arriving
            // spawns.
            if (arriving)
            {
                // Synthetic cooperative behavior must not inherit an ordinary
                // hazard respawn from the prefab or from Primary.
                p.Data.hazardRespawnLocation = default;
                body.GetComponent<Rigidbody2D>().simulated = false;
                p.Actions.Enabled = false;
                Arrival.Activating(p);
            }
            BindBody(p);
            // Registration/binding is fully safe outside native execution, but
            // can log a diagnostic. A hook bound to the retired slot after that
            // diagnostic must be vetoed before Awake, Start or OnEnable can run.
            if (!setupIdentity.Current) return;
            // Activation happens inside the seat's context so Awake, OnEnable and Start callbacks
            // see this seat as the active actor. The second BindBody maps components created
            // during activation.
            using var bootstrap = Context.Enter(p);
            body.SetActive(true);
            if (setupIdentity.Current) BindBody(p);
        }
        catch
        {
            // A registered body whose identity still holds is retired through RetireBody. A body
            // that was never registered is destroyed directly, and the seat's hero is cleared if
            // it points at it.
            if (registered && setupIdentity.Current) RetireBody(p);
            else if (!registered && body)
            {
                if (ReferenceEquals(p.Hero, body.GetComponent<HeroController>())) p.Hero = null;
                UnityEngine.Object.Destroy(body);
            }
            throw;
        }
    }
    /// <summary>
    /// Marks the seat as failed when the initializer throws, but only if the seat's identity and
    /// request still hold, then rethrows.
    /// </summary>
    internal void GuardStartup(PlayerSlot p, ActorPreparation identity, Action initialize)
    {
        try { initialize(); }
        catch (Exception error)
        {
            if (identity.Current && p.Requested) MarkStartupFailed(p, error);
            throw;
        }
    }
    /// <summary>
    /// The seat stays Initializing with an error rather than returning to idle, so Tick's error
    /// branch retires the body instead of spawning another.
    /// </summary>
    internal void MarkStartupFailed(PlayerSlot p, Exception error)
    {
        p.ProfileLoaded = false;
        p.Ready = false;
        p.Initializing = true;
        // Keep the complete seat fingerprint quarantined. The native hero and
        // cooperative bookkeeping are retired explicitly after the current
        // callback has unwound.
        p.Error = error.GetType().Name + ": " + error.Message;
    }
    // Mod-only one-shot setup that must run after Unity has finished the spawned
    // body's own Start/active lifecycle but before it becomes a normal seat.
    internal void Started(PlayerSlot p)
    {
        // Runs once for a guest that is initializing without an error. Ready is set before the
        // native calls, and nearly every native step is followed by an identity check because
        // those calls can retire or replace the seat.
        if (p.Index == 0 || !p.Initializing || p.Error.Length > 0) return;
        var identity = new ActorPreparation(this, p);
        if (!identity.Current || !p.Requested) return;
        p.Initializing = false; p.Ready = true; p.Down = false;
        GuardStartup(p, identity, () =>
        {
        p.Hero.SceneInit();
        if (!identity.Current || !p.Requested) return;
        p.Hero.ResetState();
        if (!identity.Current || !p.Requested) return;
        p.Hero.ResetSceneExitedStates();
        if (!identity.Current || !p.Requested) return;
        p.Hero.isHeroInPosition = true;
        p.Hero.cState.transitioning = false;
        EntryWaits?.Positioned(p.Hero);
        p.Hero.RegainControl();
        if (!identity.Current || !p.Requested) return;
        p.Hero.StartAnimationControl();
        if (!identity.Current || !p.Requested) return;
        // Copies a non-public HeroController field from the primary hero through reflection.
        FieldAccess.Field(typeof(HeroController), "hasSilkSpoolAppeared")
            .SetValue(p.Hero, FieldAccess.Field(typeof(HeroController), "hasSilkSpoolAppeared")
                .GetValue(Primary.Hero));
        if (p.Hero.vignette) p.Hero.vignette.enabled = false;
        if (!identity.Current || !p.Requested) return;
        if (Arrival?.Holds(p) != true)
            p.Hero.SetHazardRespawn(p.Hero.transform.position, p.Hero.cState.facingRight);
        if (!identity.Current || !p.Requested) return;
        // The new body gets protection, and its health base is recorded. A fresh seat with no
        // profile and no carried knockout is filled to full masks if its health is zero.
        Protection.Grant(p, 1);
        p.HealthBase = p.Data.maxHealthBase;
        if (p.Data.health <= 0 && !p.ProfileLoaded && p.CarriedKnockout == null) p.Data.health = p.Data.CurrentMaxHealth;
        if (!identity.Current || !p.Requested) return;
        // Invalid profile data is logged and ignored. ProfileLoaded is still set, so TrySave will
        // write this seat's profile later.
        if (!p.ProfileLoaded)
        {
            try { Profiles.Load(p); }
            catch (InvalidDataException error) { log.LogWarning("P" + (p.Index + 1) + " profile ignored: " + error.Message); }
            catch (Newtonsoft.Json.JsonException error) { log.LogWarning("P" + (p.Index + 1) + " profile ignored: " + error.Message); }
            if (!identity.Current || !p.Requested) return;
            p.ProfileLoaded = true;
        }
        StoryEquipment.Started(p);
        if (!identity.Current || !p.Requested) return;
        Memories.Started(p);
        if (!identity.Current || !p.Requested) return;
        Maggots?.Restore(p);
        if (!identity.Current || !p.Requested) return;
        p.SilkMaximum = p.Data.CurrentSilkMax;
        p.HealthMaximum = p.Data.CurrentMaxHealth;
        MemoryWake?.GuestArrived(p, identity);
        // After a party wipe, a guest is refilled to its current maximums once, and the flag is
        // cleared.
        if (p.RestoreAfterPartyWipe)
        {
            // Native story respawn refills Hornet after a world defeat. Apply
            // the same local full restore to the rescued group at their safe point.
            PartyRecovery.RefillVitals(p.Data, p.HealthMaximum, p.SilkMaximum);
            p.RestoreAfterPartyWipe = false;
            TryReportFlow("recovery", "restored at the party bench after world defeat; masks=" + p.Data.health,
                p.Index + 1);
        }
        SharedWeakness.Joined(this, p);
        if (!identity.Current || !p.Requested) return;
        ApplyAppearance(p);
        if (!identity.Current || !p.Requested) return;
        Lighting.Register(p);
        if (!identity.Current || !p.Requested) return;
        ScreenEffects.Register(p);
        if (!identity.Current || !p.Requested) return;
        if (Arrival?.Holds(p) != true) IgnorePartyCollisions(p);
        if (!identity.Current || !p.Requested) return;
        if (p.CarriedKnockout != null)
        {
            if (Arrival?.Holds(p) != true) Recovery.RestoreCarriedKnockout(p);
        }
        if (!identity.Current || !p.Requested) return;
        // Example: P3 finishing startup with two other ready seats reports "P3 preparado · 3/8".
        Status = "P" + (p.Index + 1) + " preparado · " + Count + "/8";
        log.LogInfo(Status);
        hooks?.WriteManifest();
        });
    }
    /// <summary>
    /// Disables collision between this body's first collider and the first collider of every other
    /// ready seat, so party members pass through each other.
    /// </summary>
    internal void IgnorePartyCollisions(PlayerSlot p)
    {
        var col = p.Hero.GetComponent<Collider2D>();
        if (!col) return;
        foreach (var q in Slots)
        {
            if (q == p || !q.Ready || !q.Hero) continue;
            var other = q.Hero.GetComponent<Collider2D>();
            if (other) Physics2D.IgnoreCollision(col, other);
        }
    }

    /// <summary>
    /// Each presentation step is isolated. An arrival or lift failure is reported and clears that
    /// subsystem, while the bench and mask failures are only logged or traced.
    /// </summary>
    internal void PresentArrival()
    {
        if (!AcceptsNewWork || !Bound) return;
        try { Benches.PresentDepth(RoomReady); }
        catch (Exception error) { log?.LogWarning("COOP_BENCH_DEPTH " + error); }
        try { Arrival?.Present(Time.unscaledDeltaTime); }
        catch (Exception error) { ReportArrivalError(Primary, "presentación", error); Arrival?.Cancel(); }
        try { PartyRoomMasks.Tick(this); }
        catch (Exception error) { TryReportFlow("room-mask", error.GetBaseException().Message); }
        try { UnderworksLift.Present(this, Time.deltaTime); }
        catch (Exception error)
        {
            ReportArrivalError(Primary, "ascensor", error);
            UnderworksLift.Clear(this);
        }
    }
    internal void ReportArrivalError(PlayerSlot p, string phase, Exception error)
    {
        log?.LogWarning("COOP_ARRIVAL P" + (p.Index + 1) + " " + phase + " " + error);
        Trace?.Record("arrival", phase + " " + error.GetBaseException().Message, p.Index + 1);
    }
    internal void ApplyAppearance(PlayerSlot p) => Appearance.Register(p);
    // Capacity and the shared spool are global story progress. Unlike ordinary
    // collectible meters, receiving an extra mask for one player must extend
    // Hornet's actual spool for every live and future seat.
    internal void SyncSilkProgression()
    {
        // Must run outside a seat context. A spool that shared weakness left partially defined is
        // repaired only when no party death is active.
        Context.AssertOutside();
        // The cocoon is represented by PlayerData.silk==0, but it is not a destroyed spool.
        // Only repair the impossible partial-definition state without another death cocoon.
        if (SharedWeakness.RequestedParty(this) && Death?.Active != true &&
            PlayerDataPartition.RepairOrphanedSpool(Primary.Data))
            TryReportFlow("silk", "repaired shared spool without a death cocoon; base capacity=" +
                          Primary.Data.silkMax, 0);
        // Silk capacity is copied from the primary to each requested guest every tick, so one
        // player's spool upgrade reaches all seats.
        for (var i = 1; i < Slots.Length; i++)
        {
            var p = Slots[i];
            if (p.Requested && p.Data != null)
            {
                PlayerDataPartition.CopySilkProgression(Primary.Data, p.Data);
            }
        }
    }
    internal void UpdateQueue(PlayerSlot p)
    {
        // Runs at most once per frame per ready seat. Guests run the input handler's queue and
        // playing-input routines through the bound delegates, and seat 0 skips them. The cached
        // maxima are refreshed for every seat.
        if (!p.Ready || Arrival?.Holds(p) == true || p.QueueFrame == Time.frameCount) return;
        p.QueueFrame = Time.frameCount;
        if (p.Index != 0)
        {
            updateQueue(Input);
            playingInput(Input);
        }
        p.SilkMaximum = p.Data.CurrentSilkMax;
        p.HealthMaximum = p.Data.CurrentMaxHealth;
    }
    internal void CancelOwnedActions(PlayerSlot p, bool preserveDamage = false) =>
        ActionCleanup.Cancel(p, preserveDamage);

    /// <summary>
    /// A coroutine wrapper: recovery begins on the first MoveNext and the enumerator then ends.
    /// </summary>
    internal IEnumerator Recover(PlayerSlot p, bool hazard)
    {
        Recovery.Begin(p, hazard);
        yield break;
    }
    /// <summary>
    /// Restores a seat to controllable state inside its context. continueRecovery is polled between
    /// native steps, and a false result stops there, leaving later steps undone.
    /// </summary>
    internal void RestoreActor(
        PlayerSlot p, bool preserveDamage = false,
        bool preserveHazardMarker = false,
        Func<bool> continueRecovery = null)
    {
        using var context = Context.Enter(p);
        if (continueRecovery != null && !continueRecovery()) return;
        var h = p.Hero;
        // The damage state is captured before ResetState, so preserveDamage restores the prior
        // mode instead of forcing full damage.
        var damageState = new ActorDamageState(this, p);
        h.ResetState();
        if (continueRecovery != null && !continueRecovery()) return;
        h.CancelDamageRecoil();
        if (continueRecovery != null && !continueRecovery()) return;
        h.ResetAirMoves();
        if (continueRecovery != null && !continueRecovery()) return;
        h.ResetHardLandingTimer();
        if (continueRecovery != null && !continueRecovery()) return;
        h.ResetVelocity();
        if (continueRecovery != null && !continueRecovery()) return;
        h.AffectedByGravity(true);
        if (continueRecovery != null && !continueRecovery()) return;
        SetSimulation(p, true);
        if (continueRecovery != null && !continueRecovery()) return;
        h.cState.dead = h.cState.hazardDeath = h.cState.hazardRespawning = h.cState.transitioning = false;
        h.isHeroInPosition = true; h.RegainControl();
        if (continueRecovery != null && !continueRecovery()) return;
        h.StartAnimationControl();
        if (continueRecovery != null && !continueRecovery()) return;
        if (preserveDamage) damageState.Restore();
        else h.SetDamageMode(DamageMode.FULL_DAMAGE);
        if (continueRecovery != null && !continueRecovery()) return;
        p.Data.disablePause = false;
        if (!preserveHazardMarker)
            h.SetHazardRespawn(h.transform.position, h.cState.facingRight);
        if (continueRecovery != null && !continueRecovery()) return;
        p.Actions.ClearInputState();
        if (continueRecovery != null && !continueRecovery()) return;
        Array.Clear(p.Queue, 0, p.Queue.Length);
    }
    internal void SetSimulation(PlayerSlot p, bool value)
    {
        var h = p.Hero; if (!h) return;
        var rb = h.Body; if (!rb) return;
        // The seat's simulation tracker decides the final flag. Missing heroes or bodies are
        // ignored.
        rb.simulated = p.Simulation.Set(value);
    }
    internal bool FlowDiagnosticsEnabled => Trace?.Enabled == true;
    internal void ReportFlow(string category, string detail, int player = 0)
    {
        var trace = Trace;
        if (trace is not { Enabled: true }) return;
        trace.Record(category, detail, player);
        // Traces are recorded and logged only when tracing is enabled. Example log line:
        // "COOP_JOIN P2 seat reserved; waiting for safe spawn".
        log?.LogInfo("COOP_" + category.ToUpperInvariant() + " P" + player + " " + detail);
    }

    internal void TryReportFlow(string category, string detail, int player = 0)
    {
        // Swallows any tracing failure so diagnostics can never interrupt gameplay or cleanup.
        try { ReportFlow(category, detail, player); }
        catch (Exception) { }
    }

    // Stop every mod-owned world routine, collecting failures.
    internal void CancelWorldRoutines()
    {
        var failures = new List<Exception>();
        // Disposes a copy of the set and keeps going after failures, then throws them together as
        // one AggregateException.
        foreach (var routine in WorldRoutines.ToArray())
            try { routine.Dispose(); }
            catch (Exception error) { failures.Add(error); }
        if (failures.Count > 0)
            throw new AggregateException("Cyrorix world routine cleanup", failures);
    }

    internal bool FlushConfig()
    {
        // Returns false only for IO or access errors, which also set Status. Other exceptions
        // propagate to the caller.
        if (configuration == null) return true;
        try { configuration.Save(); return true; }
        catch (IOException error)
        {
            Status = "No se pudieron guardar los ajustes: " + error.Message;
            log.LogWarning(Status);
        }
        catch (UnauthorizedAccessException error)
        {
            Status = "No se pudieron guardar los ajustes: " + error.Message;
            log.LogWarning(Status);
        }
        return false;
    }
    internal void UpdatePanel()
    {
        if (!AcceptsNewWork) return;
        try
        {
            // Guest panel input is synced for seats 1 to 7. Unrequested seats pass null actions,
            // and PanelPause ticks in a finally block even if a sync throws.
            var gameplayUi = PanelOpen || Inventory.EquipmentVisible;
            PanelInput.TickPrimary(gameplayUi);
            for (var i = 1; i < Slots.Length; i++)
            {
                var p = Slots[i];
                PanelInput.Sync(i, p.Requested ? p.Actions : null, p.Device, gameplayUi,
                    Application.isFocused);
            }
        }
        finally { PanelPause.Tick(PanelOpen); }
    }
    internal void SetPanel(bool open)
    {
        if (!AcceptsNewWork) return;
        // A program-owned pause ends with an ordinary companion open/close,
        // including through direct SetPausedState recursion from Primary's
        // PauseHook, rather than orphaning the held vanilla pause.
        var old = PanelOpen; PanelOpen = open;
        try
        {
            // On an actual open or close of a bound session, every requested seat's held input,
            // queue and nail-art input is cleared, dream input must be pressed again, and rescue
            // state is reset.
            if (old != open && Bound)
            {
                // F8 and native navigation are separate Unity Input modules. A
                // direction or confirm held at the pause boundary must not remain
                // active underneath the other menu's selection key.
                foreach (var p in Slots)
                    if (p.Requested && p.Actions != null)
                    {
                        p.ClearNailArtInput();
                        p.Actions.ClearInputState();
                        Array.Clear(p.Queue, 0, p.Queue.Length);
                        p.ForceDreamRepress = true;
                        // An open ownership panel is an Inventory-equivalent
                        // modal boundary: do not carry a guest directly from a
                        // clinging/burrowed region into an unowned rescue state.
                        p.Rescue.Reset(true);
                        p.RescueTaunt.Cancel();
                    }
            }
            UpdatePanel();
        }
        finally
        {
            // Persist the capture when F8 is being closed.
            if (old && !open) FlushConfig();
        }
    }
    static void RemoveMarker(HeroController hero)
    {
        if (!hero) return;
        // Only the coop's Hornet has this component. Stopped FSMs over pooled
        // projectiles are intentionally owned by their spawned marker objects.
        var marker = hero.GetComponent<ActorMarker>();
        // Detaches only the primary hero's marker from its seat; the component itself stays.
        if (marker) marker.Slot = null;
    }
    // Safe checkpoints are per-actor ownership caches. A world load or retirement
    // must not let another body borrow a previous player's hazard point. Peer
    // checkpoints are likewise never shared between seats.
    internal void ForgetSafePoints()
    {
        // Checkpoints are dropped and every seat loses its safe point, so no body reuses another
        // generation's hazard point.
        Checkpoints?.Clear();
        foreach (var p in Slots) { p.HasSafePoint = false; p.LastSafeCheck = 0; }
    }

    void OnUnloadingLevel()
    {
        // Called on the manager's UnloadingLevel event. Departures are captured before the room
        // cleanup, and the arrival load begins only if the session is still bound and accepting
        // work afterwards.
        if (!AcceptsNewWork) return;
        MemoryWake?.Reset();
        EntryWaits?.Reset();
        // Snapshot native observables before destinationScene can synchronously
        // perturb HeroAnimationController.currentClipFrame.
        var departures = Bound ? Arrival?.CaptureDepartures() : null;
        BeforeUnload();
        if (Bound && AcceptsNewWork) try { Arrival?.BeginLoad(departures); }
        catch (Exception error) { ReportArrivalError(Primary, "descarga nativa", error); }
    }
    /// <summary>
    /// Called without a scene from the unload event, or with the new scene's handle when Tick
    /// notices a room change that the arrival subsystem did not claim.
    /// </summary>
    void BeforeUnload(int enteringScene = 0)
    {
        void Cleanup(Action action)
        {
            try { action(); }
            catch (Exception error) { log.LogError("Cyrorix level cleanup: " + error); }
        }
        if (!Bound || !AcceptsNewWork) return;
        sceneAudio?.Reset();
        ShrineSkills?.Unloading();
        ClearJoinPreparation();
        // Recovery admissions are blocked for the whole cleanup, so no new recovery starts while
        // bodies are being retired.
        using (Recovery.BlockAdmissions())
        {
        // Records which standing guests leave the room maggoted, so the state can carry into the
        // next room.
        foreach (var p in Slots)
            if (p.Index != 0 && p.Requested && p.Ready && IsCurrent(p) && p.Hero)
                p.InfestationFromPreviousRoom = !p.Down && p.Hero.cState.isMaggoted;
        // A committed party wipe flags every requested guest for a full refill and drops any
        // carried knockout.
        if (Death.CommittedWipe)
            foreach (var p in Slots)
                if (p.Index != 0 && p.Requested)
                {
                    p.RestoreAfterPartyWipe = true;
                    p.CarriedKnockout = null;
                }
        Recovery.CaptureKnockouts();
        Arenas?.Clear();
        SilkFinale?.Clear();
        ActThreeWeakness.Clear(this);
        SharedWeakness.Clear(this);
        WeakEventRecovery.Clear(this);
        DialogueHandoff.Clear(this);
        SequenceControlRecovery.Clear(this);
        GrandGateControl.Clear(this);
        UpgradeCinematics.Tick(this, true);
        CanvasMessages.WorldChanged(this);
        MenuWindows.WorldChanged(this);
        UiMessages.WorldChanged(this);
        ReceptacleUnlocks.Clear(this);
        AnimationCallbacks.WorldChanged(this);
        CinematicRestoration.WorldChanged(this, enteringScene);
        Damage?.ResetTags();
        Death.Reset();
        ForgetSafePoints();
        // Scene destinations and their sound/resource roots are a prepared-content
        // lifetime. Unloading the old room must not invalidate the returning shell.
        Cleanup(() => Arrival?.Clear());
        // The shared lift and its custom sail are applied scene content. They
        // remain ComplexParallax members across Bone_20/BellBench, but never
        // survive their owning scene root into vanilla unloading or the intro.
        Cleanup(() => UnderworksLift.Clear(this));
        Cleanup(() => NativeHooks.ClearUpdraftVolumes(this));
        Cleanup(() => ClearNailStrikes(Primary));
        Cleanup(() => Recovery.LeavingScene(Primary));
        Cleanup(InteractionPrompts.Clear);
        Cleanup(ScreenEffects.Reset);
        if (Primary.Hero) Cleanup(() => ScreenEffects.Register(Primary));
        Cleanup(AbyssWater.Clear);
        Cleanup(() => { Maggots?.Clear(); Frost?.Clear(); FleaGames?.ResetRoom(); });
        Cleanup(Performances.StopAll);
        Cleanup(Transports.Clear);
        Cleanup(PanelPause.Dispose);
        Cleanup(UnloadCallbacks.Flush);
        Cleanup(Inventory.Clear);
        // Drop native bench/resting object references before the old room's
        // vanilla fades unlock their shared Manager pausers.
        Benches.Clear();
        Cleanup(Transitions.CancelAll);
        // In particular, wake fades and native bench resume timers may still be
        // pending when their shared Manager pausers are unlocked below.
        Cleanup(Transitions.Lifetimes.Clear);
        // Stop deferred recovery coroutines before native unload callbacks can
        // still clear shared pauses or camera-lock owners on their behalf.
        Cleanup(Recovery.CancelAll);
        Cleanup(Bounces.Clear); Cleanup(() => ParticleHits?.Clear()); Cleanup(Switches.Clear); Cleanup(Platforms.Clear); Cleanup(Triggers.Clear);
        Cleanup(CancelWorldRoutines);
        // Release physical trigger ownership when the actor generation ends.
        // An addressed owner can still keep droning while the body is gone.
        Cleanup(Haptics.Release);
        Cleanup(() => Rescue.CancelAll());
        Cleanup(Protection.Dispose);
        Cleanup(Camera.Reset); Enemies.Clear(); Interactions.Clear(); InteractionRouting.Clear();
        Cleanup(Contacts.Clear);
        Cleanup(Surfaces.Clear);
        Cleanup(Lighting.Reset);
        if (Primary.Hero) Lighting.Register(Primary);
        // Each guest is saved, then retired. If retirement throws, the body is stopped,
        // deactivated and destroyed directly and its handle retired, so the loop drains the
        // remaining guests.
        foreach (var p in Slots)
        {
            if (p.Index == 0 || !p.Requested) continue;
            Save(p);
            try { RetireBody(p); }
            catch (Exception e) // continue draining the remaining actors
            {
                p.Error = "Error al descargar el cuerpo: " + e.Message;
                log.LogError(e);
                if (p.Hero)
                {
                    var hero = p.Hero;
                    var body = hero.gameObject;
                    Cleanup(() =>
                    {
                        using var context = Context.Enter(p);
                        hero.StopAllCoroutines();
                        body.SetActive(false);
                    });
                    Cleanup(() => UnityEngine.Object.Destroy(body));
                }
                Registry.Retire(p.Handle);
                p.Hero = null; p.Charge = null; p.Ready = p.Initializing = false;
            }
        }
        Slides.Clear();
        }
    }
    /// <summary>
    /// Returns without work when Removal issues no ticket for this body retirement. Subsystems are
    /// retired first, then pooled objects and coroutines inside the seat's context, then the
    /// registry, component mappings and the body itself.
    /// </summary>
    internal void RetireBody(PlayerSlot p)
    {
        using var ticket = Removal.BeginBody(p);
        if (ticket == null) return;
        if (ReferenceEquals(joiningSeat, p)) ClearJoinPreparation();
        // A new-generation retirement can outlive the old object's current
        // context check. Clear this seat's one-shot input before native cleanup.
        p.ClearNailArtInput();
        Arrival?.Forget(p); ReceptacleUnlocks.Retire(this, p);
        SharedWeakness.Retire(this, p); SilkFinale?.Retire(p);
        CanvasMessages.Retire(this, p); MenuWindows.Retire(this, p);
        UiMessages.Retire(this, p);
        Transitions.Lifetimes.Retire(p);
        AbyssWater?.Retire(p); Maggots?.Retire(p); Frost?.Retire(p); FleaGames?.Retire(p); InteractionPrompts?.Retire(p);
        ScreenEffects?.Retire(p); Slides?.Retire(p); Deliveries.RetireBody(p); Performances.Retire(p);
        Transports.Retire(p);
        ClearNailStrikes(p);
        if (ReferenceEquals(Inventory.Owner, p)) Inventory.Clear();
        Switches.Retire(p); Platforms.Retire(p); Triggers.Retire(p); Bounces.Retire(p);
        Recovery.Cancel(p); Rescue.Cancel(p); Protection.Clear(p); Benches.Retire(p);
        // Unity's object destruction does not run this mod's finally blocks.
        // A body retired during a fade must therefore cancel its own shared
        // fade counter before the Hero is removed from every later lookup.
        Transitions.Cancel(p); UnloadCallbacks.Retire(p); InteractionRouting.Retire(p); Interactions.Retire(p);
        p.References.Clear(); Lighting.Retire(p); Appearance.Retire(p); Haptics.Retire(p);
        p.Simulation.Reset();
        p.Suspended = false;
        // Without a live hero only bookkeeping is cleared: contacts, surfaces, registry handle,
        // routines and flags.
        if (!p.Hero)
        {
            Contacts.Retire(p);
            Surfaces.Retire(p);
            Registry.Retire(p.Handle);
            foreach (var routine in p.Routines.ToArray()) routine.Dispose();
            p.Ready = p.Initializing = false;
            p.Hero = null;
            p.Charge = null;
            return;
        }
        using (var retirement = Context.Enter(p))
        {
            // Awake can be reached during the old hero's deactivation, including
            // the race where SetActive(false) has not yet been reported. Enter the
            // normal callback boundary so only this slot's identity may possess it.
            foreach (var entry in pooled.ToArray())
                if (ReferenceEquals(entry.Value.Slot, p) && entry.Key)
                {
                    if (entry.Value.IsSceneStrike) entry.Key.SetActive(false);
                    else ObjectPool.Recycle(entry.Key);
                    ForgetPooled(entry.Key);
                }
            p.Hero.StopAllCoroutines();
            p.Hero.gameObject.SetActive(false);
            foreach (var routine in p.Routines.ToArray()) routine.Dispose();
        }
        Contacts.Retire(p);
        Surfaces.Retire(p);
        // The handle is retired before the component mappings are dropped and the body is
        // destroyed, so lookups through a stale marker fail from this point on.
        Registry.Retire(p.Handle);
        foreach (var c in p.Hero.GetComponentsInChildren<Component>(true)) if (c) owners.Remove(c);
        var body = p.Hero.gameObject;
        p.Hero = null; p.Charge = null; p.Ready = p.Initializing = p.HasSafePoint = false;
        p.Rescue.Reset(false); p.RescueTaunt.Cancel();
        UnityEngine.Object.Destroy(body);
        // With fewer than two live seats the group camera returns to its default state.
        if (Count < 2) Camera.Reset();
    }
    internal void Save(PlayerSlot p) => TrySave(p);

    internal bool TrySave(PlayerSlot p)
    {
        // A guest whose profile was never loaded is not saved and counts as success.
        if (p.Index > 0 && !p.ProfileLoaded) return true;
        try { Profiles.Save(p); return true; }
        catch (Exception error)
        {
            Status = "No se pudo guardar el perfil de P" + (p.Index + 1) +
                ". El equipo sigue aplicado en esta sesión.";
            log?.LogWarning("P" + (p.Index + 1) + " profile: " + error);
            return false;
        }
    }
    internal void Leave(int index)
    {
        // Out-of-range indices are ignored here, unlike Join, which throws. No ticket means no
        // leave is performed.
        if (index < 1 || index > 7) return;
        var p = Slots[index];
        using var ticket = Removal.BeginLeave(p);
        if (ticket == null) return;
        if (Inventory.Active) throw new InvalidOperationException(
            "Cierra el inventario antes de retirar jugadores.");
        var progression = new SlotExit(this, p);
        // The leave is cancelled if the profile cannot be saved, leaving the seat as it was.
        if (!TrySave(p)) throw new InvalidOperationException(
            "No se pudo guardar el perfil de P" + (index + 1) +
            ". La retirada se ha cancelado; corrige el problema y vuelve a intentarlo.");
        progression.Require();
        // Close a local account deposit before clearing the identity that lets it
        // restart and commit. The committed inventory itself is already durable.
        Deliveries.Leaving(p);
        // Requested is cleared only after deliveries are closed, and the body is retired through
        // SlotExit.
        progression.Require(); p.Requested = false;
        p.CarriedKnockout = null; p.RestoreAfterPartyWipe = false;
        p.InfestationFromPreviousRoom = false;
        progression.RetireAndRelease(() => RetireBody(p));
        // During a reset the lobby keeps the seat, so a prepared group can wait for the next load.
        if (!resetting) Lobby?.Remove(index);
    }

    void ResetSession()
    {
        // These resets run even when unbound. Full teardown requires a bound session that is not
        // already resetting.
        TestTools?.Reset();
        sceneAudio?.Reset();
        ShrineSkills?.Clear();
        MemoryWake?.Reset();
        EntryWaits?.Reset();
        if (!Bound || resetting) return;
        var profileCampaign = Profiles.CurrentCampaign;
        var failures = new List<Exception>();
        resetting = true;
        // Every teardown step runs even if an earlier one throws, and failures are collected.
        void Step(Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                failures.Add(error);
            }
        }
        try
        {
        Step(() => { if (Manager) Manager.UnloadingLevel -= OnUnloadingLevel; });
        Step(ClearJoinPreparation);
        Step(() => ActThreeWeakness.Clear(this));
        Step(() => SharedWeakness.Clear(this));
        Step(() => WeakEventRecovery.Clear(this));
        Step(() => DialogueHandoff.Clear(this));
        Step(() => SequenceControlRecovery.Clear(this));
        Step(() => GrandGateControl.Clear(this));
        Step(() => SilkFinale?.Clear());
        Step(() => UnderworksLift.Clear(this));
        Step(() => UpgradeCinematics.Tick(this, true));
        Step(() => CanvasMessages.WorldChanged(this));
        Step(() => MenuWindows.WorldChanged(this));
        Step(() => UiMessages.WorldChanged(this));
        Step(() => ReceptacleUnlocks.Clear(this));
        Step(() => AnimationCallbacks.WorldChanged(this));
        Step(() => CinematicRestoration.WorldChanged(this));
        Step(() => Damage?.ResetTags());
        Step(() => Arenas?.Clear());
        Step(() => Arrival?.Clear());
        Step(() => NativeHooks.ClearUpdraftVolumes(this));
        Step(InteractionPrompts.Clear);
        Step(ScreenEffects.Dispose);
        Step(Slides.Clear);
        Step(AbyssWater.Clear);
        Step(() => Maggots?.Clear());
        Step(() => Frost?.Clear());
        Step(() => FleaGames?.ResetRoom());
        Step(Death.Reset);
        Step(Transports.Clear);
        Step(PanelPause.Dispose);
        Step(PanelInput.Dispose);
        Step(Inventory.Clear);
        Step(Benches.Clear);
        Step(Transitions.CancelAll);
        Step(Transitions.Lifetimes.Clear);
        Step(Recovery.CancelAll);
        Step(() => Rescue.CancelAll(false));
        Step(Protection.Dispose);
        Step(UnloadCallbacks.Clear);
        Step(Interactions.Clear);
        Step(InteractionRouting.Clear);
        Step(CancelWorldRoutines);
        Step(Haptics.Release);
        // Guests are first removed through Leave. Bodies, owned action sets and primary device
        // exclusions that remain are then torn down directly.
        foreach (var p in Slots)
            if (p.Index != 0 && p.Requested) Step(() => Leave(p.Index));
        foreach (var p in Slots)
            if (p.Index != 0)
            {
                if (p.Hero)
                {
                    var hero = p.Hero;
                    var body = hero.gameObject;
                    Step(() =>
                    {
                        using var context = Context.Enter(p);
                        hero.StopAllCoroutines();
                    });
                    Step(() =>
                    {
                        using var context = Context.Enter(p);
                        body.SetActive(false);
                    });
                    Step(() => UnityEngine.Object.Destroy(body));
                }
                if (p.OwnsActions)
                {
                    var actions = p.Actions;
                    Step(() => actions.Enabled = false);
                    Step(actions.Destroy);
                    p.OwnsActions = false;
                }
                if (p.ExcludedDeviceAdded)
                {
                    Step(() => Primary.Actions.ExcludeDevices.Remove(p.Device));
                    p.ExcludedDeviceAdded = false;
                }
            }
        foreach (var p in Slots)
            Step(() => ClearNailStrikes(p));
        // Iterates a copy because ForgetPooled removes entries from pooled.
        var pooledEntries = pooled.ToArray();
        foreach (var pair in pooledEntries)
        {
            var marker = pair.Value;
            if (!marker) continue;
            var slot = marker.Slot;
            // Ordinary, process-lifetime pooled projectiles have no owner.
            // Leave their Unity cache intact and only remove spawned room-strike
            // clones. A routed object without a strike marker is a guest
            // projectile and is retired with its owning guest generation.
            bool sceneStrike = marker.IsSceneStrike;
            // Primary objects that are not room strikes are left to the pool. Objects with no seat
            // or already destroyed are skipped.
            if (slot is { Index: 0 } && !sceneStrike) continue;
            if (slot == null || !pair.Key) continue;
            try
            {
                using var context = Context.Enter(slot);
                if (sceneStrike)
                {
                    pair.Key.SetActive(false);
                    ForgetPooled(pair.Key);
                }
                else ObjectPool.Recycle(pair.Key);
            }
            catch (Exception error)
            {
                failures.Add(error);
                Step(() =>
                {
                    pair.Key.SetActive(false);
                    if (!sceneStrike) UnityEngine.Object.Destroy(pair.Key);
                });
            }
        }
        Step(Switches.Clear);
        Step(Platforms.Clear);
        Step(Triggers.Clear);
        Step(Bounces.Clear);
        Step(() => ParticleHits?.Clear());
        Step(Camera.Reset);
        Step(Camera.ForgetEntry);
        Step(Contacts.Clear);
        Step(Surfaces.Clear);
        Step(Lighting.Dispose);
        Step(Appearance.Reset);
        Step(HudArt.Reset);
        Step(() => RemoveMarker(Primary.Hero));
        Step(() => Enemies?.Clear());
        Step(Performances.Clear);
        Step(Memories.Clear);
        Step(StoryEquipment.Clear);
        Step(Deliveries.Clear);
        }
        finally
        {
            // The finally chain still clears Active, disposes hooks, clears the maps and seat
            // state, ends the campaign and clears resetting, even if the steps above failed.
            if (ReferenceEquals(Active, this)) Active = null;
            try { Step(() => hooks?.Dispose()); }
            finally
            {
                try
                {
        hooks = null;
        foreach (var pair in pooled) if (pair.Value) pair.Value.Slot = null;
        pooled.Clear();
        owners.Clear();
        Registry.Clear();
        foreach (var p in Slots)
        {
            p.Ready = p.Requested = p.Initializing = false;
            p.CarriedKnockout = null;
            p.RestoreAfterPartyWipe = false;
            p.Hero = null;
            p.Charge = null;
            // Do not let cached clone coroutines drive a retained stale seat
            // after an explicit retirement has allowed it to become reusable.
            foreach (var routine in p.Routines.ToArray()) Step(routine.Dispose);
        }
                }
                finally
                {
                    Bound = false;
                    Step(() => Profiles.EndCampaign(profileCampaign));
                    resetting = false;
                    // A Dispose call deferred during the reset runs now, after resetting is
                    // cleared.
                    if (disposeAfterReset)
                    {
                        disposeAfterReset = false;
                        Step(Dispose);
                    }
                }
            }
        }
        // All collected failures are thrown together after the state is fully cleared.
        if (failures.Count > 0)
            throw new AggregateException("Cyrorix session cleanup encountered errors", failures);
    }

    /// <summary>
    /// Builds an anonymous diagnostic object. capacity, leader and nativeValidated are constants,
    /// and per-seat values use null-conditional access so seats without data report nulls.
    /// </summary>
    internal object Snapshot()
    {
        return new
        {
            capacity = 8,
            ready = Count,
            lobby = Lobby?.Snapshot(),
            nativeValidated = false,
            leader = 1,
            scene = room,
            panel = new { open = PanelOpen, paused = PanelPause.Held, waitingForRelease = PanelInput.WaitingCount },
            worldRoutines = WorldRoutines.Count,
            actorUnloadingCallbacks = UnloadCallbacks.Count,
            inventory = new { state = Inventory.State, error = Inventory.LastError },
            transition = Transitions.Snapshot(),
            camera = Camera.Snapshot(),
            cameraPositioning = CameraPositions.Snapshot(),
            liftCamera = LiftCameras.Snapshot(),
            death = Death.Snapshot(),
            transports = Transports.Snapshot(),
            compatibility = Compatibility.Status,
            build = new { GameBuild.Version, GameBuild.Adapter, GameBuild.SaveSchema },
            damage = Damage?.Snapshot(),
            bounces = Bounces.Snapshot(),
            performance = Performances.Snapshot(),
            sequences = Sequences.Snapshot(),
            memory = Memories.Snapshot(),
            storyEquipment = StoryEquipment.Snapshot(),
            deliveries = Deliveries.Snapshot(),
            switches = Switches.Snapshot(),
            platforms = Platforms.Snapshot(),
            triggers = Triggers.Snapshot(),
            haptics = new { enabled = Settings.PerPlayerRumble.Value, strength = Settings.RumbleStrength.Value,
                error = Haptics.LastError },
            visuals = Lighting.SnapshotStatus(),
            screenEffects = ScreenEffects?.Snapshot(),
            particleScale = new { ParticleScaleLifecycle.Repaired,
                ParticleScaleLifecycle.Removed },
            slope = new { error = Slides?.LastError }, arenas = Arenas?.Snapshot(),
            appearance = Appearance.Snapshot(), interactions = InteractionRouting.Snapshot(),
            interactionPrompts = InteractionPrompts?.Snapshot(), abyssWater = AbyssWater?.Snapshot(), hud = HudArt.Snapshot(),
            recovery = Recovery.Snapshot(), rescue = Rescue.Snapshot(),
            protection = Protection.Snapshot(),
            sharedKeyboard = Controls.SharedKeyboard.Value,
            players = Slots.Select(p => new
            {
                player = p.Index + 1,
                p.Requested,
                p.Ready,
                connected = p.Connected,
                identity = p.Identity,
                generation = p.Handle.Generation,
                p.DeviceLabel,
                health = p.Data?.health,
                silk = p.Data?.silk,
                silkMax = p.Data?.silkMax,
                silkSpoolParts = p.Data?.silkSpoolParts,
                silkRegenMax = p.Data?.silkRegenMax,
                silkParts = p.Data?.silkParts,
                silkSpoolBroken = p.Data?.IsSilkSpoolBroken,
                silkMaximumCached = p.SilkMaximum,
                queuedBlue = p.QueuedBlueHealth,
                crest = p.Data?.CurrentCrestID,
                p.Down,
                p.Suspended,
                p.WaitingForExit,
                maggoted = p.Hero && p.Hero.cState.isMaggoted,
                exitPending = p.ExitPending,
                p.Error,
                actionsEnabled = p.Actions?.Enabled,
                controls = p.Requested && p.Actions != null ? LocalControls.Actions(p.Actions)
                    .Select(action => new { action = action.Name, bindings = action.UnfilteredBindings.Select(LocalControls.Display).ToArray() }).ToArray() : null,
            }).ToArray(),
        };
    }
    public void Dispose()
    {
        // After the first call this does nothing. During a reset the call is deferred, and
        // otherwise disposed is set first so the nested ResetSession and later steps see
        // AcceptsNewWork as false.
        if (disposed) return;
        if (resetting) { disposeAfterReset = true; return; }
        disposed = true; var failures = new List<Exception>();
        void Step(Action action)
        {
            try { action(); } catch (Exception error) { failures.Add(error); }
        }
        // Config is flushed before the reset, then lobby and subsystem disposal follow. All
        // failures are collected into one AggregateException.
        Step(() => FlushConfig());
        Step(ResetSession);
        Step(() => Lobby?.Dispose());
        Step(ReleaseStartupHooks); Step(PanelPause.Dispose); Step(PanelInput.Dispose); Step(Rescue.Dispose);
        Step(Lighting.Dispose); Step(Haptics.Dispose); Step(Protection.Dispose);
        Step(HudArt.Dispose);
        Step(Appearance.Dispose);
        if (failures.Count > 0)
            throw new AggregateException("Cyrorix session disposal encountered errors", failures);
    }
}
