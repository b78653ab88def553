/*
 * Draws a scaled button in the lower-right corner on the title menu, and through Visible also on
 * the pause menu, and reports whether it was clicked in this GUI pass. Visibility needs the game,
 * UI and menu states to agree and no menu fade to be running. Bounds derives the rectangle from
 * the screen size. Draw builds its styles once, plays a select sound when the pointer first enters
 * and an open sound on press, and must run inside an immediate-mode GUI pass because it reads
 * Event.current and calls GUI.Button.
 */
namespace Cyrorix.Silksong.UI;

using UnityEngine;
using Cyrorix.Silksong.Native;
using Cyrorix.Silksong.Core;
sealed class TitlePartyButton
{
    GUIStyle button, hint;
    /// <summary>
    /// Remembers hover from the previous pass so the select sound plays only on the frame the
    /// pointer enters, not every frame it stays.
    /// </summary>
    bool hovered;
    internal static bool Eligible(GlobalEnums.GameState game, GlobalEnums.UIState ui, GlobalEnums.MainMenuState menu, bool fading) => game == GlobalEnums.GameState.MAIN_MENU && ui == GlobalEnums.UIState.MAIN_MENU && menu == GlobalEnums.MainMenuState.MAIN_MENU && !fading;
    internal static bool PauseEligible(GlobalEnums.GameState game, GlobalEnums.UIState ui, GlobalEnums.MainMenuState menu, bool fading) => game == GlobalEnums.GameState.PAUSED && ui == GlobalEnums.UIState.PAUSED && menu == GlobalEnums.MainMenuState.PAUSE_MENU && !fading;
    /// <summary>
    /// HomeVisible passes false so only the title menu counts, while Visible also accepts the pause
    /// menu.
    /// </summary>
    internal static bool HomeVisible => IsVisible(false);
    internal static bool Visible => IsVisible(true);
    static bool IsVisible(bool pause)
    {
        GameManager game = GameManager.UnsafeInstance;
        UIManager ui = NativeSceneObjects.UI;
        // Unity object truthiness makes a destroyed or missing manager, UI or input handler count
        // as false, and nothing shows until the input manager is set up.
        return game && ui && InControl.InputManager.IsSetup && game.inputHandler
            && (Eligible(game.GameState, ui.uiState, ui.menuState, ui.IsFadingMenu)
                || (pause && PauseEligible(game.GameState, ui.uiState, ui.menuState, ui.IsFadingMenu)));
    }
    internal static Rect Bounds(int width, int height)
    {
        // At 1920x1080 the scale is 1, so the rectangle is 280x72 at x=1920-280-24=1616,
        // y=1080-72-28=980. At 1280x720 the scale is 0.667, giving about 187x48. At 3840x2160 the
        // raw 2.0 is clamped to 1.3, giving 364x93.6.
        float scale = Mathf.Clamp(Mathf.Min(width / 1920f, height / 1080f), .65f, 1.3f), w = 280f * scale, h = 72f * scale;
        return new Rect(width - w - 24f * scale, height - h - 28f * scale, w, h);
    }
    internal bool Draw(string shortcut)
    {
        // Screens smaller than 320x240 get no button, and Draw reports no press.
        if (!Visible || Screen.width < 320 || Screen.height < 240)
            return false;
        Rect r = Bounds(Screen.width, Screen.height);
        // Recovers the scale from the width because Bounds makes the width exactly 280 times the
        // scale.
        float scale = r.width / 280f;
        // The styles are created once, but their fonts and sizes are reset on every pass so that a
        // resized screen is followed.
        button ??= MenuArt.ButtonStyle(GUI.skin.button);
        hint ??= MenuArt.LabelStyle(15, TextAnchor.MiddleCenter);
        button.font = hint.font = MenuArt.Font; button.fontSize = Mathf.RoundToInt(20f * scale);
        hint.fontSize = Mathf.Max(11, Mathf.RoundToInt(13f * scale));
        MenuArt.Prepare();
        bool contains = r.Contains(Event.current.mousePosition);
        if (contains && !hovered) NativeMenuAudio.Play(MenuSound.Select);
        hovered = contains;
        MenuArt.Surface(r, contains, false);
        MenuArt.Ornament(new Rect(r.center.x - 62f * scale, r.y + 3f * scale, 124f * scale, 16f * scale));
        // An invisible, unstyled button takes the click and carries only a tooltip; the visible
        // labels are drawn over it afterwards.
        bool pressed = GUI.Button(r, new GUIContent("", LocalText.T(MenuHints.For("title:party", "Jugar en cooperativo"))), GUIStyle.none);
        MenuArt.LabelFitted(new Rect(r.x + 14f*scale, r.y + 18f * scale, r.width - 28f*scale, 30f*scale), "Jugar en cooperativo", button, 11, true);
        MenuArt.LabelFitted(new Rect(r.x + 12f * scale, r.y + 46f * scale, r.width - 24f * scale, 20f * scale), LocalText.T("Abrir menú: ")+shortcut, hint, 10, false);
        if (pressed) NativeMenuAudio.Play(MenuSound.Open);
        return pressed;
    }
}
