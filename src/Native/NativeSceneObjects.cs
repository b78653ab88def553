/*
 * Exposes the game's UIManager and GameCameras singletons through the replaceable delegates ReadUI
 * and ReadCameras. By default these read each type's static _instance field through FieldAccess
 * accessors held in nested classes. Assigning either delegate changes what UI or Cameras returns.
 */
using System;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

/// <summary>Narrow reads from Team Cherry's scene singletons.</summary>
internal static class NativeSceneObjects
{
  internal static UIManager UI => ReadUI();
  internal static GameCameras Cameras => ReadCameras();

  // Reads the private static singleton fields.
  private static UIManager NativeUI() => PublishedUI.Value.Get();
  private static GameCameras NativeCameras() => PublishedCameras.Value.Get();

  private static class PublishedUI
  {
    internal static readonly FieldAccess.StaticField<UIManager> Value = FieldAccess.Static<UIManager>(typeof(UIManager), "_instance");
  }

  private static class PublishedCameras
  {
    internal static readonly FieldAccess.StaticField<GameCameras> Value = FieldAccess.Static<GameCameras>(typeof(GameCameras), "_instance");
  }

  internal static Func<UIManager> ReadUI = NativeUI;
  internal static Func<GameCameras> ReadCameras = NativeCameras;
}
