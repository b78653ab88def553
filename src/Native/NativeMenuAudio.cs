/*
 * Plays shared menu sounds through the game's UI audio controller, unless the config preference
 * turns them off. MenuSoundGate receives the frame count and unscaled time and can refuse a sound
 * before it plays. Exceptions are kept in LastError instead of being thrown. Configure swaps the
 * preference and resets both the gate and the error.
 */
using BepInEx.Configuration;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native {
    /// <summary>Bridges shared menu sounds to the game's UI audio component.</summary>
    internal static class NativeMenuAudio {
        private static ConfigEntry<bool> preference;
        private static readonly MenuSoundGate gate = new MenuSoundGate();

        internal static string LastError = "";

        internal static void Configure(ConfigEntry<bool> enabled) {
            preference = enabled;
            gate.Reset();
            LastError = "";
        }

        internal static void Play(MenuSound sound) {
            // Only an explicit false mutes; before Configure runs, preference is null and sounds
            // still play.
            if (preference?.Value == false) return;
            try {
                UIManager ui = NativeSceneObjects.UI;
                // The null test covers a missing object, and the Unity bool test covers a
                // destroyed one.
                if (ui == null || !ui) return;
                MenuAudioController audio = ui.uiAudioPlayer;
                // The gate is consulted only once a live audio controller exists, so sounds
                // dropped earlier never reach it.
                if (audio == null || !audio || !gate.Accept(sound, Time.frameCount,
                    Time.unscaledTime)) return;
                switch (sound) {
                    case MenuSound.Select: audio.PlaySelect(); break;
                    case MenuSound.Submit: audio.PlaySubmit(); break;
                    case MenuSound.Cancel: audio.PlayCancel(); break;
                    case MenuSound.Slider: audio.PlaySlider(); break;
                    // Opening and closing a menu reuse the game's pause and unpause sounds.
                    case MenuSound.Open: audio.PlayPause(); break;
                    case MenuSound.Close: audio.PlayUnpause(); break;
                }
            } catch (System.Exception error) { LastError = error.GetBaseException().Message; }
        }
    }
}
