/*
 * Turns keyboard, gamepad and mouse input into focus moves, activation, slider steps, cancel,
 * paging and scrolling for an IMGUI panel that is redrawn every frame. Poll and Key buffer
 * commands between GUI passes. Begin applies them only on the Repaint pass, controls then call
 * Register, Activate, Adjustment, Hover and Mark, and End commits the focus list. Each buffered
 * command is consumed once, and mouse activity hides the focus marker until a key or pad input
 * shows it again.
 */
using System;
using InControl;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Native;
using UnityEngine;

namespace Cyrorix.Silksong.UI {
    internal sealed class PanelNavigation {
        private readonly MenuFocus focus = new MenuFocus();
        private readonly PanelNavigationInput input = new PanelNavigationInput();
        internal static PanelNavigation Current;
        /// <summary>
        /// int.MinValue stands for "no view yet", so the first Begin sees a signature change and
        /// resets focus.
        /// </summary>
        private int view = int.MinValue;
        private float scale = 1f;
        internal string Help { get; private set; } = "";
        private string preferred = "", hovered = "", hoverCandidate = "";
        internal UnityEngine.Vector2 HelpAnchor {
            get {
                // Without a visible focus marker the help text follows the mouse. Otherwise it
                // sits just below the focused control's bounds.
                if(!visible) return Event.current.mousePosition;
                return new Vector2((float)focus.Selected.Bounds.X, (float)(focus.Selected.Bounds.Y + focus.Selected.Bounds.Height));
            }
        }
        internal void HelpFor(string id, string description) {
            // Only the focused control's description is kept, and only while the marker shows.
            // Begin clears it on every pass.
            if(visible && focus.Id == id) Help = description;
        }
        internal bool Visible { get { return visible; } }
        internal string Hint { get {
            if(!controller) return focus.Selected.Kind == MenuControlKind.Slider
                ? "Izq. / dcha.: ajustar  ·  Arriba / abajo: elegir  ·  Tab: siguiente  ·  Esc: volver"
                : "Flechas: elegir  ·  Intro: confirmar  ·  Tab: siguiente  ·  Esc: volver";
            // Glyph selection can create or refresh a provider, so it is only
            // needed while the hint is actually on screen after a controller use.
            return ControllerLabels.MenuHelp(input.Owner?.DeviceStyle ?? InputDeviceStyle.Unknown, focus.Selected.Kind == MenuControlKind.Slider);
        } }
        internal void Poll(bool capture) {
            var frame = input.Tick(Application.isFocused, capture, Time.unscaledTime, Time.unscaledDeltaTime);
            // While a binding is being captured, or the game is unfocused, buffered commands are
            // dropped so that no stale move fires afterwards.
            if(capture || !Application.isFocused) { ClearCommands(); return; }
            if(!frame.Any) return;                         // Never makes the mouse hint flash.
            // Submit and cancel are ORed in, so a press survives until a Repaint consumes it.
            // Scroll amounts accumulate across frames.
            visible = controller = true; x = frame.X; y = frame.Y; submit |= frame.Submit;
            cancel |= frame.Cancel; page = frame.Page; manualScroll += frame.Scroll;
        }
        private int x, y, cycle, page, adjust = 0;
        private bool submit, cancel;
        private bool repaint = false, reveal, visible, controller;
        private float manualScroll = 0;
        private MenuBounds viewport; private Vector2 pointer; private bool hasPointer, pointerMoved;
        internal bool ScrollArea;
        internal bool Key(Event e, bool typing, bool capture) {
            if(e.type != EventType.KeyDown || capture) return false;
            // Tab works even while typing, and dropping GUI focus lets it move focus out of a text
            // field.
            if(e.keyCode == KeyCode.Tab) { cycle = e.shift ? -1 : 1; controller = false; visible = true; GUI.FocusControl(null); return true; }
            if(typing) return false;
            switch(e.keyCode) { case KeyCode.LeftArrow: x = -1; break; case KeyCode.RightArrow: x = 1; break; case KeyCode.UpArrow: y = -1; break; case KeyCode.DownArrow: y = 1; break;
                // Each page key adds or subtracts 350 units of pending scroll, which ApplyScroll
                // applies once.
                case KeyCode.Return: case KeyCode.KeypadEnter: submit = true; break; case KeyCode.PageUp: manualScroll -= 350; break; case KeyCode.PageDown: manualScroll += 350; break; default: return false; }
            controller = false; visible = true; return true;
        }
        internal void Begin(int signature, string initial, float scale) {
            Help = "";
            this.scale = scale; repaint = Event.current.type == EventType.Repaint; ScrollArea = false; adjust = 0;
            if(repaint) {
                // A repaint whose pointer position differs from the previous
                // repaint counts as a pointer move and hides the focus marker.
                pointerMoved = hasPointer && pointer != Event.current.mousePosition;
                pointer = Event.current.mousePosition; hasPointer = true;
                if(pointerMoved) { visible = controller = false; }
                hoverCandidate = "";
            }
            // A new signature means a different view, so the old focus list and buffered commands
            // no longer apply.
            if(signature != view) { view = signature; focus.Clear(); ClearCommands(); viewport = default(MenuBounds); }
            if(Event.current.type == EventType.MouseMove || Event.current.type == EventType.MouseDown
                || Event.current.type == EventType.ScrollWheel) visible = false;
            // Layout may affect IMGUI's control count, but only Repaint advances
            // focus. Applying input during layout would move/activate a half-built
            // frame and then replay that decision on Repaint.
            if(!repaint) return;
            focus.Begin(preferred.Length > 0 ? preferred : initial); preferred = "";
            string before = focus.Id;
            // Tab cycling takes priority. Arrow input from the same frame stays buffered for the
            // next Repaint.
            if(cycle != 0) { GUI.FocusControl(null); reveal = focus.Cycle(cycle < 0); cycle = 0; }
            else if(x != 0 || y != 0) {
                GUI.FocusControl(null);
                // Left or right on a focused slider becomes a one-step adjustment, read through
                // Adjustment, instead of a focus move.
                if(x != 0 && focus.Selected.Kind == MenuControlKind.Slider) adjust = x;
                else reveal = focus.Move(x, y);
                x = y = 0;
            }
            // No sound is played for the first selection of a view, because there is no previous
            // id.
            if(before.Length > 0 && focus.Id != before) NativeMenuAudio.Play(MenuSound.Select);
        }
        internal bool TakeCancel() {
            if(Event.current.type != EventType.Repaint || !cancel) return false;
            cancel = false; return true;
        }
        internal int TakePage() {
            if(Event.current.type != EventType.Repaint) return 0;
            int value = page; page = 0; return value;
        }
        internal void Prefer(string id) { preferred = id; }
        /// <summary>
        /// Only enabled controls registered on Repaint become focusable, so moves and cycling skip
        /// disabled ones.
        /// </summary>
        internal void Register(string id, Rect rect, MenuControlKind kind = MenuControlKind.Button) { if(repaint && GUI.enabled) focus.Add(id, Bounds(rect), kind, ScrollArea); }
        internal bool Activate(string id) { if(!repaint || !GUI.enabled || !submit || focus.Id != id) return false; submit = false; GUI.FocusControl(null); return true; }
        internal int Adjustment(string id) { if(!repaint || !GUI.enabled || focus.Id != id) return 0; int value = adjust; adjust = 0; return value; }
        internal void Mouse(string id) { focus.Select(id); visible = controller = false; }
        internal void Hover(string id, Rect rect) {
            if(!GUI.enabled || !rect.Contains(Event.current.mousePosition)) return;
            // Every Repaint over a control records it. End copies this into hovered, so leaving
            // all controls resets it and re-entering plays the sound again.
            if(repaint) hoverCandidate = id;
            if(Event.current.type != EventType.MouseMove && !repaint) return;
            // A Repaint with a still pointer plays no sound, so content scrolling under a resting
            // mouse stays silent.
            if(repaint && !pointerMoved) return;
            if(hovered == id) return; hovered = id; NativeMenuAudio.Play(MenuSound.Select);
        }
        internal void Mark(string id, Rect rect) { if(visible && GUI.enabled && focus.Id == id) MenuArt.Focus(rect); }
        internal void ApplyScroll(ref Vector2 scroll) {
            if(!repaint) return;
            // Example: with no reveal offset, scroll.y at 100 and two PageUp presses (−700), the
            // result is clamped to 0.
            double center = reveal && focus.Selected.Scroll ? MenuFocus.Reveal(focus.Selected.Bounds, viewport, 10) : 0;
            reveal = false;
            scroll.y = Mathf.Max(0, scroll.y + (float)center + manualScroll); manualScroll = 0;
        }
        internal void SetViewport(Rect rect) { if(repaint) viewport = Bounds(rect); }
        private MenuBounds Bounds(Rect r) {
            Vector2 a = GUIUtility.GUIToScreenPoint(new Vector2(r.x, r.y)), b = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
            // Screen points are divided by the GUI scale. With scale 2, screen corners (200,100)
            // and (600,160) become bounds (100, 50, 200, 30).
            return new MenuBounds(a.x / scale, a.y / scale, (b.x - a.x) / scale, (b.y - a.y) / scale);
        }
        internal void End() { if(repaint) { focus.Commit(); submit = false; adjust = 0; hovered = hoverCandidate; } }
        private void ClearCommands() { x = y = cycle = page = adjust = 0; submit = cancel = false; manualScroll = 0; reveal = false; }
        internal void DisplayChanged() {
            // The focused id is kept as preferred, so the next Begin restores the same control
            // after the display changes.
            if(focus.Id.Length > 0) preferred = focus.Id;
            focus.Clear(); ClearCommands(); input.Reset(); viewport = default(MenuBounds); hovered = hoverCandidate = "";
            hasPointer = pointerMoved = false;
        }
        internal void Closed() {
            // Full reset, so reopening starts with no selection, no buffered input and no pending
            // hover sound.
            ClearCommands(); focus.Clear(); input.Reset(); view = int.MinValue; visible = controller = false; ScrollArea = false; viewport = default(MenuBounds);
            preferred = hovered = hoverCandidate = ""; pointer = default(Vector2); hasPointer = pointerMoved = false;
        }
    }
}
