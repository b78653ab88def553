/*
 * Defines abstract contracts for per-player interaction prompts: a backend checks a player, picks
 * an interactable and creates a view to show and release.
 */
using GlobalEnums;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal abstract class InteractionPromptView
{
    internal abstract bool Current { get; }
    internal abstract void Show();
    internal abstract void Release();
}

internal abstract class InteractionPromptBackend
{
    internal abstract bool Allowed(PlayerSlot p);
    internal abstract InteractableBase Select(PlayerSlot p);
    internal abstract InteractionPromptView Create(PlayerSlot p, InteractableBase source);
}
