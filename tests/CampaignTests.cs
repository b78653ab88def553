using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Diagnostics;
using Cyrorix.Silksong.Native;
using UnityEngine;
using Xunit;
using static Cyrorix.Silksong.Tests.HostSteps;

namespace Cyrorix.Silksong.Tests;

/// <summary>
/// The jobs of a bound campaign, run as the example host runs them: a gameplay room on the
/// stand-in game, the plug-in behind the gate, a guest's Start binding the campaign.
/// </summary>
[Collection("engine")]
public sealed class CampaignTests : IDisposable
{
    private readonly GameObject host = new GameObject("loader");
    /// <summary>
    /// The GUID in "N" format is 32 hex digits, so every test instance attaches a pad with a name
    /// no earlier instance used.
    /// </summary>
    private readonly InControl.InputDevice pad = new InControl.InputDevice("Pad " + Guid.NewGuid().ToString("N"));
    private readonly Plugin plugin;
    private readonly HeroController hero;

    public CampaignTests()
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene("Tut_01");
        var game = new GameObject("_GameManager").AddComponent<GameManager>();
        // Both the instance and the UnsafeInstance slots are filled here, and Dispose clears both.
        GameManager.UnsafeInstance = GameManager.instance = game;
        game.GameState = GlobalEnums.GameState.PLAYING;
        game.HasFinishedEnteringScene = true;
        game.profileID = 1;
        game.inputHandler = game.gameObject.AddComponent<InputHandler>();
        game.inputHandler.inputActions = new HeroActions();
        hero = new GameObject("Hero_Hornet").AddComponent<HeroController>();
        HeroController.UnsafeInstance = HeroController.instance = hero;
        // Health starts at 5 of a maximum of 5; the debug steps later expect the maximum to read
        // 6.
        hero.playerData = game.playerData = PlayerData.instance = new PlayerData { CurrentMaxHealth = 5, health = 5 };
        hero.isHeroInPosition = true;
        hero.Body = hero.gameObject.AddComponent<Rigidbody2D>();
        hero.Body.simulated = hero.cState.onGround = true;
        ManagerSingleton<ToolItemManager>.UnsafeInstance = new GameObject("ToolItemManager").AddComponent<ToolItemManager>();
        GameCameras.SilentInstance = new GameObject("_GameCameras").AddComponent<GameCameras>();
        GameCameras.SilentInstance.cameraController = GameCameras.SilentInstance.gameObject.AddComponent<CameraController>();
        HudCanvas.IsVisible = true;
        // The map holds a single room, Standin_02 in zone STAND_IN with the single gate door1,
        // which are exactly the entries the F10 steps pick.
        SceneTeleportMap.Map = new() { ["Standin_02"] = new SceneTeleportMap.SceneInfo { MapZone = GlobalEnums.MapZone.STAND_IN, TransitionGates = new() { "door1" } } };
        plugin = host.AddComponent<Plugin>();
        BehindGate(plugin);
        // A guest's Start makes the lobby bind the campaign, which installs the hooks.
        InControl.InputManager.AttachDevice(pad);
        // Start is held for one frame and released on the next, so the press is seen once and then
        // ends.
        var start = pad.GetControl(InControl.InputControlType.Start);
        start.WasPressed = start.IsPressed = true;
        Frame();
        start.WasPressed = start.IsPressed = false;
        Frame();
    }

    public void Dispose()
    {
        InControl.InputManager.DetachDevice(pad);
        UnityEngine.Object.DestroyImmediate(host);
        GameManager.UnsafeInstance = GameManager.instance = null;
        HeroController.UnsafeInstance = HeroController.instance = null;
        PlayerData.instance = null;
        ManagerSingleton<ToolItemManager>.UnsafeInstance = null;
        GameCameras.SilentInstance = null;
        HudCanvas.IsVisible = false;
        SceneTeleportMap.Map = null;
        // Directory.Delete throws when the folder is absent, hence the Exists check; File.Delete
        // below needs none, as it does nothing for a missing file.
        string saves = Path.Combine(Paths.ConfigPath, "SilksongCyrorix");
        if (Directory.Exists(saves)) Directory.Delete(saves, true);
        // The lobby keeps the guest's seat in the config; the next start begins without it.
        File.Delete(Path.Combine(Paths.ConfigPath, "io.github.dalrerix-code.silksonglocal8.cfg"));
    }

    /// <summary>
    /// Reports lie in a Cyrorix-Reports folder under the BepInEx root, apart from the config folder
    /// that Dispose empties.
    /// </summary>
    private static string Reports(string file) => Path.Combine(Paths.BepInExRootPath, "Cyrorix-Reports", file);

    [Fact]
    public void ABoundCampaignRunsItsHooksHudBoardAndDebugTools()
    {
        var session = LocalSession.Active;
        Assert.True(session?.Bound);
        // The native hooks report must list the patched max-health getter, which shows binding
        // installed the hooks.
        Assert.Contains("PlayerData :: Int32 get_CurrentMaxHealth()", File.ReadAllText(Reports("Cyrorix-native-hooks.txt")));
        // HUD: P1 and the guest being prepared.
        Frame();
        Assert.Contains("label: P2", GUI.Drawn);
        Assert.Contains("label: Preparando", GUI.Drawn);
        // Equipment board from the panel, and back.
        Frame(KeyCode.F8);
        Frame(null, "Equipo del grupo");
        Frame();
        Assert.Contains("label: Blasones y herramientas · 2 / 8 jugadores", GUI.Drawn);
        Frame(null, "Volver · Esc");
        Frame();
        Frame();
        // Debug mode: the patched mask getter adds the trial mask; history and probe reports.
        // Saved test abilities over the size limit are reported, and the tools still open.
        string abilities = Path.Combine(session.Profiles.CurrentCampaign.DirectoryPath, "DebugAbilities.json");
        Directory.CreateDirectory(Path.GetDirectoryName(abilities));
        // The file holds "{}" plus 17 * 1024 = 17408 spaces, 17410 characters in all, to land over
        // the size limit named above.
        File.WriteAllText(abilities, "{}" + new string(' ', 17 * 1024));
        Frame(null, "Informes");
        Frame(null, "Muestra el cursor durante la partida. F9 lleva a todo el grupo al puntero y F10 abre el selector de salas.");
        Frame(null, "Activar modo de depuración");
        Frame(null, "Herramientas de prueba");
        Frame(null, "Añadir 1 máscara");
        // One added mask takes the maximum from 5 to 6, read through the patched getter.
        Assert.Equal(6, hero.playerData.CurrentMaxHealth);
        Frame(null, "Registra acciones y cambios del juego en un historial limitado para investigar errores.");
        Frame();
        Assert.Contains(GUI.Drawn, line => line.StartsWith("label: Historial activo"));
        Frame(null, "Probar cooperativo en esta sala");
        Assert.True(session.TestTools.Probe.Active);
        // The probe is ended here, before the key steps that follow.
        session.TestTools.CancelProbe();
        // F9 with the panel closed: the stand-in room has no floor under the pointer.
        Frame(KeyCode.F9);
        Assert.Contains("label: No hay suelo seguro bajo el puntero.", GUI.Drawn);
        // Reports("x") serves only to find the reports folder; only the file names are kept for
        // the check.
        string[] files = Directory.GetFiles(Path.GetDirectoryName(Reports("x"))).Select(Path.GetFileName).ToArray();
        Assert.Contains(files, name => name.StartsWith("Cyrorix-probe-"));
        // F10: the room selector lists the map's zones; the room and gate picked are travelled to.
        Frame(KeyCode.F10);
        Frame(null, "Stand In");
        Frame(null, "Standin_02");
        Frame(null, "door1");
        Frame();
        // The travel is confirmed by the active scene's name, not by any drawn text.
        Assert.Equal("Standin_02", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }
}

/// <summary>The title menu jobs: the version advisory and P1's native control screens.</summary>
[Collection("engine")]
public sealed class TitleMenuTests
{
    [Fact]
    public void TheAdvisoryOpensItsGuideAndP1sKeyboardButtonOpensTheGamesKeyboardMenu()
    {
        // This test builds its own main-menu singletons in place of a constructor and resets them
        // in the finally block, even when an assert fails.
        var game = new GameObject("_GameManager").AddComponent<GameManager>();
        GameManager.UnsafeInstance = game;
        game.GameState = GlobalEnums.GameState.MAIN_MENU;
        game.inputHandler = game.gameObject.AddComponent<InputHandler>();
        var ui = new GameObject("_UIManager").AddComponent<UIManager>();
        UIManager.instance = ui;
        ui.uiState = GlobalEnums.UIState.MAIN_MENU;
        ui.menuState = GlobalEnums.MainMenuState.MAIN_MENU;
        InControl.InputManager.IsSetup = true;
        var host = new GameObject("loader");
        try
        {
            var plugin = host.AddComponent<Plugin>();
            BehindGate(plugin);
            // As Awake sets them for an equivalent build.
            typeof(Plugin).GetField("experimentalVersion", Own).SetValue(plugin, "1.1.33340");
            typeof(Plugin).GetField("experimentalNotice", Own).SetValue(plugin, new UI.GameVersionNotice("1.1.33340", "1.1.33339"));
            Frame();
            Frame(null, "Guía de versión");
            Frame();
            Assert.Contains("label: Silksong instalado 1.1.33340 · Versiones compatibles 1.1.33339", GUI.Drawn);
            Frame(null, "Close");
            Frame(null, "Prepara jugadores, mandos y controles antes de entrar. También puedes abrir este menú con F8 durante la partida.");
            Frame(null, "Selecciona esta Hornet para editar su dispositivo, sus controles, su aspecto o su equipo.");
            Frame(null, "Controles");
            Frame(null, "Abrir teclado de P1");
            Frame();
            Frame();
            // Two empty frames pass before the menu state is checked.
            Assert.Equal(GlobalEnums.MainMenuState.KEYBOARD_MENU, ui.menuState);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(host);
            GameManager.UnsafeInstance = null;
            UIManager.instance = null;
            InControl.InputManager.IsSetup = false;
        }
    }
}
