/*
 * Runs the mod as a BepInEx plugin. On Awake it matches the running game assembly against the
 * reviewed builds, and if that fails it tries an equivalence check that also hashes PlayMaker.dll
 * and the addressables catalog. When neither accepts the build, the plugin only shows a version
 * notice. Otherwise it builds a LocalSession with its HUD, party panel and equipment board, and
 * drives them from Unity's Update, FixedUpdate, LateUpdate and OnGUI callbacks. The open flag is
 * changed only through SetPanel and decides whether the panel draws, the cursor is held, frame
 * times are sampled and the fallback input runs. Most steps go through Attempt, which logs errors
 * and shows them as status text; a session error in Update instead tears the session down and
 * marks the plugin unavailable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using InControl;
using UnityEngine;
using UnityEngine.EventSystems;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Diagnostics;
using Cyrorix.Silksong.Native;
using Cyrorix.Silksong.UI;

namespace Cyrorix.Silksong
{
    /// <summary>
    /// The version given to BepInEx is the Build constant, so the loader and the startup log report
    /// the same value; the Architect dependency is soft, so the plugin loads without it.
    /// </summary>
    [BepInPlugin("io.github.dalrerix-code.silksonglocal8", "Silksong 8 Player Mod", Build)]
    [BepInDependency("com.cometcake575.architect", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Build = "0.211.0";
        internal const string RecoveryBuild = "Sea of Sorrow";
        private ConfigEntry<KeyboardShortcut> menuKey;
        /// <summary>
        /// Collects unscaled frame durations only while the panel is closed; its description is
        /// passed into each diagnostic capture.
        /// </summary>
        private readonly FrameWindow frames = new FrameWindow();
        private ReportCapture capture;
        private LocalSession session;
        private PartyPanel panel;
        private PartyEquipmentBoard inventoryGear;
        private PartyHud hud;
        /// <summary>
        /// Both fallbacks run only while session is null, so the diagnostic menu still gets primary
        /// controls and pausing after native integration fails.
        /// </summary>
        private readonly PanelInput fallbackInput = new PanelInput();
        private readonly PanelPause fallbackPause = new PanelPause();
        private PanelCursor cursor;
        private bool open;
        private string status = "";
        /// <summary>
        /// Short message and full exception text of the last native or session failure; the short
        /// one is shown in the fallback menu, and both are written into captures.
        /// </summary>
        private string nativeFailure = "";
        private string nativeDetail = "";
        /// <summary>
        /// Once set, CreateSession returns at once, so session creation is not retried.
        /// </summary>
        private bool unavailable;
        private bool loggedCapture;
        private readonly TitlePartyButton titleParty = new TitlePartyButton();
        private readonly TitleMenuInput titleInput = new TitleMenuInput();
        private readonly TitleMenuHooks titleHooks = new TitleMenuHooks();
        private readonly DisplayPresentation display = new DisplayPresentation();
        private readonly PanelHotkey panelHotkey = new PanelHotkey();
        /// <summary>
        /// Action queued by OpenPrimaryControls; Update runs it once the display is interactive and
        /// title input is no longer held.
        /// </summary>
        private Action afterTitleRelease;
        private GameBuildProfile gameBuild;
        /// <summary>
        /// Non-null only for a refused build; the Unity callbacks that check it then only draw or
        /// toggle this notice.
        /// </summary>
        private GameVersionNotice buildNotice;
        /// <summary>
        /// Both set only when the build was accepted through the equivalence check, and they drive
        /// the compatibility advisory.
        /// </summary>
        private GameVersionNotice experimentalNotice;
        private string experimentalVersion;
        private GUIStyle buildAdvisoryStyle;
        private GameplayTrace trace;
        private bool applicationPaused;
        /// <summary>
        /// Set whenever the display state changes; the next OnGUI drops a hot control that the menu
        /// still owns.
        /// </summary>
        private bool resetPointer;
        /// <summary>
        /// Set when drawing the open panel threw; the next Update force-closes the panel and skips
        /// shortcut and debug-key handling for that frame.
        /// </summary>
        private bool recoverPanel;
        /// <summary>
        /// Control id the menu left as GUIUtility.hotControl after its last draw, or 0 after a
        /// reset.
        /// </summary>
        private int menuCapture;
        private GUIStyle body, button, testPointerLabel;
        /// <summary>
        /// Cursor state last applied by SyncInventoryGear; comparing against these avoids reopening
        /// or closing the cursor every frame.
        /// </summary>
        private bool cursorHeld;
        private bool cursorModal;

        private string ReportsDirectory => Path.Combine(Paths.BepInExRootPath, "Cyrorix-Reports");

        private void Awake()
        {
            // Ctrl+F8 always force-closes an open panel, and releasing F8 always releases the
            // hotkey, so F8 keeps those roles even when the configured key differs.
            menuKey = Config.Bind("Interface", "MenuKey", new KeyboardShortcut(KeyCode.F8),
                "Abre el menú cooperativo.");
            var gameAssembly = LoadedGameAssembly();
            // A refused build surfaces as UnsupportedGameBuildException carrying the detected
            // version, which the equivalence check reuses.
            try { gameBuild = CheckContract(gameAssembly); }
            catch (UnsupportedGameBuildException refused)
            {
                // Equivalence also hashes PlayMaker and the content catalog; a match runs the full
                // mod against the reviewed profile and records the detected version for the
                // advisory.
                if (EquivalentBuild(gameAssembly, refused.DetectedVersion, out gameBuild))
                {
                    experimentalVersion = refused.DetectedVersion;
                    experimentalNotice = new GameVersionNotice(experimentalVersion, gameBuild.Version);
                    Logger.LogWarning($"{Build} · Experimental compatibility · Silksong {experimentalVersion} with the audited {gameBuild.Version} assembly, PlayMaker and content catalog.");
                }
                else
                {
                    // Returning here leaves session null and skips CreateSession, so FixedUpdate
                    // finds no bound session and the other callbacks only handle the notice.
                    buildNotice = new GameVersionNotice(refused.DetectedVersion);
                    Logger.LogWarning($"{Build} · Cooperative play disabled · {Application.platform} · {refused.Message}");
                    return;
                }
            }
            CreateSession();
            Logger.LogInfo($"Silksong 8 Player Mod {Build} · {RecoveryBuild} · Silksong {gameBuild.Version}.");
            // Logs the plugin DLL hash and the game module MVID, so reports can be tied to exact
            // binaries.
            Logger.LogInfo($"DLL sha256={ReportCapture.HashAssembly(typeof(Plugin).Assembly)} gameMvid={gameAssembly.ManifestModule.ModuleVersionId}");
        }

        /// <summary>
        /// Returns null when no Assembly-CSharp has been loaded into the domain yet.
        /// </summary>
        private static Assembly LoadedGameAssembly() =>
            AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly => assembly.GetName().Name == "Assembly-CSharp");

        /// <summary>
        /// When the assembly is missing, a placeholder string stands in for the hash, so the
        /// selection sees a value that matches no real hash.
        /// </summary>
        private static GameBuildProfile CheckContract(Assembly assembly) =>
            ReviewedBuilds.Select(Application.version,
                assembly == null ? "<unavailable>" : ReportCapture.HashAssembly(assembly));

        /// <summary>
        /// Returns false without calling Equivalent when the assembly or its directory is missing,
        /// leaving build at its default; PlayMaker.dll is expected beside the game assembly, and
        /// the catalog under StreamingAssets/aa.
        /// </summary>
        private static bool EquivalentBuild(Assembly assembly, string version, out GameBuildProfile build)
        {
            build = default;
            var directory = assembly == null ? null : Path.GetDirectoryName(assembly.Location);
            return directory != null && ReviewedBuilds.Equivalent(version,
                ReportCapture.HashAssembly(assembly),
                ReportCapture.HashFile(Path.Combine(directory, "PlayMaker.dll")),
                ReportCapture.HashFile(Path.Combine(Application.streamingAssetsPath, "aa", "catalog.bin")),
                out build);
        }

        /// <summary>
        /// Unity calls OnEnable after Awake, so buildNotice is already decided and title hooks are
        /// installed only for an accepted build.
        /// </summary>
        private void OnEnable()
        {
            if (buildNotice == null) Attempt("proteger el menú principal", titleHooks.Install);
        }

        /// <summary>
        /// Installed as the test tools' probe writer; each id maps to its own file, which is
        /// overwritten on every save.
        /// </summary>
        private void SaveProbe(string id, IReadOnlyList<string> lines)
        {
            Directory.CreateDirectory(ReportsDirectory);
            File.WriteAllLines(Path.Combine(ReportsDirectory, "Cyrorix-probe-" + id + ".log"), lines);
        }

        /// <summary>
        /// A failed trace leaves trace null and is retried on the next CreateSession; all uses go
        /// through trace?.
        /// </summary>
        private void EnsureTrace()
        {
            if (trace != null) return;
            try { trace = new GameplayTrace(Config, ReportsDirectory, Logger); }
            catch (Exception e) { Logger.LogWarning($"Historial Cyrorix: {e.GetBaseException().Message}"); }
        }

        /// <summary>
        /// The trace is created first so the session receives it, and the HUD before the panel
        /// because the panel takes it. SetPanel(open) brings the new session into the current menu
        /// state. Any exception marks the plugin unavailable and keeps the error for the fallback
        /// menu and captures.
        /// </summary>
        private void CreateSession()
        {
            if (unavailable) return;
            EnsureTrace();
            try
            {
                session = new LocalSession(Config, Logger, gameBuild) { Trace = trace };
                session.TestTools.Probe.Save = SaveProbe;
                NativeMenuAudio.Configure(session.Settings.MenuSounds);
                hud = new PartyHud(session, display);
                inventoryGear = new PartyEquipmentBoard(session, session.Inventory.DismissEquipment, true);
                panel = new PartyPanel(session, () => SetPanel(false), BeginCapture, OpenReports,
                    SaveSupportLogs, DiagnosticStatus, hud, OpenPrimaryControls, BeginLiveCapture);
                session.SetPanel(open);
            }
            catch (Exception e)
            {
                ReleaseSession();
                unavailable = true;
                nativeFailure = e.GetBaseException().Message;
                nativeDetail = e.ToString();
                Logger.LogError("Cyrorix native integration unavailable: " + e);
            }
        }

        /// <summary>
        /// Empty for reviewed builds, so the advisory shows only in experimental mode.
        /// </summary>
        private string CompatibilityAdvisory()
        {
            return experimentalVersion == null ? "" :
                LocalText.F("Compatibilidad experimental · Silksong {0} · Base revisada {1}",
                    experimentalVersion, gameBuild.Version);
        }

        /// <summary>
        /// Detailed mode joins the advisory, status, trace status and runtime diagnostics, dropping
        /// empty ones and translating each; with only a status "X" and no advisory, the result is
        /// just "X". Brief mode returns only the advisory.
        /// </summary>
        private string DiagnosticStatus(bool detailed) => detailed
            ? string.Join("\n", new[] { CompatibilityAdvisory(), status, trace?.Status ?? "",
                RuntimeDiagnostics.Status }.Where(message => message.Length > 0).Select(LocalText.T))
            : CompatibilityAdvisory();

        private void Update()
        {
            if (buildNotice != null)
            {
                // In notice mode, either F8 or the configured key toggles the notice, and only
                // while the window has focus.
                if (Application.isFocused && (Input.GetKeyDown(KeyCode.F8) || menuKey.Value.IsDown()))
                    buildNotice.Toggle();
                return;
            }
            RefreshDisplay();
            bool renderedWhileHome = recoverPanel;
            // A forced close recovers from a failed panel draw without asking the panel for
            // permission.
            if (renderedWhileHome) { recoverPanel = false; SetPanel(false, true); }
            var summon = menuKey.Value.MainKey;
            // Releasing either F8 or the configured main key tells panelHotkey the press is over,
            // so a later press can be accepted.
            if (Input.GetKeyUp(KeyCode.F8) || (summon != KeyCode.None && Input.GetKeyUp(summon)))
                panelHotkey.Release();
            bool shortcutHandled = false;
            if (!renderedWhileHome && display.Interactive)
            {
                // Ctrl+F8 counts only while open, and it passes force so the close skips
                // RequestClose and the sound.
                bool forced = open && Input.GetKeyDown(KeyCode.F8) &&
                              (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
                if (forced || menuKey.Value.IsDown()) shortcutHandled = HandleMenuShortcut(forced, "update");
            }
            // Debug keys are skipped on frames where the menu shortcut was taken.
            if (!renderedWhileHome && !shortcutHandled && display.Interactive) HandleDebugKeys();
            Attempt("actualizar los controles del menú principal", UpdateTitleInput);
            if (display.Interactive && afterTitleRelease != null && !titleInput.Held)
            {
                // The action is cleared before it runs, so an action that throws is not run again.
                var action = afterTitleRelease;
                afterTitleRelease = null;
                Attempt("ajustes de P1", action);
            }
            if (session == null && !unavailable) CreateSession();
            if (open && display.Interactive)
            {
                // Panel tick errors only change the status text; the panel stays open.
                try { panel?.Tick(); }
                catch (Exception e) { status = LocalText.UserError(e.Message); Logger.LogError(e); }
            }
            try
            {
                session?.UpdatePanel();
                session?.Tick();
                hud?.Refresh();
            }
            catch (Exception e)
            {
                // A session error is fatal: the session is released and marked unavailable, and
                // the fallback menu shows this message from then on.
                Logger.LogError("Cyrorix session stopped: " + e);
                status = "Fallo de la sesión cooperativa. Consulta el informe para ver los detalles.";
                ReleaseSession();
                unavailable = true;
                nativeFailure = status;
                nativeDetail = e.ToString();
            }
            if (session?.Bound == true && display.Interactive)
                Attempt("herramientas de prueba", session.TestTools.Tick);
            SyncInventoryGear();
            if (session == null)
            {
                Attempt("controles de diagnóstico", () => fallbackInput.TickPrimary(open));
                Attempt("pausa de diagnóstico", () => fallbackPause.Tick(open));
            }
            // The capture advances one step per frame, and its progress text replaces status until
            // it finishes.
            if (capture != null && !capture.Finished)
            {
                capture.Tick();
                status = capture.Status;
            }
            // loggedCapture ensures a finished capture is logged once; BeginCapture resets it for
            // the next capture.
            if (capture?.Finished == true && !loggedCapture)
            {
                loggedCapture = true;
                if (capture.Failure == null) Logger.LogInfo(capture.Status);
                else Logger.LogError(capture.Failure);
            }
            // Frames are sampled only while the panel is closed, so the captured frame times
            // exclude time spent with the menu open.
            if (!open) frames.Add(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Update and OnGUI both send presses here; panelHotkey.Press uses the frame count to
        /// decide whether this press is accepted, and a rejected press leaves the panel as it is
        /// and reports it unhandled.
        /// </summary>
        private bool HandleMenuShortcut(bool force, string input)
        {
            if (!panelHotkey.Press(Time.frameCount)) return false;
            // The prior state is kept so the trace line can show the before and after, such as
            // open=False->True.
            bool wasOpen = open;
            Attempt("atajo del menú cooperativo", () => SetPanel(!wasOpen, force));
            if (trace?.Enabled == true)
            {
                string value = $"shortcut input={input} force={force} open={wasOpen}->{open}";
                if (session != null) session.TryReportFlow("menu", value);
                else Logger.LogInfo("COOP_MENU " + value);
            }
            return true;
        }

        /// <summary>
        /// Only F8 and the configured main key are considered. KeyUp releases the hotkey but leaves
        /// the event unused. A non-forced KeyDown needs the main key with every modifier held, so
        /// with Shift+F8 configured, pressing F8 without Shift returns false.
        /// </summary>
        private bool HandleMenuEvent(Event current)
        {
            var shortcut = menuKey.Value;
            if (current.keyCode == KeyCode.None ||
                current.keyCode != KeyCode.F8 && current.keyCode != shortcut.MainKey)
                return false;
            if (current.type == EventType.KeyUp)
            {
                panelHotkey.Release();
                return false;
            }
            if (!display.Interactive || current.type != EventType.KeyDown) return false;
            bool forced = open && current.keyCode == KeyCode.F8 && current.control;
            if (!forced)
            {
                if (current.keyCode != shortcut.MainKey) return false;
                if (!shortcut.Modifiers.All(Input.GetKey)) return false;
            }
            HandleMenuShortcut(forced, "gui");
            // The event is consumed so other GUI code skips it, and OnGUI draws nothing more for
            // this event.
            current.Use();
            return true;
        }

        /// <summary>
        /// F10 opens the panel on its test-travel page when gameplay and test tools allow it. While
        /// open, F10 closes the panel only if the panel reports ShortcutTravel. F9 moves the party
        /// to the pointer, and only while the panel is closed.
        /// </summary>
        private bool HandleDebugKeys()
        {
            if (session?.TestTools.Enabled != true || panel == null) return false;
            if (Input.GetKeyDown(KeyCode.F10))
            {
                if (open)
                {
                    if (!panel.ShortcutTravel) return false;
                    SetPanel(false);
                    return true;
                }
                if (!session.GameplayAllowed || !session.TestTools.Available) return false;
                SetPanel(true);
                if (open) panel.OpenTestTravel(true);
                return true;
            }
            if (!open && session.GameplayAllowed && Input.GetKeyDown(KeyCode.F9))
            {
                Attempt("teletransportar al grupo", session.TestTools.MovePartyToPointer);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Logs the action label with the full exception, shows the base message as status, and
        /// lets the caller continue.
        /// </summary>
        private void Attempt(string action, Action work)
        {
            try { work(); }
            catch (Exception e) { status = LocalText.UserError(e.GetBaseException().Message); Logger.LogError(action + ": " + e); }
        }

        private void SetPanel(bool value, bool force = false)
        {
            // A normal close asks the panel first, and a false answer keeps it open; if the
            // question throws, the close is forced.
            if (!value && !force && open)
            {
                try { if (panel?.RequestClose() == false) return; }
                catch (Exception e) { Logger.LogError("Cyrorix menu close: " + e); force = true; }
            }
            // With force, the steps below rerun even when the state is unchanged, and this is how
            // recovery and shutdown reapply a closed state.
            if (value == open && !force) return;
            // open is set before the notifications so the HUD, title input, trace and session all
            // see the new state.
            open = value;
            Attempt("actualizar el HUD", () => hud?.InvalidatePresentation());
            Attempt("actualizar el menú principal", UpdateTitleInput);
            Attempt("registrar el estado del menú", () => trace?.Record("menu", open ? "opened" : "closed"));
            if (!open) Attempt("cerrar el editor", () => panel?.Closed());
            Attempt("actualizar el panel", () => session?.SetPanel(open));
            // Without a session, the fallback controls and pause follow the new state at once
            // instead of waiting for the next Update.
            if (session == null)
            {
                Attempt("controles de diagnóstico", () => fallbackInput.TickPrimary(open));
                Attempt("pausa de diagnóstico", () => fallbackPause.Tick(open));
            }
            Attempt("actualizar la ventana de equipo", SyncInventoryGear);
            // Forced changes are silent, so recovery and shutdown closes play no menu sound.
            if (!force) Attempt("reproducir el sonido del menú",
                () => NativeMenuAudio.Play(open ? MenuSound.Open : MenuSound.Close));
        }

        /// <summary>
        /// The equipment board follows session.Inventory.EquipmentVisible, and an error dismisses
        /// and closes the board. The cursor is modal while the panel is open, the board is active
        /// or title input is held. Enabled test tools during gameplay also need the cursor, but not
        /// modally; for example, with the panel closed the cursor opens with Open(false).
        /// </summary>
        private void SyncInventoryGear()
        {
            if (inventoryGear != null)
            {
                try
                {
                    if (session?.Inventory.EquipmentVisible == true)
                    {
                        if (!inventoryGear.Active) inventoryGear.Open();
                        inventoryGear.Tick();
                    }
                    else if (inventoryGear.Active) inventoryGear.Closed();
                }
                catch (Exception e)
                {
                    session?.Inventory.DismissEquipment();
                    Attempt("cerrar el equipo del inventario", inventoryGear.Closed);
                    Logger.LogError("Cyrorix inventory equipment: " + e);
                }
            }
            bool modal = open || inventoryGear?.Active == true || titleInput.Held;
            bool wantsCursor = modal || session?.TestTools.Enabled == true && session.GameplayAllowed;
            // When nothing changed, a modal cursor only gets its focus refreshed.
            if (wantsCursor == cursorHeld && modal == cursorModal)
            {
                if (modal && cursorHeld) Attempt("actualizar el foco del menú", () => cursor?.Refresh(true));
                return;
            }
            Attempt("actualizar el ratón", () =>
            {
                if (wantsCursor)
                {
                    cursor ??= new PanelCursor();
                    cursor.Open(modal);
                }
                else cursor?.Close();
                // The held state is recorded inside the Attempt, so if Open or Close throws, the
                // next call sees a mismatch and tries again.
                cursorHeld = wantsCursor;
                cursorModal = modal;
            });
        }

        /// <summary>
        /// Shared weakness physics ticks only for a bound session with the panel and inventory
        /// closed, the game unpaused and the window focused. Errors here are logged and shown but,
        /// unlike Update, keep the session.
        /// </summary>
        private void FixedUpdate()
        {
            try
            {
                if (session?.Bound == true && !session.PanelOpen && !session.Inventory.Active &&
                    !session.Manager.isPaused && Application.isFocused)
                    SharedWeakness.FixedTick(session);
            }
            catch (Exception e)
            {
                Logger.LogError("Cyrorix weak event physics: " + e);
                status = "Evento del grupo: " + e.Message;
            }
        }

        private void LateUpdate()
        {
            if (buildNotice != null) return;
            // Arrival is presented, then the trace and diagnostics sample the session, after this
            // frame's Update work.
            session?.PresentArrival();
            trace?.Tick(session);
            if (RuntimeDiagnostics.Active) RuntimeDiagnostics.Tick(session);
            if (cursorHeld && display.Interactive)
                Attempt("mantener el ratón", () => cursor?.KeepAvailable());
        }

        private void OnApplicationFocus(bool focused)
        {
            if (buildNotice != null) return;
            // The focus value from the callback is used instead of reading Application.isFocused.
            RefreshDisplay(focused);
            if (display.Interactive && cursorHeld)
                Attempt("recuperar el ratón", () => cursor?.KeepAvailable());
        }

        private void OnApplicationPause(bool paused)
        {
            if (buildNotice != null) return;
            applicationPaused = paused;
            RefreshDisplay();
        }

        /// <summary>
        /// Returns early when display.Observe reports false for the current size, mode, focus and
        /// pause. When the display stops being interactive, the held hotkey and each slot's nail
        /// art input are dropped. Every change flags the pointer reset and relays the change to the
        /// HUD, panel, board and trace.
        /// </summary>
        private void RefreshDisplay(bool? focus = null)
        {
            int width = Screen.width, height = Screen.height;
            var mode = Screen.fullScreenMode;
            bool focused = focus ?? Application.isFocused;
            if (!display.Observe(width, height, (int)mode, focused, applicationPaused)) return;
            if (!display.Interactive)
            {
                panelHotkey.Release();
                if (session != null) foreach (var item in session.Slots) item.ClearNailArtInput();
            }
            resetPointer = true;
            Attempt("actualizar el HUD", () => hud?.InvalidatePresentation());
            Attempt("actualizar el tamaño del menú", () => panel?.DisplayChanged());
            Attempt("actualizar el tamaño del inventario", () => inventoryGear?.DisplayChanged());
            Attempt("registrar el estado de la ventana", () => trace?.Record("display",
                $"{width}x{height} mode={mode} focused={focused} paused={applicationPaused}"));
        }

        /// <summary>
        /// Toggles live diagnostics: it needs a bound session, a second call stops a running
        /// session, and a successful start closes the panel so play can continue.
        /// </summary>
        private void BeginLiveCapture()
        {
            if (session?.Bound != true)
            {
                status = "Entra primero en una partida.";
                return;
            }
            if (RuntimeDiagnostics.Active)
            {
                RuntimeDiagnostics.Stop("stopped by user");
                return;
            }
            if (RuntimeDiagnostics.Start(ReportsDirectory))
            {
                status = "Diagnóstico activo: juega normalmente durante dos minutos.";
                SetPanel(false);
            }
        }

        private void BeginCapture()
        {
            // A running capture is never replaced; a finished one is disposed before a new one
            // starts.
            if (capture != null && !capture.Finished) return;
            capture?.Dispose();
            capture = null;
            try
            {
                // The primary slot's hero is used when bound, else the game's hero instance;
                // Unity's object truth test also rejects destroyed heroes.
                var hero = session?.Bound == true ? session.Primary.Hero : HeroController.UnsafeInstance;
                if (!hero || hero.playerData == null)
                {
                    status = "Entra primero en una partida.";
                    return;
                }
                capture = new ReportCapture(hero, ReportsDirectory, frames.Describe(), session?.Snapshot(),
                    new
                    {
                        failure = nativeFailure,
                        detail = nativeDetail,
                        phase = NativePreflight.Phase,
                        mono = Type.GetType("Mono.Runtime") != null,
                        clr = Environment.Version.ToString(),
                        compiledFieldAccessors = FieldAccess.CompiledCount,
                        reflectionFieldAccessors = FieldAccess.FallbackCount,
                        plannedHooks = NativePreflight.PlannedHooks,
                        equipmentPanel = panel?.EquipmentSnapshot(),
                        inventoryEquipment = inventoryGear?.Snapshot()
                    },
                    trace?.Snapshot(),
                    session?.Bound == true
                        ? session.Slots.Where(p => session.IsCurrent(p) && p.Hero).Select(p => p.Hero).ToArray()
                        : null);
                trace?.Record("report", "capture started");
                status = "Capturando informe…";
                loggedCapture = false;
            }
            catch (Exception e)
            {
                status = e.Message;
                Logger.LogError(e);
            }
        }

        private string SaveSupportLogs()
        {
            try
            {
                // The trace is flushed first so the saved logs include its latest entries; a null
                // result means nothing was saved.
                trace?.FlushForReport();
                string saved = SupportLogs.Save(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), ReportsDirectory);
                return saved == null
                    ? LocalText.T("Todavía no hay registros para guardar.")
                    : LocalText.F("Archivo listo para adjuntar · {0}", Path.GetFileName(saved));
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not save Cyrorix support logs: " + e);
                return LocalText.T("No se pudo guardar el archivo de registros.");
            }
        }

        private void OpenReports()
        {
            try
            {
                Directory.CreateDirectory(ReportsDirectory);
                // The folder is created first so the link opens; the trailing separator makes the
                // file URI name the folder itself. On failure, the path is shown as status.
                Application.OpenURL(new Uri(ReportsDirectory + Path.DirectorySeparatorChar).AbsoluteUri);
            }
            catch (Exception e)
            {
                status = ReportsDirectory;
                Logger.LogWarning(e.Message);
            }
        }

        private void OnGUI()
        {
            if (buildNotice != null)
            {
                buildNotice.Draw();
                return;
            }
            RefreshDisplay();
            // The hot control is cleared only if it is still the control the menu captured, so
            // other GUI keeps its own capture.
            if (resetPointer) { if (menuCapture != 0 && GUIUtility.hotControl == menuCapture) GUIUtility.hotControl = 0; menuCapture = 0; resetPointer = false; }
            if (!display.Drawable || HandleMenuEvent(Event.current)) return;
            // When equipment should show but the board is not active yet, only a cover is drawn.
            bool gear = !open && session?.Inventory.EquipmentVisible == true;
            if (gear && inventoryGear?.Active != true)
            {
                PartyEquipmentBoard.Cover();
                return;
            }
            // While the panel or board is up, drawing happens only on passes that
            // display.AllowLayout accepts; otherwise the pass is skipped, apart from the cover.
            bool sizedPass = display.AllowLayout(Event.current.type == EventType.Layout);
            if ((open || inventoryGear?.Active == true) && !sizedPass)
            {
                if (gear) PartyEquipmentBoard.Cover();
                return;
            }
            // Hot control, enabled state and matrix are saved so the finally block can restore
            // them, whatever path the draw takes.
            int previousHotControl = GUIUtility.hotControl;
            var previousEnabled = GUI.enabled;
            var previousMatrix = GUI.matrix;
            try
            {
                // Widgets render disabled whenever the display is not interactive.
                GUI.enabled = previousEnabled && display.Interactive;
                if (!open && inventoryGear?.Active == true) { inventoryGear.Draw(); return; }
                if (!open)
                {
                    // When closed, the title party button can open the panel, and then the
                    // advisory, HUD and test pointer draw in that order.
                    if (titleParty.Draw(menuKey.Value.ToString())) SetPanel(true);
                    DrawBuildAdvisory();
                    hud?.Draw();
                    DrawTestPointer();
                    return;
                }
                if (panel != null)
                {
                    panel.Draw();
                    return;
                }
                // Without a panel, which happens after a native or session failure, a minimal
                // diagnostic menu is drawn instead.
                body ??= new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true };
                button ??= MenuArt.ButtonStyle(GUI.skin.button);
                // The menu uses a 760 by 460 virtual frame scaled to fit the screen; a scale of
                // zero or less draws nothing.
                var viewport = MenuViewport.Fit(Screen.width, Screen.height, 760, 460);
                if (viewport.Scale <= 0) return;
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * (float)viewport.Scale);
                var frame = new Rect(viewport.X, viewport.Y, 760, 460);
                MenuArt.Panel(frame, true);
                // Content is inset 40 on each side, 80 at the top and 30 at the bottom, giving a
                // 680 by 350 area.
                GUILayout.BeginArea(new Rect(frame.x + 40, frame.y + 80, frame.width - 80, frame.height - 110));
                    LocalText.LayoutLabel("Silksong 8 Player Mod · 0.211.0 · Sea of Sorrow", body);
                    LocalText.LayoutLabel(LocalText.UserError(nativeFailure), body);
                    LocalText.LayoutLabel(status, body);
                    if (MenuArt.Button("Capturar diagnóstico", button)) BeginCapture();
                    if (MenuArt.Button("Abrir informes", button)) OpenReports();
                    if (MenuArt.Button("Cerrar · F8", button)) SetPanel(false);
                GUILayout.EndArea();
            }
            catch (Exception e) when (open && e is not ExitGUIException)
            {
                if (!recoverPanel) Logger.LogError("Cyrorix menu draw: " + e);
                recoverPanel = true;
                GUIUtility.ExitGUI();
            }
            finally
            {
                GUI.matrix = previousMatrix;
                GUI.enabled = previousEnabled;
                // menuCapture records the hot control when the draw changed it, or when the menu
                // already owned the previous one.
                if (GUIUtility.hotControl != previousHotControl || menuCapture == previousHotControl)
                    menuCapture = GUIUtility.hotControl;
            }
        }

        /// <summary>
        /// Shown only in experimental mode on the home screen. The prompt is right-aligned to the
        /// party button and 54 above it: with party.xMax 1000 it spans 390 to 1000, and with 400 it
        /// spans 12 to 400.
        /// </summary>
        private void DrawBuildAdvisory()
        {
            if (experimentalNotice == null || !TitlePartyButton.HomeVisible) return;
            if (experimentalNotice.Details) { experimentalNotice.Draw(); return; }
            var party = TitlePartyButton.Bounds(Screen.width, Screen.height);
            var prompt = new Rect(Mathf.Max(12, party.xMax - 610), party.y - 54, Mathf.Min(610, party.xMax - 12), 48);
            buildAdvisoryStyle ??= new GUIStyle(GUI.skin.button) { wordWrap = true, fontSize = 15 };
            buildAdvisoryStyle.font = MenuArt.Font;
            if (GUI.Button(prompt, CompatibilityAdvisory() + "\n" + LocalText.T("Guía de versión"), buildAdvisoryStyle))
                experimentalNotice.Toggle();
        }

        /// <summary>
        /// Drawn only on Repaint events, centred in a 420-wide strip 68 above the bottom of the
        /// screen.
        /// </summary>
        private void DrawTestPointer()
        {
            if (session?.Bound != true || Event.current.type != EventType.Repaint) return;
            string text = session.TestTools.Notice;
            if (text.Length == 0) return;
            testPointerLabel ??= MenuArt.LabelStyle(14, TextAnchor.MiddleCenter);
            LocalText.Label(new Rect((Screen.width - 420) * 0.5f, Screen.height - 68, 420, 24), text, testPointerLabel);
        }

        private void UpdateTitleInput()
        {
            var game = GameManager.UnsafeInstance;
            // Title input counts as top level in the main menu or the pause state.
            bool topLevel = game && (game.GameState == GlobalEnums.GameState.MAIN_MENU ||
                                     game.GameState == GlobalEnums.GameState.PAUSED);
            // Input counts as neutral when no key is held and every device is neutral; a null
            // device list also counts as neutral.
            bool neutralInput = !Input.anyKey && (InputManager.Devices == null ||
                InputManager.Devices.All(PanelNavigationInput.Neutral));
            titleInput.Tick(open, topLevel, display.Interactive, neutralInput, Time.frameCount);
        }

        /// <summary>
        /// Closes the panel first; if the close is vetoed, nothing is queued. The queued action
        /// checks the UI and home screen again when Update finally runs it.
        /// </summary>
        private void OpenPrimaryControls(bool controller)
        {
            UIManager ui = UIManager.instance;
            if (!TitlePartyButton.HomeVisible || !ui) return;
            SetPanel(false);
            if (open) return;
            afterTitleRelease = delegate
            {
                if (!ui || !TitlePartyButton.HomeVisible) return;
                if (controller) ui.UIGoToControllerMenu();
                else ui.UIGoToKeyboardMenu();
            };
        }

        private void ReleaseSession()
        {
            // Fields are cleared before disposal so later calls see no session, and
            // SyncInventoryGear recomputes the cursor without the board. The session is disposed
            // before its panel.
            var old = session; var oldPanel = panel; var oldGear = inventoryGear;
            session = null; panel = null; inventoryGear = null; hud = null;
            Attempt("liberar el equipo del inventario", () => oldGear?.Closed());
            SyncInventoryGear();
            NativeMenuAudio.Configure(null);
            Attempt("liberar la sesión", () => old?.Dispose());
            Attempt("liberar el editor", () => oldPanel?.Dispose());
        }

        private void OnDisable()
        {
            if (buildNotice != null) return;
            RuntimeDiagnostics.Stop("plugin disabled");
            afterTitleRelease = null;
            titleInput.Dispose();
            trace?.Dispose(); trace = null;
            // The forced close runs silently, then the session, fallback pause, controls and title
            // hooks are released.
            SetPanel(false, true);
            ReleaseSession();
            Attempt("liberar la pausa", fallbackPause.Dispose);
            Attempt("liberar los controles", fallbackInput.Dispose);
            Attempt("liberar la protección del menú principal", titleHooks.Dispose);
        }

        private void OnDestroy()
        {
            // In notice mode, only the menu art was used, so only it is released.
            if (buildNotice != null) { MenuArt.Release(); return; }
            OnDisable();
            // The nested finally blocks let each release run even if an earlier one throws.
            try { capture?.Dispose(); }
            finally
            {
                try { cursor?.Dispose(); }
                finally { try { MenuArt.Release(); } finally { NativeRescueVisual.ReleaseAudio(); } }
            }
        }
    }
}
