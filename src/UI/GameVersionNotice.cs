/*
 * Warns about the installed Silksong build in one of two forms: a short-lived hint button, or a
 * scaled panel that names the detected build and the supported versions and explains how to change
 * version on Steam. An unverified build (no reviewed base) opens straight into the panel, while an
 * experimental one starts collapsed. Toggle switches between the two forms and marks the notice as
 * seen, which hides the hint for good.
 */
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.UI
{
    internal sealed class GameVersionNotice
    {
        private readonly string detected, reviewedBase;
        private GUIStyle heading, body;
        private GUIStyle hintStyle;
        private bool seen;
        internal bool Details { get; private set; }
        /// <summary>
        /// Unscaled time of the first collapsed draw, or -1 before it. The hint disappears 30
        /// seconds later, even while the game is paused.
        /// </summary>
        private float firstDraw = -1f;

        internal GameVersionNotice(string detected, string reviewedBase = null)
        {
            this.detected = detected; this.reviewedBase = reviewedBase;
            Details = reviewedBase == null;
        }

        internal void Toggle()
        {
            Details = !Details;
            seen = true;
        }

        internal void Draw()
        {
            // Nothing is drawn on screens smaller than 320×240.
            if (Screen.width < 320 || Screen.height < 240) return;
            if (!Details)
            {
                if (firstDraw < 0f) firstDraw = Time.unscaledTime;
                if (seen || Time.unscaledTime - firstDraw > 30f) return;
                Rect q = TitlePartyButton.Bounds(Screen.width, Screen.height);
                if (hintStyle == null)
                    hintStyle = new GUIStyle(GUI.skin.button) { wordWrap = true };
                hintStyle.font = MenuArt.Font;
                if (GUI.Button(q, LocalText.T("Cooperativo desactivado") + " · F8", hintStyle)) Toggle();
                return;
            }
            // The panel is laid out in a fixed 760×290 space and scaled through the GUI matrix. A
            // scale of zero or less means the panel cannot fit.
            MenuViewport v = MenuViewport.Fit(Screen.width, Screen.height, 760, 290, 40, 25);
            if (v.Scale <= 0) return;
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(
                Vector3.zero, Quaternion.identity, Vector3.one * (float)v.Scale);
            try
            {
                Rect r = new Rect((float)v.X, (float)v.Y, 760, 290);
                GUI.Box(r, "");
                if (heading == null) heading = new GUIStyle(GUI.skin.label) { fontSize = 22, wordWrap = true };
                if (body == null) body = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true };
                // Fonts are reassigned on every draw so the cached styles always use the current
                // MenuArt.Font.
                heading.font = body.font = MenuArt.Font;
                GUI.Label(new Rect(r.x + 25f, r.y + 13f, 710f, 38f),
                    reviewedBase == null
                        ? LocalText.T("Compilación de Silksong sin verificar")
                        : LocalText.F(
                            "Compatibilidad experimental · Silksong {0} · Base revisada {1}",
                            detected, reviewedBase), heading);
                GUI.Label(new Rect(r.x + 25f, r.y + 57f, 710f, 58f),
                    LocalText.F(
                        "Silksong instalado {0} · Versiones compatibles {1}",
                        detected, ReviewedBuilds.SupportedVersions), body);
                GUI.Label(new Rect(r.x + 25f, r.y + 116f, 710f, 117f),
                    LocalText.T(
                        "En Steam, abre Biblioteca → Silksong → Propiedades → Versiones del juego y betas. "
                        + "Elige una versión compatible si aparece en la lista. Si no está disponible, busca "
                        + "una actualización del mod."),
                    body);
                // Toggle collapses the panel. Since it also sets seen, the hint button does not
                // return afterwards.
                if (GUI.Button(new Rect(r.x + 25, r.y + 242, 160, 32),
                    LocalText.T(reviewedBase == null ? "Cerrar · F8" : "Cerrar")))
                    Toggle();
            }
            finally { GUI.matrix = oldMatrix; }
        }
    }
}
