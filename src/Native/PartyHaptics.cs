/*
 * Routes party rumble into one mixer per player slot and, while the mode is Active, drives every
 * slot's controller from TryUpdate. Each call advances the platform helper's gamepad mixer (the
 * shared world source) and every slot mixer by unscaled frame time. It then picks a device per
 * slot with DeviceFor, blends the two sources with Combine, and hands the arrays to HapticOutput.
 * When the mode is inactive or an exception occurs, Release stops emissions and silences devices.
 * A failure sets a flag that nothing here clears, so Active stays false from then on.
 */
using BepInEx;
using GlobalEnums;
using HarmonyLib;
using InControl;
using Cyrorix.Silksong.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyrorix.Silksong.Native
{
    // Gives every player slot its own vibration mixer. Each frame the game's mixer and the
    // slot's own mixer are combined per channel, scaled by the rumble strength setting, clamped
    // to [0, 1] and sent to the device that belongs to that slot.
    sealed class PartyHaptics : IDisposable
    {
        readonly LocalSession session;
        /// <summary>
        /// The arrays are indexed by slot index; TryUpdate reads session.Slots[0..7], so the
        /// session must hold at least eight slots.
        /// </summary>
        readonly GamepadVibrationMixer[] mixers = new GamepadVibrationMixer[8];
        readonly HapticOutput output = new HapticOutput();
        readonly InputDevice[] devices = new InputDevice[8];
        readonly GamepadVibrationMixer.GamepadVibrationEmission.Values[] values
            = new GamepadVibrationMixer.GamepadVibrationEmission.Values[8];
        /// <summary>
        /// helper is the platform helper last taken over, compared by reference to spot a new one;
        /// failed is set only by Fail.
        /// </summary>
        PlatformVibrationHelper helper; bool failed;
        /// <summary>
        /// Empty until the first failure; then holds the exception's type name and message.
        /// </summary>
        internal string LastError { get; private set; } = "";

        internal PartyHaptics(LocalSession session)
        {
            this.session = session;
            for (int i = 0; i < mixers.Length; i++)
                mixers[i] = new GamepadVibrationMixer(GamepadVibrationMixer.PlatformAdjustments.NONE);
        }

        internal bool Active
        {
            get
            {
                // A failure, the setting turned off, or an unbound session each keep the mode off
                // whatever the slots are doing.
                if (failed || !session.Settings.PerPlayerRumble.Value || !session.Bound) return false;
                // Live as soon as any player other than P1 is requested and ready or initializing.
                foreach (PlayerSlot p in session.Slots)
                    if (p.Index != 0 && p.Requested && (p.Ready || p.Initializing)) return true;
                return false;
            }
        }

        // The owner's own mixer for party effects; null when the effect is not an actor's own.
        internal VibrationMixer SelectMixer(PlayerSlot owner, bool targeting, bool party)
        {
            // Targeting, non-party effects, a null owner, or an owner not requested or not current
            // all fall back to the caller's default mixer.
            if (!party || targeting || owner == null || !owner.Requested || !session.IsCurrent(owner))
                return null;
            return mixers[owner.Index];
        }

        // Only devices that belong to their slot. P1 uses its actions' device, then (unless the
        // last input came from keyboard or mouse) the active device, then the native controller.
        internal static InputDevice DeviceFor(PlayerSlot[] slots, int index)
        {
            PlayerSlot p = slots[index];
            // These checks hold for every slot, P1 included.
            if (!p.Requested || !p.Ready || p.Suspended || p.WaitingForExit) return null;
            if (index != 0)
            {
                // Other slots get only their own connected device, and only if no other requested
                // slot has claimed it.
                if (!p.Connected || !Assignable(p.Device, slots, index)) return null;
                return p.Device;
            }
            // Each fallback goes through Assignable, so a controller claimed by another slot is
            // never chosen for P1.
            if (Assignable(p.Actions.Device, slots, index)) return p.Actions.Device;
            InputDeviceClass current = p.Actions.LastDeviceClass;
            if (current == InputDeviceClass.Keyboard || current == InputDeviceClass.Mouse) return null;
            if (Assignable(p.Actions.ActiveDevice, slots, index)) return p.Actions.ActiveDevice;
            return Assignable(p.NativeController, slots, index) ? p.NativeController : null;
        }

        // An attached, real device that no other requested slot has claimed.
        static bool Assignable(InputDevice device, PlayerSlot[] slots, int index)
        {
            // InputDevice.Null is InControl's placeholder device, so it counts as no device.
            if (device == null || device == InputDevice.Null || !device.IsAttached) return false;
            foreach (PlayerSlot slot in slots)
                if (slot.Index != index && slot.Requested && slot.Device == device) return false;
            return true;
        }

        internal static GamepadVibrationMixer.GamepadVibrationEmission.Values Combine(
            GamepadVibrationMixer.GamepadVibrationEmission.Values world,
            GamepadVibrationMixer.GamepadVibrationEmission.Values actor, float strength)
        {
            float Channel(float a, float b)
            {
                // The louder source wins rather than adding; for example world 0.4 and actor 0.7
                // at strength 1.5 give 0.7 × 1.5 = 1.05, clamped to 1, and strength 0 gives
                // silence.
                float sum = Math.Max(a, b) * strength;
                // NaN and non-positive values collapse to silence; the result never exceeds 1.
                if (float.IsNaN(sum) || sum <= 0f) return 0f;
                return sum < 1f ? sum : 1f;
            }
            return new GamepadVibrationMixer.GamepadVibrationEmission.Values
            {
                Small = Channel(world.Small, actor.Small),
                Large = Channel(world.Large, actor.Large)
            };
        }

        internal bool TryUpdate(PlatformVibrationHelper target)
        {
            // inactive: release everything this class owns and leave the game's path untouched
            if (!Active) { Release(); return false; }
            // A helper whose mixer is not a gamepad mixer is left to the game, and false is
            // returned without releasing.
            VibrationMixer generic = target.GetMixer();
            if (!(generic is GamepadVibrationMixer world)) return false;
            try
            {
                // Runs on first use and after Release nulls helper; on later frames helper equals
                // target, so the helper's Destroy is called once per newly seen helper.
                if (helper != target)
                {
                    // first bind or a new platform helper: silence what the old destinations carried
                    output.StopAll();
                    target.Destroy(); helper = target;
                }
                float dt = Time.unscaledDeltaTime;
                // Unscaled time keeps the mixers advancing when Time.timeScale changes.
                world.Update(dt);
                // When not allowed, every slot gets zero values, so HapticOutput sends one
                // stop-level vibrate and then stays quiet.
                bool allowed = session.GameplayAllowed && VibrationManager.VibrationSetting != VibrationManager.VibrationSettings.Off;
                for (int i = 0; i < 8; i++)
                {
                    GamepadVibrationMixer mixer = mixers[i];
                    // paused for this update only, then restored to its own state
                    bool paused = mixer.IsPaused;
                    try
                    {
                        mixer.IsPaused = paused || world.IsPaused || !allowed
                            || session.Slots[i].Suspended || session.Slots[i].WaitingForExit;
                        mixer.Update(dt);
                    }
                    finally { mixer.IsPaused = paused; }
                    devices[i] = DeviceFor(session.Slots, i);
                    // Reads the slot mixer after its update, so this frame's emissions are
                    // included.
                    values[i] = allowed
                        ? Combine(world.CurrentValues, mixer.CurrentValues, session.Settings.RumbleStrength.Value)
                        : default(GamepadVibrationMixer.GamepadVibrationEmission.Values);
                }
                output.Send(devices, values);
                return true;
            }
            catch (Exception exception) { Fail(exception); Release(); return false; }
        }

        internal void StopEmissions(string tag = null)
        {
            foreach (GamepadVibrationMixer mixer in mixers)
                if (tag == null) mixer.StopAllEmissions();
                else mixer.StopAllEmissionsWithTag(tag);
        }

        /// <summary>
        /// Writes the exception to LastError and the session status; with failed set, Active stays
        /// false for the rest of this object's life.
        /// </summary>
        void Fail(Exception exception)
        {
            failed = true;
            LastError = exception.GetType().Name + ": " + exception.Message;
            session.Status = "Vibración individual desactivada: " + LastError;
        }

        /// <summary>
        /// If the device throws while stopping, the whole per-player mode is switched off and
        /// released.
        /// </summary>
        internal void Retire(PlayerSlot p)
        {
            mixers[p.Index].StopAllEmissions();
            try { output.Stop(p.Index); }
            catch (Exception exception) { Fail(exception); Release(); }
        }

        /// <summary>
        /// Clearing helper makes the next active TryUpdate treat the helper as new and run StopAll
        /// and Destroy again.
        /// </summary>
        internal void Release()
        {
            helper = null;
            StopEmissions();
            try { output.StopAll(); } catch (Exception exception) { Fail(exception); }
        }

        public void Dispose() { Release(); }
    }
}
