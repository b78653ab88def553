/*
 * Example host: does the mod loader's part on the stand-ins of stubs/. It creates the plug-in's
 * GameObject, adds Plugin (which runs Awake and OnEnable), then runs a frame loop: Update,
 * FixedUpdate, LateUpdate and the OnGUI layout and repaint passes on every live behaviour, with
 * keys pressed on the frames the command line gives. It prints what the plug-in drew on each
 * frame and what it logged.
 *
 *   dotnet run --project example -- --frames 10 --keys 3:F8
 *   dotnet run --project example -- --behind-gate --frames 10 --keys 3:F8
 *   dotnet run --project example -- --behind-gate --frames 6 --keys 2:F8 --clicks "3:Unirse con teclado y ratón,5:Aplicar cambios"
 *   dotnet run --project example -- --behind-gate --frames 6 --keys 2:F8 --pads 4
 *   dotnet run --project example -- --behind-gate --title --frames 4 --clicks "3:Prepara jugadores, mandos y controles antes de entrar. También puedes abrir este menú con F8 durante la partida."
 *
 * --buttons FRAME:CONTROL presses a control of the newest controller; --root DIR keeps the BepInEx
 * folders (config included) in DIR, so a later run reads what an earlier one saved.
 *
 * --behind-gate: after the real Awake refused the stand-in game, the host hands Plugin's private
 * CreateSession the one profile ReviewedBuilds holds, read from it by reflection, so the session
 * jobs can be tried behind the gate. Nothing is made up and nothing in the plug-in changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Cyrorix.Silksong;

namespace Cyrorix.Silksong.Example
{
    internal static class Program
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        private static int logged;

        /// <summary>Prints the lines the plug-in logged since the last call.</summary>
        private static void PrintLog()
        {
            var lines = BepInEx.Logging.Logger.Lines;
            for (; logged < lines.Count; logged++) Console.WriteLine("[log] " + lines[logged]);
        }

        /// <summary>Reads "FRAME:NAME,..." into the names of an enum, listed by frame.</summary>
        private static void AddByFrame<T>(Dictionary<int, List<T>> byFrame, string list) where T : struct, Enum
        {
            foreach (string entry in list.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(':');
                int frame = int.Parse(parts[0]);
                if (!byFrame.TryGetValue(frame, out var values)) byFrame[frame] = values = new List<T>();
                values.Add(Enum.Parse<T>(parts[1], true));
            }
        }

        private static int Main(string[] args)
        {
            int frames = 10;
            bool behindGate = false, title = false, gameplay = false;
            string experimental = null;
            var presses = new Dictionary<int, List<KeyCode>>();
            var clicks = new Dictionary<int, List<string>>();
            var pads = new List<int>();
            var buttons = new Dictionary<int, List<InControl.InputControlType>>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--frames": frames = int.Parse(args[++i]); break;
                    case "--behind-gate": behindGate = true; break;
                    case "--title": title = true; break;
                    case "--gameplay": gameplay = true; break;
                    case "--experimental": experimental = args[++i]; break;
                    case "--root": BepInEx.Paths.SetRoot(args[++i]); break;
                    case "--buttons": AddByFrame(buttons, args[++i]); break;
                    case "--pads": foreach (string frame in args[++i].Split(',')) pads.Add(int.Parse(frame)); break;
                    case "--keys": AddByFrame(presses, args[++i]); break;
                    case "--clicks":
                        // A label may hold commas, so entries are split only before "FRAME:".
                        foreach (string entry in System.Text.RegularExpressions.Regex.Split(args[++i], @",(?=\d+:)"))
                        {
                            int colon = entry.IndexOf(':');
                            int frame = int.Parse(entry[..colon]);
                            if (!clicks.TryGetValue(frame, out var labels)) clicks[frame] = labels = new List<string>();
                            labels.Add(entry[(colon + 1)..]);
                        }
                        break;
                    default:
                        Console.Error.WriteLine("usage: [--frames N] [--keys FRAME:KEY,...] [--clicks FRAME:LABEL,...] [--pads FRAME,...] [--buttons FRAME:CONTROL,...] [--behind-gate [--experimental VERSION]] [--title] [--gameplay] [--root DIR]");
                        return 2;
                }
            }

            if (title) ShowTitleMenu();
            if (gameplay) EnterGameplay();

            // The loader's part: one GameObject kept across scenes, with the plug-in on it.
            var host = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(host);
            var plugin = host.AddComponent<Plugin>();
            Console.WriteLine("[host] Plugin added; Awake and OnEnable ran.");
            PrintLog();

            if (behindGate) EnterBehindGate(plugin, experimental);
            PrintLog();

            var released = new List<KeyCode>();
            var pressedControls = new List<InControl.InputControl>();
            for (int frame = 1; frame <= frames; frame++)
            {
                Time.Advance(1f / 60f);
                foreach (var key in released) Input.Release(key);
                released.Clear();
                if (presses.TryGetValue(frame, out var keys))
                    foreach (var key in keys) { Input.Press(key); released.Add(key); Console.WriteLine($"[host] frame {frame}: {key} pressed"); }
                foreach (var control in pressedControls) control.WasPressed = control.IsPressed = false;
                pressedControls.Clear();
                if (pads.Contains(frame))
                {
                    // A new controller is plugged in and its Start pressed on this frame.
                    var pad = new InControl.InputDevice("Pad " + (InControl.InputManager.Devices.Count + 1));
                    InControl.InputManager.AttachDevice(pad);
                    var start = pad.GetControl(InControl.InputControlType.Start);
                    start.WasPressed = start.IsPressed = true;
                    pressedControls.Add(start);
                    Console.WriteLine($"[host] frame {frame}: {pad.Name} attached, Start pressed");
                }
                // A control of the newest controller is pressed on this frame.
                if (buttons.TryGetValue(frame, out var pressed))
                    foreach (var type in pressed)
                    {
                        var pad = InControl.InputManager.Devices[^1];
                        var control = pad.GetControl(type);
                        control.WasPressed = control.IsPressed = true;
                        pressedControls.Add(control);
                        Console.WriteLine($"[host] frame {frame}: {type} pressed on {pad.Name}");
                    }
                if (clicks.TryGetValue(frame, out var labels))
                    foreach (string label in labels) { GUI.Click(label); Console.WriteLine($"[host] frame {frame}: click \"{label}\""); }
                GUI.Drawn.Clear();
                HostLoop.Call("Update");
                Coroutine.Tick();
                HostLoop.Call("FixedUpdate");
                HostLoop.Call("LateUpdate");
                Event.current = new Event { type = EventType.Layout };
                HostLoop.Call("OnGUI");
                Event.current = new Event { type = EventType.Repaint };
                HostLoop.Call("OnGUI");
                Input.EndFrame();
                PrintLog();
                Console.WriteLine($"[host] frame {frame}: {GUI.Drawn.Count} drawn");
                foreach (string line in GUI.Drawn.Distinct()) Console.WriteLine("    " + line);
            }
            // The public API answers a mod calling it from the running session.
            bool ownHero = Local8Api.TryGetHero(1, out HeroController first);
            bool resolved = ownHero && Local8Api.TryResolve(first.gameObject, out int owner) ? owner > 0 : false;
            Console.WriteLine($"[host] Local8Api: Capacity={Local8Api.Capacity} Version={Local8Api.Version} PlayerCount={Local8Api.PlayerCount} CurrentPlayer={Local8Api.CurrentPlayer} TryGetHero(1)={(ownHero ? first.name : "no")} TryResolve(P1 body)={resolved}");
            if (ownHero) using (Local8Api.EnterPlayer(1)) Console.WriteLine($"[host] Local8Api.EnterPlayer(1): CurrentPlayer={Local8Api.CurrentPlayer}");
            var patched = HarmonyLib.Harmony.GetAllPatchedMethods().ToList();
            Console.WriteLine($"[host] methods patched by the plug-in: {patched.Count}");
            foreach (var method in patched.Where(m => m.DeclaringType?.DeclaringType == typeof(MenuSelectable) || m.Name == "Process"))
                Console.WriteLine($"    {method.DeclaringType.FullName} :: {method.Name}");
            if (title) Console.WriteLine($"[host] title menu screen: {UIManager.instance.menuState}");
            if (gameplay) Console.WriteLine($"[host] active scene: {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}");
            string reports = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "Cyrorix-Reports");
            if (System.IO.Directory.Exists(reports))
                Console.WriteLine("[host] Cyrorix-Reports: " + string.Join(", ", System.IO.Directory.GetFiles(reports).Select(System.IO.Path.GetFileName).OrderBy(n => n)));
            // The hooks the bound campaign installed, as the plug-in listed them.
            string manifest = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "Cyrorix-Reports", "Cyrorix-native-hooks.txt");
            if (System.IO.File.Exists(manifest))
            {
                string[] hooks = System.IO.File.ReadAllLines(manifest);
                Console.WriteLine($"[host] {manifest}: {hooks.Length - 2} hooks installed");
                foreach (string line in hooks.Take(4)) Console.WriteLine("    " + line);
            }
            return 0;
        }

        /// <summary>
        /// Stands for the game sitting on its title menu: its manager, input handler and UI
        /// manager exist in their main-menu states and the input library is set up.
        /// </summary>
        private static void ShowTitleMenu()
        {
            var game = new GameObject("_GameManager").AddComponent<GameManager>();
            GameManager.UnsafeInstance = game;
            game.GameState = GlobalEnums.GameState.MAIN_MENU;
            game.inputHandler = game.gameObject.AddComponent<InputHandler>();
            var ui = new GameObject("_UIManager").AddComponent<UIManager>();
            typeof(UIManager).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, ui);
            ui.uiState = GlobalEnums.UIState.MAIN_MENU;
            ui.menuState = GlobalEnums.MainMenuState.MAIN_MENU;
            InControl.InputManager.IsSetup = true;
            AddEventSystem();
            Console.WriteLine("[host] title menu shown.");
        }

        /// <summary>The game's event system with its input module, which the menus read.</summary>
        private static void AddEventSystem()
        {
            if (UnityEngine.EventSystems.EventSystem.current) return;
            var events = new GameObject("EventSystem");
            UnityEngine.Object.DontDestroyOnLoad(events);
            events.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            events.AddComponent<UnityEngine.EventSystems.EventSystem>();
        }

        /// <summary>
        /// Stands for the game playing a room: a gameplay scene is loaded and active, the manager
        /// has finished entering it, and the hero, its player data, the input handler and the tool
        /// manager exist, as the plug-in's lobby needs before it binds a campaign.
        /// </summary>
        private static void EnterGameplay()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("Tut_01");
            var game = new GameObject("_GameManager").AddComponent<GameManager>();
            GameManager.UnsafeInstance = GameManager.instance = game;
            game.GameState = GlobalEnums.GameState.PLAYING;
            game.HasFinishedEnteringScene = true;
            game.inputHandler = game.gameObject.AddComponent<InputHandler>();
            game.inputHandler.inputActions = new HeroActions();
            var hero = new GameObject("Hero_Hornet").AddComponent<HeroController>();
            HeroController.UnsafeInstance = HeroController.instance = hero;
            hero.playerData = game.playerData = PlayerData.instance = new PlayerData { CurrentMaxHealth = 5, health = 5 };
            hero.isHeroInPosition = true;
            hero.Body = hero.gameObject.AddComponent<Rigidbody2D>();
            hero.Body.simulated = hero.cState.onGround = true;
            ManagerSingleton<ToolItemManager>.UnsafeInstance = new GameObject("ToolItemManager").AddComponent<ToolItemManager>();
            var cameras = new GameObject("_GameCameras").AddComponent<GameCameras>();
            GameCameras.SilentInstance = cameras;
            cameras.cameraController = cameras.gameObject.AddComponent<CameraController>();
            // As in the game, these live across scene loads.
            foreach (Component kept in new Component[] { game, hero, ManagerSingleton<ToolItemManager>.UnsafeInstance, cameras })
                UnityEngine.Object.DontDestroyOnLoad(kept.gameObject);
            // The rooms the debug room selector offers: this one and one more, with zones and gates.
            SceneTeleportMap.Map = new Dictionary<string, SceneTeleportMap.SceneInfo>
            {
                ["Tut_01"] = new SceneTeleportMap.SceneInfo { MapZone = GlobalEnums.MapZone.TUTORIAL, TransitionGates = new List<string> { "right1", "left1" } },
                ["Standin_02"] = new SceneTeleportMap.SceneInfo { MapZone = GlobalEnums.MapZone.STAND_IN, TransitionGates = new List<string> { "left1", "door1" } },
            };
            HudCanvas.IsVisible = true;
            AddEventSystem();
            InControl.InputManager.IsSetup = true;
            Console.WriteLine("[host] gameplay room Tut_01 entered.");
        }

        /// <summary>
        /// Hands the refused plug-in the reviewed profile and calls its CreateSession; true when a
        /// LocalSession was created. Without one the plug-in keeps its fallback menu.
        /// </summary>
        private static bool EnterBehindGate(Plugin plugin, string experimental)
        {
            var type = typeof(Plugin);
            var reviewed = type.Assembly.GetType("Cyrorix.Silksong.Core.ReviewedBuilds", true);
            var profiles = (Array)reviewed.GetField("Profiles", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            type.GetField("gameBuild", Private).SetValue(plugin, profiles.GetValue(0));
            type.GetField("buildNotice", Private).SetValue(plugin, null);
            if (experimental != null)
            {
                // As Awake does when the content hashes show an equivalent build: the detected
                // version runs on the reviewed profile, with the advisory on the title menu.
                string reviewedVersion = (string)profiles.GetValue(0).GetType().GetField("Version", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(profiles.GetValue(0));
                type.GetField("experimentalVersion", Private).SetValue(plugin, experimental);
                type.GetField("experimentalNotice", Private).SetValue(plugin, new UI.GameVersionNotice(experimental, reviewedVersion));
            }
            // The loader enables an accepted plug-in: OnEnable now guards the title menu.
            plugin.enabled = false;
            plugin.enabled = true;
            type.GetMethod("CreateSession", Private).Invoke(plugin, null);
            object session = type.GetField("session", Private).GetValue(plugin);
            Console.WriteLine(session == null
                ? "[host] behind the gate: no LocalSession was created."
                : "[host] behind the gate: " + session.GetType().Name + " created.");
            return session != null;
        }
    }
}
