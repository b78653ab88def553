/*
 * Runs the plug-in on a GameObject in the test engine, steps it with HostSteps.Frame and reads the
 * lines GUI.Drawn holds for the last frame, which Frame clears first. Hosts, the config file,
 * attached devices and the plug-in table are static state shared between tests. The class
 * therefore joins the "engine" collection, whose tests xUnit runs one at a time, and each test
 * undoes its changes in finally. The last tests call ReportCapture, Local8Api and PartyPresence
 * directly.
 */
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
/// An empty plug-in declared under the GUID the compatibility gate looks up, so the gate finds it
/// loaded but with no editing members.
/// </summary>
[BepInPlugin("com.cometcake575.architect", "Architect", "1.0.0")]
public sealed class ArchitectWithoutEditor : BaseUnityPlugin { }

[Collection("engine")]
public class JobTests
{
    [Fact]
    public void ThePlainStartKeepsTheGateAndF8TogglesTheVersionNotice()
    {
        var host = new GameObject("loader");
        try
        {
            host.AddComponent<Plugin>();
            Frame();
            // A plain start leaves the build gate closed and shows the unverified build notice. F8
            // then hides it, which is checked on the frame after the key.
            Assert.Contains(GUI.Drawn, line => line.Contains("Compilación de Silksong sin verificar"));
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "io.github.dalrerix-code.silksonglocal8.cfg")));
            Frame(KeyCode.F8);
            Frame();
            Assert.DoesNotContain(GUI.Drawn, line => line.Contains("Compilación de Silksong sin verificar"));
        }
        finally { UnityEngine.Object.DestroyImmediate(host); }
    }

    [Fact]
    public void BehindTheGateF8OpensThePartyPanelAndAControllersStartTakesASeat()
    {
        var host = new GameObject("loader");
        try
        {
            var plugin = host.AddComponent<Plugin>();
            BehindGate(plugin);
            Assert.NotNull(typeof(Plugin).GetField("session", Own).GetValue(plugin));
            Frame();
            // The party panel stays closed until F8 opens it, showing one of eight seats taken.
            Assert.DoesNotContain(GUI.Drawn, line => line.Contains("Grupo preparado"));
            Frame(KeyCode.F8);
            Frame();
            Assert.Contains(GUI.Drawn, line => line.Contains("Grupo preparado · 1 / 8"));
            // Lobby: Start on a newly attached controller takes the next seat.
            var pad = new InControl.InputDevice("Pad");
            InControl.InputManager.AttachDevice(pad);
            var start = pad.GetControl(InControl.InputControlType.Start);
            // Both flags are set for one frame and cleared for the next, so the controller reads
            // as a single Start press.
            start.WasPressed = start.IsPressed = true;
            Frame();
            start.WasPressed = start.IsPressed = false;
            Frame();
            Assert.Contains(GUI.Drawn, line => line.Contains("Grupo preparado · 2 / 8"));
            InControl.InputManager.DetachDevice(pad);
        }
        finally { UnityEngine.Object.DestroyImmediate(host); }
    }

    [Fact]
    public void AKeyboardJoinSavesP2sCapturedKeyAndTheNextSessionLoadsIt()
    {
        string config = Path.Combine(Paths.ConfigPath, "io.github.dalrerix-code.silksonglocal8.cfg");
        var host = new GameObject("loader");
        try
        {
            BehindGate(host.AddComponent<Plugin>());
            Frame(KeyCode.F8);
            // Clicks are queued before the frame's Update and OnGUI passes. A keyboard join takes
            // the second seat.
            Frame(null, "Unirse con teclado y ratón");
            Frame();
            Assert.Contains(GUI.Drawn, line => line.Contains("Grupo preparado · 2 / 8"));
            // P2's Up cell (Y) listens once no key is held: F6, P1's rescue key, is refused; T is taken.
            Frame(null, "Y");
            for (int i = 0; i < 10; i++) Frame();
            Frame(KeyCode.F6);
            Assert.Contains(GUI.Drawn, line => line.Contains("Tecla reservada para el menú o el rescate de P1."));
            Frame(KeyCode.T);
            Frame(null, "Aplicar cambios");
            Frame();
            Assert.Contains(GUI.Drawn, line => line.Contains("Controles de P2 guardados."));
            // The first host is destroyed here, and the second, assigned below, is the one finally
            // destroys. If an earlier assertion fails, finally destroys the first instead.
            UnityEngine.Object.DestroyImmediate(host);
            // A new session reads the saved profile from the config file.
            host = new GameObject("loader");
            BehindGate(host.AddComponent<Plugin>());
            Frame(KeyCode.F8);
            Frame(null, "Controles");
            Frame();
            // Control rows end in ": " and the key, so the saved T shows and the previous Y does
            // not.
            Assert.Contains(GUI.Drawn, line => line.EndsWith(": T"));
            Assert.DoesNotContain(GUI.Drawn, line => line.EndsWith(": Y"));
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(host);
            File.Delete(config);
        }
    }

    [Fact]
    public void CompatibilityGateLooksForArchitectUnderTheNameThePluginDeclares()
    {
        Assert.Equal("Architect no está cargado.", new CompatibilityGate().Status);
        var host = new GameObject("architect");
        try
        {
            host.AddComponent<ArchitectWithoutEditor>();
            // Loaded under the declared name without its editing contract: refused, not ignored.
            Assert.Throws<NotSupportedException>(() => new CompatibilityGate());
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(host);
            // The plug-in table is static, so the entry is removed to keep later gates from seeing
            // the plug-in.
            BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("com.cometcake575.architect");
        }
    }

    [Fact]
    public void ReportCaptureWritesTheHerosReportAndHashesFiles()
    {
        string directory = Path.Combine(Path.GetTempPath(), "cyrorix-reports-" + Guid.NewGuid().ToString("N"));
        var body = new GameObject("Hero_Hornet");
        try
        {
            var hero = body.AddComponent<HeroController>();
            var capture = new ReportCapture(hero, directory, "frames", null, new { failure = "" }, null, new[] { hero });
            // The capture needs two Ticks. After the first it is unfinished; after the second it
            // has written exactly one report naming the hero's object and recorded no failure.
            capture.Tick();
            Assert.False(capture.Finished);
            capture.Tick();
            Assert.True(capture.Finished);
            Assert.Null(capture.Failure);
            Assert.Contains("Hero_Hornet", File.ReadAllText(Directory.GetFiles(directory).Single()));
            string sample = Path.Combine(directory, "abc.txt");
            File.WriteAllText(sample, "abc");
            // HashFile returns a 64-character lowercase hex digest of the file's bytes. When the
            // file does not exist, it returns the text <missing> instead of throwing.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", ReportCapture.HashFile(sample));
            Assert.Equal("<missing>", ReportCapture.HashFile(Path.Combine(directory, "none")));
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(body);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void Local8ApiAnswersWithoutASessionAndRefusesUnavailablePlayers()
    {
        // With no session the API still answers: capacity 8, no players and current player 1.
        // Lookups return false and write out 0, and EnterPlayer throws InvalidOperationException.
        Assert.Equal(8, Local8Api.Capacity);
        Assert.Equal(Plugin.Build, Local8Api.Version);
        Assert.Equal(0, Local8Api.PlayerCount);
        Assert.Equal(1, Local8Api.CurrentPlayer);
        Assert.False(Local8Api.TryGetHero(1, out _));
        Assert.False(Local8Api.TryResolve(new GameObject("stranger"), out int player));
        Assert.Equal(0, player);
        Assert.Throws<InvalidOperationException>(() => Local8Api.EnterPlayer(1));
    }

    [Fact]
    public void PartyPresenceLeashesMovesToTheCameraView()
    {
        // From 19, a move of 3 stops at the edge, 20. From 25, outside the view, a move of -2 back
        // toward it is allowed, but +2 further out is refused. A zero-width view or a non-number
        // move leaves the position unchanged.
        Assert.Equal(20, PartyPresence.Leash(19, 3, 0, 20));
        Assert.Equal(23, PartyPresence.Leash(25, -2, 0, 20));
        Assert.Equal(25, PartyPresence.Leash(25, 2, 0, 20));
        Assert.Equal(5, PartyPresence.Leash(5, 3, 0, 0));
        Assert.Equal(5, PartyPresence.Leash(5, double.NaN, 0, 20));
    }
}
