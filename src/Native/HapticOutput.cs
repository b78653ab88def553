/*
 * Sends rumble values to devices while remembering, for each slot, the device it last drove and
 * whether that device was last left still, so unchanged silence is not sent again every frame.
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
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Cyrorix.Silksong.Native
{
    internal sealed class HapticOutput
    {
        readonly InputDevice[] last = new InputDevice[8];
        readonly bool[] silent = new bool[8];

        internal void Send(InputDevice[] devices, GamepadVibrationMixer.GamepadVibrationEmission.Values[] values)
        {
            for (int i = 0; i < 8; i++)
            {
                // This first pass stops a device that was moved or removed before any new value
                // goes out, so a device that changed slots is stopped and then driven afresh.
                if (last[i] == devices[i]) continue;
                InputDevice previous = last[i]; last[i] = null; silent[i] = true;
                if (previous != null) previous.StopVibration();
            }
            for (int i = 0; i < 8; i++)
            {
                InputDevice device = devices[i];
                if (device == null) continue;
                bool moved = last[i] != device; last[i] = device;
                GamepadVibrationMixer.GamepadVibrationEmission.Values value = values[i];
                bool empty = value.Small <= 0f && value.Large <= 0f;
                // A device that is new to its slot is driven even when silent; the first all-zero
                // value after rumble is sent once, and later zeros are skipped, e.g. (0,0) twice
                // sends only the first.
                if (moved || !silent[i] || !empty) device.Vibrate(value.Small, value.Large);
                silent[i] = empty;
            }
        }

        // Forgets the slot's destination and stops vibration on the device it last drove.
        internal void Stop(int index)
        {
            InputDevice device = last[index];
            last[index] = null; silent[index] = true;
            if (device == null) return;
            device.StopVibration();
        }

        internal void StopAll()
        {
            Exception first = null;
            for (int i = 0; i < 8; i++)
            {
                // Every slot is attempted even if one throws; only the first exception is
                // rethrown, after all slots are done.
                try { Stop(i); } catch (Exception exception) { first = first ?? exception; }
            }
            if (first != null) throw first;
        }
    }
}
