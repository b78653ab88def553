using System;
using System.Reflection;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Tests;

/// <summary>What the example host does for the tests: frames, and the session behind the gate.</summary>
internal static class HostSteps
{
    internal const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>One frame: the key pressed and the buttons clicked on it, Update and both OnGUI passes.</summary>
    internal static void Frame(KeyCode? press = null, params string[] clicks)
    {
        Time.Advance(1f / 60f);
        if (press is { } key) Input.Press(key);
        foreach (string click in clicks) GUI.Click(click);
        GUI.Drawn.Clear();
        HostLoop.Call("Update");
        Event.current = new Event { type = EventType.Layout };
        HostLoop.Call("OnGUI");
        Event.current = new Event { type = EventType.Repaint };
        HostLoop.Call("OnGUI");
        if (press is { } held) Input.Release(held);
        Input.EndFrame();
    }

    /// <summary>
    /// Hands the refused plug-in the one reviewed profile and creates its session, as the
    /// example's --behind-gate does.
    /// </summary>
    internal static void BehindGate(Plugin plugin)
    {
        var profiles = (Array)typeof(ReviewedBuilds).GetField("Profiles", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        typeof(Plugin).GetField("gameBuild", Own).SetValue(plugin, profiles.GetValue(0));
        typeof(Plugin).GetField("buildNotice", Own).SetValue(plugin, null);
        typeof(Plugin).GetMethod("CreateSession", Own).Invoke(plugin, null);
    }
}
