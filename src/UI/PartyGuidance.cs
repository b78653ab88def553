/*
 * Draws on-screen guidance for a local party: name and status badges over each player, edge arrows
 * for players off screen, join/leave/disconnect notices, and a rescue prompt for a stranded
 * player. Tick runs once per frame and does the game-side work. It feeds slot state into the
 * notice queue and projects each hero through the main camera. It also updates one rescue hint
 * episode per slot and rebuilds the cached label text. Draw runs on IMGUI repaint and reads what
 * Tick left in the arrays and strings, reserving screen regions in the marker layout before badges
 * are placed. An exception in either method pauses both for three seconds.
 */
using System;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Native;
using UnityEngine;
using Math = System.Math;

namespace Cyrorix.Silksong.UI;

internal sealed class PartyGuidance
{
    private readonly LocalSession s;
    private readonly PartyNotices notices = new();
    private readonly PartyMarkerLayout layout = new();
    /// <summary>
    /// The per-slot arrays hold eight entries each and are indexed by slot.Index, so every slot
    /// index must stay within 0–7.
    /// </summary>
    private readonly RescueHintEpisode[] hints = new RescueHintEpisode[8];
    private readonly string[] names = new string[8], details = new string[8];
    private readonly GUIContent[] content = new GUIContent[8];
    private readonly Vector3[] points = new Vector3[8];
    /// <summary>
    /// projected marks a slot that got a usable screen point this frame. outside marks a slot whose
    /// feet fall outside the camera's pixel rectangle.
    /// </summary>
    private readonly bool[] projected = new bool[8], outside = new bool[8];
    private GUIStyle name, detail, message, help;
    private Rect viewport;
    /// <summary>
    /// nextLabels is the time when label text may next be rebuilt. retryAt is the end of the pause
    /// after a failure.
    /// </summary>
    private float nextLabels, retryAt;
    private bool bound;
    /// <summary>
    /// hint is the slot whose rescue prompt is shown, or -1 for none. hintCursor is where the next
    /// round-robin search starts.
    /// </summary>
    private int hint = -1, hintCursor;
    private string hintLine = "", hintDetail = "", noticeLine = "", noticeDetail = "";

    internal PartyGuidance(LocalSession session)
    {
        s = session;
        for (var i = 0; i < 8; i++)
        {
            hints[i] = new RescueHintEpisode();
            names[i] = details[i] = "";
            content[i] = new GUIContent();
        }
    }

    internal void Tick()
    {
        // During the pause set by Fail, Tick and Draw both return at once.
        if (Time.unscaledTime < retryAt) return;
        try
        {
            if (!s.Bound)
            {
                // Clear runs only on the change from bound to unbound, not on every unbound frame.
                if (bound) Clear();
                return;
            }

            bound = true;
            var can = s.HudArt.CanPresent && !s.Transitions.Pending;
            var dt = Time.unscaledDeltaTime;
            // Packs the notice's slot and kind into one number so a change in either can be
            // detected; slot 2 with a kind value of 1 gives 9.
            var noticeIdentity = notices.Active ? notices.Current.Slot * 4 + (int)notices.Current.Kind : -1;
            foreach (var slot in s.Slots) notices.Observe(slot.Index, slot.Requested, slot.Ready, slot.Connected);
            // Slots are still observed while hints are off, so notice tracking stays current.
            // Pending notices and hint episodes are dropped so stale ones do not appear when hints
            // are turned back on.
            if (!s.Settings.PartyHints.Value)
            {
                notices.Dismiss();
                foreach (var hint in hints) hint.Clear();
                hint = -1;
            }
            else notices.Advance(dt, can);
            // A new or finished notice forces an immediate text rebuild instead of waiting up to
            // 0.15 s.
            if (noticeIdentity != (notices.Active ? notices.Current.Slot * 4 + (int)notices.Current.Kind : -1))
                nextLabels = 0f;

            var gameCameras = GameCameras.SilentInstance;
            var main = gameCameras ? gameCameras.mainCamera : null;
            Array.Clear(projected, 0, 8);
            Array.Clear(outside, 0, 8);
            if (main)
            {
                var pixels = main.pixelRect;
                // Camera pixel rectangles have a bottom-left origin and GUI uses top-left, so y is
                // flipped with Screen.height - yMax.
                viewport = new Rect(pixels.x, Screen.height - pixels.yMax, pixels.width, pixels.height);
                if (can)
                    foreach (var slot in s.Slots)
                    {
                        // Only requested, living, connected players who are not exiting and not
                        // ghosts get a marker.
                        if (!slot.Requested || !slot.Alive || !slot.Connected || slot.WaitingForExit || s.Rescue.IsGhost(slot)) continue;
                        var world = slot.Hero.transform.position;
                        var anchor = main.WorldToScreenPoint(world);
                        // The label point sits two world units above the hero's position.
                        var head = main.WorldToScreenPoint(world + Vector3.up * 2f);
                        // A non-positive z means the point is behind the camera. Non-finite head
                        // coordinates are also rejected so they never reach the layout.
                        if (anchor.z <= 0 || !PartyMath.Finite(head.x) || !PartyMath.Finite(head.y)) continue;
                        points[slot.Index] = new Vector3(head.x, Screen.height - head.y, head.z);
                        projected[slot.Index] = true;
                        // The containment test uses the unflipped anchor, which matches the
                        // bottom-left origin of pixels.
                        outside[slot.Index] = !pixels.Contains(new Vector2(anchor.x, anchor.y));
                    }
            }
            else viewport = default;

            if (s.Settings.PartyHints.Value)
            {
                foreach (var slot in s.Slots)
                {
                    if (!slot.Requested) { hints[slot.Index].Clear(); continue; }
                    // A prompt is ready only when the hero is projected but off screen, a rescue
                    // can start, and the rescue cooldown has run out.
                    var ready = can && outside[slot.Index] && projected[slot.Index] && s.Rescue.CanStart(slot) &&
                                slot.Rescue.Remaining(Time.unscaledTime) <= 0;
                    hints[slot.Index].Observe(slot.Handle, outside[slot.Index], ready, can, dt);
                }
            }
            var previousHint = hint;
            // The current prompt is kept until its episode ends. The search then starts at the
            // next slot so players take turns; if slot 3 ends, slots 4, 5, 6, 7, 0, 1, 2, 3 are
            // checked in that order.
            if (hint < 0 || !hints[hint].Active)
            {
                if (hint >= 0) hintCursor = (hint + 1) % 8;
                hint = -1;
                for (var step = 0; step < 8; step++)
                {
                    var candidate = (hintCursor + step) % 8;
                    if (!hints[candidate].Active) continue;
                    hint = candidate;
                    break;
                }
            }
            if (previousHint != hint) nextLabels = 0f;
            // The prompt advances only when no notice or lobby join hint is competing for the
            // screen.
            if (can && hint >= 0 && !notices.Active && s.Lobby?.HasJoinHint != true) hints[hint].Present(dt);

            if (Time.unscaledTime >= nextLabels)
            {
                // Label text is rebuilt at most every 0.15 s, unless nextLabels was reset to 0
                // above.
                nextLabels = Time.unscaledTime + .15f;
                foreach (var slot in s.Slots)
                {
                    names[slot.Index] = s.Settings.Name(slot.Index);
                    // Missing data counts as 0 and health is clamped at 0. Maxima are at least 1,
                    // so the text never shows a zero maximum.
                    details[slot.Index] = LocalText.F("Vida {0} / {1} · Seda {2} / {3}", Math.Max(0, slot.Data?.health ?? 0),
                        Math.Max(1, slot.HealthMaximum), slot.Data?.silk ?? 0, Math.Max(1, slot.SilkMaximum));
                }
                if (hint >= 0)
                {
                    var captured = s.Rescue.BindingHint(s.Slots[hint]);
                    // BindingHint returns "—" when there is no binding. The line is then left
                    // empty, and Draw skips the prompt because it requires a non-empty hintLine.
                    hintLine = captured == "—" ? "" : RescueInstruction(names[hint], LocalText.Binding(captured), LocalText.T);
                    hintDetail = "Muévete con la seda; vuelve a pulsar para aterrizar.";
                }
                if (notices.Active)
                {
                    var active = notices.Current;
                    var who = names[active.Slot];
                    noticeLine = active.Kind switch
                    {
                        PartyNoticeKind.Joined => LocalText.F("{0} se ha unido", who),
                        PartyNoticeKind.Left => LocalText.F("{0} ha salido", who),
                        PartyNoticeKind.Disconnected => LocalText.F("{0} · mando desconectado", who),
                        _ => LocalText.F("{0} vuelve al grupo", who)
                    };
                    // A disconnect notice names the menu key for reassigning a controller. Other
                    // kinds show the party count out of eight.
                    noticeDetail = active.Kind == PartyNoticeKind.Disconnected
                        ? LocalText.F("Reconecta o asigna un mando en {0}", LocalText.Binding(s.Settings.MenuKey.Value.MainKey.ToString()))
                        : LocalText.F("{0} / {1} jugadores", Math.Max(1, s.Count), 8);
                }
            }
        }
        catch (Exception error) { Fail(error); }
    }

    /// <summary>
    /// The template and the binding are translated separately, and the player name is inserted
    /// untranslated.
    /// </summary>
    internal static string RescueInstruction(string name, string binding, Func<string, string> translate) =>
        string.Format(translate("{0} · Mantén {1} para iniciar el rescate"), name, translate(binding));

    /// <summary>
    /// Returns to the unbound state so a later bind starts with no notice, prompt or projected
    /// marker.
    /// </summary>
    private void Clear()
    {
        bound = false;
        notices.Clear();
        foreach (var hint in hints) hint.Clear();
        Array.Clear(projected, 0, 8);
        Array.Clear(outside, 0, 8);
        hint = -1;
        hintCursor = 0;
        hintLine = noticeLine = "";
        nextLabels = 0f;
    }

    /// <summary>
    /// The base exception's message is shown through the HUD error field while drawing is paused.
    /// </summary>
    private void Fail(Exception error)
    {
        retryAt = Time.unscaledTime + 3f;
        s.HudArt.LastError = "Party guidance: " + error.GetBaseException().Message;
    }

    /// <summary>
    /// The four styles are created once, while wrapping, clipping and font are reapplied on every
    /// call.
    /// </summary>
    private void Styles()
    {
        name ??= MenuArt.LabelStyle(14, TextAnchor.MiddleCenter);
        detail ??= MenuArt.LabelStyle(11, TextAnchor.MiddleCenter);
        message ??= MenuArt.LabelStyle(16, TextAnchor.MiddleCenter);
        help ??= MenuArt.LabelStyle(15, TextAnchor.MiddleCenter);
        message.wordWrap = help.wordWrap = detail.wordWrap = name.wordWrap = false;
        message.clipping = help.clipping = detail.clipping = name.clipping = TextClipping.Clip;
        var font = MenuArt.Font;
        message.font = help.font = detail.font = name.font = font;
    }

    internal void Draw()
    {
        // Non-repaint IMGUI events are ignored, so each frame's work happens once.
        if (Event.current.type != EventType.Repaint || Time.unscaledTime < retryAt) return;
        var oldMatrix = GUI.matrix;
        var oldColor = GUI.color;
        try
        {
            var can = s.HudArt.CanPresent;
            var join = s.Lobby?.JoinHint() ?? default;
            // The join hint shows when its opacity is positive, either while the HUD can present
            // or before the session is bound.
            var joining = join.Item2 > 0f && (can || !s.Bound);
            if (!can && !joining) return;
            // Everything is drawn in a 1280×720 reference space. At 1920×1080 the scale is 1.5; at
            // 2560×1080 it is min(2, 1.5) = 1.5, so the virtual width becomes about 1707.
            var scale = Mathf.Min(Screen.width / 1280f, Screen.height / 720f);
            if (scale <= 0) return;
            Styles();
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
            var width = Screen.width / scale;
            var height = Screen.height / scale;
            var dynamicBottom = height - 38f;
            // The camera viewport is divided by the same scale so the layout works in virtual
            // units.
            layout.Begin(new MenuBounds(viewport.x / scale, viewport.y / scale, viewport.width / scale, viewport.height / scale));
            if (can && s.HudArt.Visible)
            {
                var players = 0;
                foreach (var slot in s.Slots) if (slot.Requested) players++;
                // The HUD area is converted into the scaled GUI space and reserved with a 6-unit
                // margin so badges avoid it.
                var placed = HudLayout.Fit(Screen.width, Screen.height, players, s.Settings.HudScale.Value,
                    s.Settings.HudAnchor.Value, 1);
                var hudScale = placed.Scale / scale;
                layout.Reserve(new MenuBounds(placed.Left * hudScale - 6, placed.Top * hudScale - 6,
                    placed.Width * hudScale + 12, placed.Height * hudScale + 12));
                // With anchor 1, the dynamic bottom line is pulled to 14 units above the HUD's top
                // edge, so the join hint sits above the HUD.
                if (s.Settings.HudAnchor.Value == 1) dynamicBottom = Mathf.Min(dynamicBottom, (float)(placed.Top * hudScale) - 14f);
            }
            if (joining)
            {
                var line = new Rect((width - 580) * .5f, dynamicBottom - 36, 580, 36);
                layout.Reserve(Bounds(line));
                DrawHint(line, join.Item1, null, join.Item2);
            }
            if (can)
            {
                if (s.Settings.PartyHints.Value && !s.Transitions.Pending)
                {
                // A notice takes precedence over the rescue prompt, and the prompt also yields to
                // the join hint.
                if (notices.Active)
                {
                    var line = new Rect(width - 312, s.Settings.HudAnchor.Value == 1 ? 26f : height - 88, 288, 60);
                    layout.Reserve(Bounds(line));
                    DrawNotice(line);
                }
                else if (!joining && hint >= 0 && hints[hint].Active && hintLine.Length > 0)
                {
                    var line = new Rect((width - 580) * .5f, s.Settings.HudAnchor.Value == 1 ? 22f : height - 84, 580, 56);
                    layout.Reserve(Bounds(line));
                    DrawHint(line, hintLine, hintDetail, (float)hints[hint].Opacity);
                }
                }
                // The area used by the transition panel is reserved without being drawn here,
                // which keeps badges out of it.
                if (s.Transitions.Pending) layout.Reserve(new MenuBounds(width - 253,
                    s.Settings.HudAnchor.Value == 1 ? 19f : height - 119f, 238, 96));
                // With fewer than two players, no badges or edge arrows are drawn.
                if (s.Count < 2) return;
                foreach (var slot in s.Slots)
                {
                    var index = slot.Index;
                    // Off-screen players follow the edge-marker setting; on-screen players follow
                    // the badge setting.
                    if (!projected[index] || (outside[index] ? !s.Settings.EdgeMarkers.Value : !s.Settings.ShowBadges.Value)) continue;
                    var warning = outside[index] ? s.Rescue.OffscreenWarning(slot) : null;
                    // A null or negative warning shows only the name, 0 means ground is being
                    // searched, and a positive value is a countdown in seconds.
                    var line = warning switch
                    {
                        null or < 0 => names[index],
                        0 => LocalText.F("{0} · Buscando suelo para el rescate", names[index]),
                        _ => LocalText.F("{0} · Rescate en {1} s", names[index], warning.Value)
                    };
                    content[index].text = line;
                    // Width is the text width plus 18, clamped to 48–300. Detailed badges are at
                    // least 236 wide, and off-screen badges add 20 for the arrow.
                    var width2 = Mathf.Clamp(name.CalcSize(content[index]).x + 18f, 48f, 300f);
                    var expanded = s.Settings.DetailedBadges.Value;
                    if (expanded) width2 = Mathf.Max(236f, width2);
                    var cue = outside[index] ? 20f : 0f;
                    // Place returns false when there is no room, and the badge is then skipped.
                    // chargeX and chargeY give the direction the arrow points.
                    if (!layout.Place(points[index].x / scale, points[index].y / scale, width2 + cue,
                        expanded ? 42 : 24, outside[index], out var raw, out var chargeX, out var chargeY)) continue;
                    var place = new Rect((float)raw.X, (float)raw.Y, (float)raw.Width, (float)raw.Height);
                    if (outside[index])
                    {
                        Arrow(new Vector2(place.x + 9, place.y + 12), new Vector2((float)chargeX, (float)chargeY),
                            PlayerSlot.Colors[index]);
                        // The arrow's 20 units are removed from the label rectangle so the text
                        // starts after the arrow.
                        place.x += 20;
                        place.width -= 20;
                    }
                    ShadowLabel(new Rect(place.x, place.y, place.width, 24), line, name, PlayerSlot.Colors[index], false);
                    if (expanded) ShadowLabel(new Rect(place.x, place.y + 22, place.width, 18), details[index], detail, MenuArt.Paper, true);
                }
            }
        }
        catch (Exception error) { Fail(error); }
        finally { GUI.matrix = oldMatrix; GUI.color = oldColor; }
    }

    private static MenuBounds Bounds(Rect r) => new(r.x, r.y, r.width, r.height);

    private void DrawNotice(Rect rect)
    {
        // Every part of the notice is faded by the notice's current opacity.
        var alpha = (float)notices.Opacity;
        var tint = PlayerSlot.Colors[notices.Current.Slot];
        tint.a = alpha;
        MenuArt.HudGlyph(new Rect(rect.x - 8, rect.y - 6, rect.width + 16, rect.height + 12), 9,
            new Color(1f, 1f, 1f, .65f * alpha));
        ShadowLabel(new Rect(rect.x, rect.y, rect.width, 28), noticeLine, message,
            new Color(MenuArt.Paper.r, MenuArt.Paper.g, MenuArt.Paper.b, alpha));
        ShadowLabel(new Rect(rect.x, rect.y + 28, rect.width, 19), noticeDetail, detail,
            new Color(MenuArt.Muted.r, MenuArt.Muted.g, MenuArt.Muted.b, alpha));
        // A short rule under the text uses the player's colour.
        MenuArt.Solid(new Rect(rect.center.x - 19, rect.y + 53, 38, 1), tint);
    }

    private void DrawHint(Rect rect, string line, string detailLine, float alpha)
    {
        MenuArt.HudGlyph(new Rect(rect.x - 8, rect.y - 5, rect.width + 16, rect.height + 10), 9,
            new Color(1f, 1f, 1f, .55f * alpha));
        // Without a detail line, the main line fills the whole rectangle height.
        ShadowLabel(new Rect(rect.x, rect.y, rect.width, detailLine == null ? rect.height : 28), line, help,
            new Color(MenuArt.Paper.r, MenuArt.Paper.g, MenuArt.Paper.b, alpha), false);
        if (detailLine != null) ShadowLabel(new Rect(rect.x, rect.y + 28, rect.width, 20), detailLine, detail,
            new Color(MenuArt.Muted.r, MenuArt.Muted.g, MenuArt.Muted.b, alpha));
    }

    private static void ShadowLabel(Rect rect, string label, GUIStyle style, Color tint, bool localize = true)
    {
        // A black shadow at 85% of the tint's alpha is drawn one unit down and right before the
        // tinted text. GUI.color is left changed and is restored by Draw's finally block.
        GUI.color = new Color(0, 0, 0, .85f * tint.a);
        MenuArt.LabelFitted(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), label, style, 11, localize);
        GUI.color = tint;
        MenuArt.LabelFitted(rect, label, style, 11, localize);
    }

    private static void Arrow(Vector2 point, Vector2 direction, Color tint)
    {
        MenuArt.EdgeArrow(point, direction, tint);
    }
}
