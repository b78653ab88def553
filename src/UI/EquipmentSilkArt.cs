/*
 * Loads an embedded equipment atlas once and draws its cells as tinted IMGUI glyphs, building the
 * window, cards, dividers, focus marks, rows, buttons and page arrows from them; cell coordinates
 * are mapped to UVs as a 1024×512 grid. Prepare decodes the atlas and copies a 64×64 corner alpha
 * mask before the texture is made unreadable. Glyph and FrameCorner call Prepare lazily, so a
 * failed load leaves Failure set and every atlas glyph returning false. The reports icon is
 * generated procedurally rather than taken from the atlas. Release destroys both textures and
 * clears the attempt flag so that the next draw reloads them.
 */
using System;
using System.IO;
using System.Reflection;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Native;
using UnityEngine;

namespace Cyrorix.Silksong.UI
{
    internal static class EquipmentSilkArt
    {
        /// <summary>
        /// Shared by Row, Button and Arrow. Each call overwrites both text and tooltip before
        /// GUI.Button, so no value carries over from one control to the next.
        /// </summary>
        private static readonly GUIContent content = new GUIContent();
        private static Texture2D atlas, reportsIcon;
        /// <summary>
        /// Stays empty until Prepare fails. It then holds the innermost exception message until
        /// Release clears it.
        /// </summary>
        internal static string Failure = "";
        internal static readonly Color Ink = MenuArt.Paper, Muted = MenuArt.Muted;
        /// <summary>
        /// Set before the load is tried, so a failed load is not retried on every frame. Only
        /// Release resets it.
        /// </summary>
        private static bool attempted;
        /// <summary>
        /// One alpha value per texel of the corner mask, stored row-major with the top row first.
        /// It is null whenever the atlas is absent.
        /// </summary>
        private static float[] cornerAlpha;

        internal static Rect Rect(MenuBounds b)
        {
            return new Rect((float)b.X, (float)b.Y, (float)b.Width, (float)b.Height);
        }

        internal static void Prepare()
        {
            if (attempted) return;
            attempted = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("SilksongCyrorix.Equipment.Atlas"))
                {
                    if (stream == null)
                        throw new InvalidOperationException("Equipment artwork missing.");
                    // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                    // until the buffer is full. A zero read before that point means the resource
                    // is shorter than its reported Length.
                    byte[] data = new byte[stream.Length];
                    int used = 0;
                    while (used < data.Length)
                    {
                        int read = stream.Read(data, used, data.Length - used);
                        if (read <= 0)
                            throw new InvalidOperationException("Equipment artwork incomplete.");
                        used += read;
                    }
                    // The 2×2 size is only a placeholder; LoadImage replaces it with the size of
                    // the decoded image.
                    atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "Cyrorix.Equipment.Silk",
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    // markNonReadable is false here so that GetPixels below can still read the
                    // texels.
                    if (!ImageConversion.LoadImage(atlas, data, false))
                        throw new InvalidOperationException("Equipment artwork could not be decoded.");
                    // Unity rows are bottom-up while the corner mask is stored top-down.
                    Color[] corner = atlas.GetPixels(0, 336, 64, 64);
                    cornerAlpha = new float[64 * 64];
                    // For y = 0 the loop reads source row 63, which is the top row of the 64×64
                    // block starting 336 texel rows up from the bottom.
                    for (int y = 0; y < 64; y++)
                        for (int x = 0; x < 64; x++)
                            cornerAlpha[y * 64 + x] = corner[(63 - y) * 64 + x].a;
                    // Uploads the texture and drops the CPU copy. This is why the corner mask has
                    // to be copied first, because GetPixels no longer works afterwards.
                    atlas.Apply(false, true);
                }
            }
            catch (Exception exception)
            {
                // ReleaseTexture also nulls cornerAlpha, so a partly built atlas is never used.
                Failure = exception.GetBaseException().Message;
                ReleaseTexture();
            }
        }

        /// <summary>
        /// Returns null when the atlas failed to load, so callers must handle a missing mask.
        /// </summary>
        internal static float[] FrameCorner()
        {
            Prepare();
            return cornerAlpha;
        }

        internal static bool Glyph(Rect target, EquipmentGlyph glyph, Color color,
            bool flipX = false, bool flipY = false)
        {
            // The reports icon does not depend on the atlas, so it still draws after Prepare has
            // failed.
            if (glyph == EquipmentGlyph.Reports) return DrawReportsIcon(target, color);
            Prepare();
            // Unity's implicit bool conversion on a texture is false for both null and destroyed
            // textures.
            if (!atlas || target.width <= 0f || target.height <= 0f) return false;
            MenuBounds cell = EquipmentArtLayout.Cell(glyph);
            // When the layout has no valid cell, the glyph has no artwork and the caller gets
            // false. Focus uses that result to draw its own fallback.
            if (!cell.Valid) return false;
            target = Rect(EquipmentArtLayout.Fit(
                new MenuBounds(target.x, target.y, target.width, target.height), glyph));
            // Preserve a true baroque mitre inside its proportional cell instead of
            // stretching every texel into the destination rectangle.
            float x = ((float)cell.X + 0.5f) / 1024f;
            // Cell rows count down from the top while UVs count up from the bottom, so y is one
            // minus the cell's bottom edge. Each edge is pulled in by half a texel so bilinear
            // filtering never samples a neighbouring cell. A cell at X 100, Y 0, 64×32 gives x
            // 100.5/1024, y 1 − 31.5/512, width 63/1024 and height 31/512.
            float y = 1f - ((float)(cell.Y + cell.Height) - 0.5f) / 512f;
            float width = ((float)cell.Width - 1f) / 1024f;
            float glyphHeight = ((float)cell.Height - 1f) / 512f;
            // A flip moves the origin to the far edge and negates the extent, so the same cell is
            // sampled mirrored without needing a second atlas entry.
            if (flipX)
            {
                x += width;
                width = -width;
            }
            if (flipY)
            {
                y += glyphHeight;
                glyphHeight = -glyphHeight;
            }
            Rect uv = new Rect(x, y, width, glyphHeight);
            // GUI.color tints the texture. It is restored in finally so that later controls are
            // not tinted, even if drawing throws.
            Color oldColor = GUI.color;
            try
            {
                GUI.color = color;
                GUI.DrawTextureWithTexCoords(target, atlas, uv, true);
                return true;
            }
            finally { GUI.color = oldColor; }
        }

        private static bool DrawReportsIcon(Rect target, Color tint)
        {
            if (target.width <= 0f || target.height <= 0f) return false;
            // Events other than repaint report success without drawing, so layout and input passes
            // never build or draw the texture.
            if (Event.current.type != EventType.Repaint) return true;
            if (!reportsIcon)
            {
                // Each texel's alpha comes from its distance to the nearer of two strokes: a
                // circle of radius 11 centred at (19, 29), and a segment from (27, 21) to (38,
                // 10). Alpha is 2.1 minus that distance, clamped to 0–1. A distance up to 1.1
                // gives 255, 1.6 gives 128, and 2.1 or more gives 0.
                Color32[] pixels = new Color32[48 * 48];
                Vector2 loop = new Vector2(19f, 29f), loopRadius = new Vector2(27f, 21f);
                Vector2 handle = new Vector2(11f, -11f);
                for (int y = 0; y < 48; y++)
                    for (int x = 0; x < 48; x++)
                    {
                        Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                        float ring = Mathf.Abs((p - loop).magnitude - 11f);
                        Vector2 local = p - loopRadius;
                        // t is the texel's projection onto the segment. It is clamped so that
                        // points beyond either end measure their distance to the nearest endpoint.
                        float t = Mathf.Clamp01(Vector2.Dot(local, handle) / handle.sqrMagnitude);
                        float handleLine = (local - t * handle).magnitude;
                        byte alpha = (byte)Mathf.RoundToInt(255f *
                            Mathf.Clamp01(2.1f - Mathf.Min(ring, handleLine)));
                        pixels[y * 48 + x] = new Color32(255, 255, 255, alpha);
                    }
                // Built once and kept until Release. SetPixels32 takes the rows bottom-up, so
                // pixel row 0 is the bottom of the icon.
                reportsIcon = new Texture2D(48, 48, TextureFormat.RGBA32, false)
                {
                    name = "Cyrorix.Reports",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                reportsIcon.SetPixels32(pixels);
                reportsIcon.Apply(false, true);
            }
            Color oldColor = GUI.color;
            try
            {
                GUI.color = tint;
                GUI.DrawTexture(target, reportsIcon, ScaleMode.ScaleToFit, true);
                return true;
            }
            finally { GUI.color = oldColor; }
        }

        internal static void Window(Rect r)
        {
            Matrix4x4 oldMatrix = GUI.matrix;
            try
            {
                // The dimming overlay is drawn under an identity matrix so it covers the whole
                // physical screen whatever scale the caller has set. The caller's matrix is
                // restored before the window itself is drawn.
                GUI.matrix = Matrix4x4.identity;
                MenuArt.Solid(
                    new Rect(0f, 0f, Screen.width, Screen.height),
                    new Color(0.040f, 0.065f, 0.055f, 0.280f));
            }
            finally { GUI.matrix = oldMatrix; }
            MenuArt.WindowFill(r);
            Frame(r, 42f, 0.700f);
            Glyph(
                new Rect(r.center.x - 110f, r.y + 55f, 220f, 41.25f),
                EquipmentGlyph.Title, Ink);
        }

        /// <summary>
        /// Draws a tinted well inset by 2 pixels and a lighter frame. A crown overhangs the top
        /// edge by 5 pixels, an accent socket sits at the top left, and a ready mark appears at the
        /// top right only when ready is true.
        /// </summary>
        internal static void Card(Rect r, Color accent, bool ready)
        {
            MenuArt.Solid(
                new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f),
                MenuArt.Tone(SilkMenuStyle.Well, 0.420f));
            Frame(r, 32f, 0.420f);
            Glyph(
                new Rect(r.center.x - 30f, r.y - 5f, 60f, 22.5f),
                EquipmentGlyph.Crown, Alpha(Ink, 0.530f));
            Glyph(
                new Rect(r.x + 17f, r.y + 17f, 18f, 18f),
                EquipmentGlyph.Socket, Alpha(accent, 0.900f));
            if (ready)
                Glyph(
                    new Rect(r.xMax - 35f, r.y + 17f, 18f, 18f),
                    EquipmentGlyph.Ready, Ink);
        }

        private static void Frame(Rect r, float size, float opacity)
        {
            MenuArt.Frame(r, Alpha(MenuArt.Thread, opacity), size);
        }

        internal static void Divider(Rect r, float opacity = 0.450f)
        {
            Glyph(
                r,
                EquipmentGlyph.Divider, Alpha(Ink, opacity));
        }

        internal static void Focus(Rect r, bool selected, bool hover)
        {
            // Hover alone draws the highlight at 0.45 opacity. Selection draws it at full opacity
            // and adds a pointer on each side.
            if (!selected && !hover) return;
            Glyph(
                r, EquipmentGlyph.Hover, Alpha(Ink, selected ? 1f : 0.450f));
            if (!selected) return;
            // If the atlas is unavailable, the left pointer falls back to a solid 2-pixel bar that
            // leaves 8 pixels clear above and below.
            if (!Glyph(
                new Rect(r.x - 2f, r.center.y - 8f, 16f, 16f),
                EquipmentGlyph.Pointer, MenuArt.Gold))
                MenuArt.Solid(
                    new Rect(r.x + 2f, r.y + 8f, 2f, r.height - 16f), Ink);
            // The right pointer reuses the same cell mirrored horizontally. Its result is ignored
            // because the left fallback already marks the selection.
            Glyph(
                new Rect(r.xMax - 14f, r.center.y - 8f, 16f, 16f),
                EquipmentGlyph.Pointer, Alpha(MenuArt.Gold, 0.9f), true);
        }

        internal static bool Row(Rect r, GUIStyle style, bool selected, string tooltip)
        {
            // Hover is worked out before GUI.Button so that the highlight is drawn underneath the
            // button's own drawing.
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            Focus(r, selected, hover);
            // With empty text, the button draws only its style and carries the tooltip.
            content.text = "";
            content.tooltip = tooltip;
            bool pressed = GUI.Button(r, content, style);
            if (pressed) NativeMenuAudio.Play(MenuSound.Select);
            return pressed;
        }

        internal static bool Button(Rect r, string label, GUIStyle style)
        {
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            Color color = GUI.enabled ? Ink : Alpha(Muted, 0.500f);
            if (hover)
                Glyph(
                    r, EquipmentGlyph.Hover, Alpha(Ink, 0.700f));
            // The rail is 6 pixels narrower than the button, capped at 96, centred, and overhangs
            // the bottom edge by 3 pixels. An 80-pixel button gets a 74-pixel rail.
            float width = Math.Min(r.width - 6f, 96f);
            Glyph(
                new Rect(r.center.x - width * 0.5f, r.yMax - 12f, width, 15f),
                EquipmentGlyph.ButtonRail,
                Alpha(color, hover ? 0.900f : 0.380f));
            content.text = "";
            // The translated label goes only into the tooltip. The visible label is drawn
            // afterwards by LabelFitted in the enabled or disabled colour.
            content.tooltip = LocalText.T(label);
            bool pressed = GUI.Button(r, content, style);
            Color oldColor = GUI.color;
            try
            {
                GUI.color = color;
                MenuArt.LabelFitted(r, label, style, 12, true);
            }
            finally { GUI.color = oldColor; }
            if (pressed) NativeMenuAudio.Play(MenuSound.Submit);
            return pressed;
        }

        internal static bool Arrow(Rect r, bool right, GUIStyle style)
        {
            content.text = "";
            content.tooltip = LocalText.T(right ? "Página siguiente" : "Página anterior");
            bool pressed = GUI.Button(r, content, style);
            // Drawn after the button so it sits on top. A single Back cell serves both directions
            // and is mirrored when right is true.
            Glyph(
                new Rect(r.center.x - 6f, r.center.y - 9f, 14f, 18f),
                EquipmentGlyph.Back, GUI.enabled ? Ink : Alpha(Muted, 0.350f), right);
            if (pressed) NativeMenuAudio.Play(MenuSound.Select);
            return pressed;
        }

        internal static Color Alpha(Color color, float alpha)
        {
            // Scales the existing alpha rather than replacing it, so 0.8 with 0.5 becomes 0.4.
            color.a *= alpha;
            return color;
        }

        private static void ReleaseTexture()
        {
            if (atlas) UnityEngine.Object.Destroy(atlas);
            atlas = null;
            cornerAlpha = null;
        }

        internal static void Release()
        {
            // Frees both textures and resets the attempt flag, so the next Prepare or reports draw
            // rebuilds everything from scratch.
            ReleaseTexture();
            if (reportsIcon) UnityEngine.Object.Destroy(reportsIcon);
            reportsIcon = null;
            attempted = false;
            Failure = "";
            content.text = content.tooltip = "";
        }
    }
}
