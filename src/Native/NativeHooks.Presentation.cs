/*
 * Draws the camera fade label unless the waiting-fade delay is active, PartyScreenEffects reports
 * a black fade for this overlay, and the fade belongs to the main camera.
 */
using System;
using UnityEngine;

namespace Cyrorix.Silksong.Native {
  internal sealed partial class NativeHooks : IDisposable {
    static void DrawCameraFade(Rect rect, Texture texture,
        GUIStyle style, CameraFade fade) {
      if (TransitionLifetimes.DelayWaitingFade(LocalSession.Active) &&
          PartyScreenEffects.BlackFade(CameraOverlay.Get(fade))) {
        var cameras = GameCameras.SilentInstance;
        if (cameras && cameras.mainCamera &&
            fade.gameObject == cameras.mainCamera.gameObject) return;
      }
      GUI.Label(rect, texture, style);
    }
  }
}
