/*
 * Runs a per-player equipment board drawn with Unity IMGUI. Tick reads each visible player's input
 * every frame and applies it to that player's EquipmentSeat, and Draw renders one card per visible
 * player from the same seats. The seats are indexed by slot index and shared by both paths, and
 * Draw uses the visible list built by the last Open or Tick. Closed flushes and resets every seat
 * and clears the cached slot layouts. A failure for one player is reported, and its message is
 * shown on that player's card without stopping the other players.
 */
using System;
using System.Collections.Generic;
using InControl;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Native;
using UnityEngine;

namespace Cyrorix.Silksong.UI
{
    internal sealed class PartyEquipmentBoard
    {
        internal bool Active { get; private set; }
        /// <summary>
        /// seats holds one entry per slot index from 0 to 7, so a slot index of 8 or more would
        /// throw. visible lists the requested slot indices in card order. nextLayouts is the
        /// unscaled time before which the layouts array is not scanned again.
        /// </summary>
        private readonly LocalSession s; private readonly Action back; private readonly bool inventory; private readonly EquipmentSeat[] seats = new EquipmentSeat[8]; private readonly List<int> visible = new List<int>(8); private InventoryFloatingToolSlots[] layouts = Array.Empty<InventoryFloatingToolSlots>(); private double nextLayouts;
        private GUIStyle title, name, label, small, description, button, centered;
        /// <summary>
        /// Seats are built once and reused across opens; each one gets the inventory flag.
        /// </summary>
        internal PartyEquipmentBoard(LocalSession session, Action back, bool inventory = false) { s = session; this.back = back; this.inventory = inventory; for (int i = 0; i < seats.Length; i++) seats[i] = new EquipmentSeat(inventory); }
        /// <summary>
        /// Closed runs first so stale seats are flushed and reset. Because it sets nextLayouts to
        /// 0, the RefreshLayouts call that follows always scans.
        /// </summary>
        internal void Open() { s.EnsureBound(); Closed(); Active = true; RefreshLayouts(Time.unscaledTime); Refresh(Time.unscaledTime); s.Trace?.Record("equipment", inventory ? "inventory board opened" : "F8 board opened"); }
        /// <summary>
        /// The close is logged only when the board was active, so repeated calls stay quiet. Every
        /// session slot is flushed and then reset, not just the visible ones.
        /// </summary>
        internal void Closed() { bool was = Active; Active = false; if (was) s.Trace?.Record("equipment", inventory ? "inventory board closed" : "F8 board closed"); foreach (PlayerSlot p in s.Slots) { seats[p.Index].Flush(s, p); seats[p.Index].Reset(); } visible.Clear(); layouts = Array.Empty<InventoryFloatingToolSlots>(); nextLayouts = 0d; }
        /// <summary>
        /// Builds a diagnostic view of the visible cards, with players numbered from 1 and selected
        /// set to null when nothing is current.
        /// </summary>
        internal object Snapshot() { List<object> cards = new List<object>(); foreach (int i in visible) { EquipmentSeat q = seats[i]; cards.Add(new { player = i + 1, session = q.Actor.Session, generation = q.Actor.Generation, view = q.View.ToString(), selected = q.Current?.Id, q.Selection, q.First, q.Details, q.Ready, q.CanChange, q.PendingSave, q.Message, q.Restriction }); } return new { active = Active, players = cards }; }
        /// <summary>
        /// Throttles the scene-wide search to once per second: a scan at 10.2 keeps the cached
        /// array until 11.2. FindObjectsOfTypeAll also returns inactive objects.
        /// </summary>
        private void RefreshLayouts(double now) { if (now < nextLayouts) return; layouts = Resources.FindObjectsOfTypeAll<InventoryFloatingToolSlots>(); nextLayouts = now + 1d; }
        /// <summary>
        /// Slots that are not requested are reset and left out of visible. A seat that throws while
        /// refreshing stays visible and shows the error text instead of its rows.
        /// </summary>
        private void Refresh(double now) { visible.Clear(); foreach (PlayerSlot p in s.Slots) { if (!p.Requested) { seats[p.Index].Reset(); continue; } visible.Add(p.Index); try { seats[p.Index].Refresh(s, p, now, layouts, false); } catch (Exception x) { s.ReportFlow("equipment", x.GetBaseException().Message, p.Index + 1); seats[p.Index].Message = LocalText.UserError(x.GetBaseException().Message, "Error del mod. Consulta el informe para ver los detalles."); } } }
        /// <summary>
        /// Clears every seat's input state so input held before the display change does not carry
        /// over.
        /// </summary>
        internal void DisplayChanged() { foreach (EquipmentSeat q in seats) q.Input.Reset(); }
        internal void Tick()
        {
            // Does nothing while the board is closed.
            if (!Active)
                return;
            // Shuts the board when the session is unbound, when the host view (the inventory
            // equipment tab, or the panel) is hidden, or when the native state is stale.
            if (!s.Bound || !(inventory ? s.Inventory.EquipmentVisible : s.PanelOpen) || !s.NativeStateCurrent)
            {
                Closed();
                return;
            }
            // Layouts and seat rows are refreshed before input is read, so each command acts on
            // the current rows.
            double now = Time.unscaledTime; RefreshLayouts(now); Refresh(now);
            // v is the card position, which decides the card's layout; i is the slot index.
            for (int v = 0; v < visible.Count; v++)
            {
                int i = visible[v]; PlayerSlot p = s.Slots[i]; EquipmentSeat m = seats[i];
                try
                {
                    InputDevice device = EquipmentPanelInput.DeviceFor(s, p);
                    // Player 0 counts as on the default device when its actions have no device, or
                    // the Null device. Every other player counts as on it when its own Device is
                    // Null.
                    bool defaultDevice = p.Index == 0 ? p.Actions?.Device == null || p.Actions.Device == InputDevice.Null : p.Device == InputDevice.Null;
                    // Actions are passed only for a ready player, so the others navigate with the
                    // device alone.
                    EquipmentCommand c = m.Input.Tick(p.Ready ? p.Actions : null, device, p.Handle, defaultDevice, Application.isFocused, p.Connected, now, inventory);
                    // The layout is built just as in Draw, minus the window offset, so the page
                    // size here matches the number of rows drawn.
                    EquipmentCardLayout card = new EquipmentCardLayout(EquipmentBoardLayout.Card(v, visible.Count), inventory, m.Rows.Length, m.Picking);
                    int page = card.Capacity;
                    // Only the inventory's owner can close it. The break skips the remaining
                    // players for this frame.
                    if (c.Close && ReferenceEquals(p, s.Inventory.Owner)) { CloseInventory(); break; }
                    // Checks run in priority order: crest, cancel, inspect, and then details
                    // scrolling at 45 units per step and 180 per page, floored at 0 and capped
                    // later in DrawDescription. Only after those come list movement and submit.
                    // With 3 columns and a page of 6, Move=1 steps 3 rows (one line down) and
                    // Page=1 steps 6.
                    if (c.Crest) { m.ShowCrests(s, p, layouts, now); NativeMenuAudio.Play(MenuSound.Submit); }
                    else if (c.Cancel) { m.Back(); m.Refresh(s, p, now, layouts, true); NativeMenuAudio.Play(MenuSound.Cancel); }
                    else if (c.Inspect) { m.Details = !m.Details; m.DetailScroll = 0f; NativeMenuAudio.Play(MenuSound.Submit); }
                    else if (m.Details) { if (c.Move != 0 || c.Page != 0) m.DetailScroll = Math.Max(0f, m.DetailScroll + c.Move * 45 + c.Page * 180); else if (c.Submit) Apply(p, m); }
                    else if (c.Move != 0 || c.Page != 0 || c.Across != 0) { m.Move(c.Move * card.Columns + c.Across + c.Page * page, page); NativeMenuAudio.Play(MenuSound.Select); }
                    else if (c.Submit) Apply(p, m);
                }
                catch (Exception x) { s.ReportFlow("equipment", x.GetBaseException().Message, i + 1); m.Message = LocalText.UserError(x.GetBaseException().Message, "Error del mod. Consulta el informe para ver los detalles."); }
            }
        }
        /// <summary>
        /// Activation errors are reported and shown on the seat. The submit sound plays only when
        /// Activate returns normally.
        /// </summary>
        private void Apply(PlayerSlot p, EquipmentSeat seat) { try { seat.Activate(s, p, Time.frameCount, layouts, Time.unscaledTime); NativeMenuAudio.Play(MenuSound.Submit); } catch (Exception x) { s.ReportFlow("equipment", x.GetBaseException().Message, p.Index + 1); seat.Message = LocalText.UserError(x.GetBaseException().Message, "Error del mod. Consulta el informe para ver los detalles."); } }
        /// <summary>
        /// Each style is created once. Button sizing, fonts and clipping are reapplied on every
        /// call.
        /// </summary>
        private void Styles() { if (title == null) title = MenuArt.LabelStyle(32, TextAnchor.MiddleCenter); if (name == null) name = MenuArt.LabelStyle(23, TextAnchor.MiddleCenter); if (label == null) label = MenuArt.LabelStyle(18, TextAnchor.MiddleLeft); if (small == null) small = MenuArt.LabelStyle(14, TextAnchor.MiddleLeft); if (centered == null) centered = MenuArt.LabelStyle(15, TextAnchor.MiddleCenter); if (description == null) description = MenuArt.LabelStyle(17, TextAnchor.MiddleLeft); if (button == null) button = MenuArt.ButtonStyle(GUI.skin.button); button.fontSize = 16; button.padding = new RectOffset(2, 2, 1, 1); button.fixedHeight = 29f; button.font = description.font = centered.font = small.font = label.font = name.font = title.font = MenuArt.Font; title.clipping = name.clipping = label.clipping = small.clipping = centered.clipping = description.clipping = button.clipping = TextClipping.Clip; }
        /// <summary>
        /// Acts only on Repaint. It resets the matrix so the black fill covers the whole screen in
        /// pixels, then restores the matrix in finally.
        /// </summary>
        internal static void Cover() { if (Event.current.type != EventType.Repaint) return; Matrix4x4 matrix = GUI.matrix; try { GUI.matrix = Matrix4x4.identity; MenuArt.Solid(new Rect(0, 0, Screen.width, Screen.height), Color.black); } finally { GUI.matrix = matrix; } }
        internal void Draw()
        {
            // The GUI state is saved before anything changes. A viewport scale of zero or less
            // skips drawing, though in inventory mode the cover has already been painted by then.
            if (inventory) Cover(); Matrix4x4 oldMatrix = GUI.matrix; GUISkin oldSkin = GUI.skin; Color oldColor = GUI.color; bool oldEnabled = GUI.enabled; PanelNavigation old = PanelNavigation.Current; MenuViewport v = MenuViewport.Fit(Screen.width, Screen.height, 1600d, 1000d, 40d, 25d); if (v.Scale <= 0d) return;
            try
            {
                // Navigation is cleared while the board draws. Controls are disabled when the
                // application has no focus.
                PanelNavigation.Current = null; GUI.skin = MenuArt.Skin; Styles(); GUI.enabled = oldEnabled && Application.isFocused;
                // Escape is consumed and then closes the inventory or returns to the caller. The
                // finally block still restores the saved state.
                if (GUI.enabled && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { Event.current.Use(); if (inventory) CloseInventory(); else Return(); return; }
                // All other key events are consumed, so later GUI handlers in the same pass do not
                // react to them.
                if (Event.current.type == EventType.KeyDown || Event.current.type == EventType.KeyUp) Event.current.Use();
                // Scales to the 1600×1000 virtual canvas; window coordinates from here on are in
                // virtual units.
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * (float)v.Scale); Rect window = new Rect((float)v.X, (float)v.Y, 1600f, 1000f); EquipmentSilkArt.Window(window); GUI.color = EquipmentSilkArt.Ink;
                LocalText.Label(new Rect(window.x + 260f, window.y + 13f, 1080f, 43f), inventory ? "EQUIPO DEL GRUPO" : "EQUIPO", title);
                LocalText.Label(new Rect(window.x + 320f, window.y + 94f, 960f, 20f), LocalText.F("Blasones y herramientas · {0} / {1} jugadores", visible.Count, 8), centered);
                // The back button is hidden when the inventory was opened directly.
                if (!inventory || !s.Inventory.Direct) { if (EquipmentSilkArt.Button(new Rect(window.x + 36f, window.y + 36f, 218f, 32f), inventory ? "Pestañas del juego" : "Volver · Esc", button)) { Return(); return; } }
                Rect act = new Rect(window.xMax - 254f, window.y + 36f, 218f, 32f);
                // Counts the visible seats marked ready.
                if (inventory) { if (EquipmentSilkArt.Button(act, "Cerrar inventario · Esc", button)) { CloseInventory(); return; } }
                else { int ready = 0; foreach (int i in visible) if (seats[i].Ready) ready++; LocalText.Label(act, LocalText.F("{0} / {1} preparados", ready, visible.Count), centered); }
                // Each card's bounds are offset by the window origin. ExitGUIException is rethrown
                // because IMGUI uses it to abort a pass, and GUI enabled and color are restored
                // per card.
                if (!s.Bound || !s.NativeStateCurrent) { LocalText.Label(new Rect(window.x + 250f, window.y + 400f, 1100f, 90f), "La partida cambió. Vuelve al menú del grupo para continuar.", name); }
                else for (int v0 = 0; v0 < visible.Count; v0++) { int i = visible[v0]; MenuBounds raw = EquipmentBoardLayout.Card(v0, visible.Count); EquipmentCardLayout card = new EquipmentCardLayout(new MenuBounds(raw.X + window.x, raw.Y + window.y, raw.Width, raw.Height), inventory, seats[i].Rows.Length, seats[i].Picking); bool oldCardEnabled = GUI.enabled; Color oldCardColor = GUI.color; try { DrawSeat(card, s.Slots[i], seats[i]); } catch (Exception x) when (!(x is ExitGUIException)) { s.ReportFlow("equipment", x.GetBaseException().Message, i + 1); seats[i].Message = LocalText.UserError(x.GetBaseException().Message, "Error del mod. Consulta el informe para ver los detalles."); LocalText.Label(new Rect((float)card.Bounds.X + 20f, (float)card.Bounds.Y + 90f, (float)card.Bounds.Width - 40f, 100f), seats[i].Message, small); } finally { GUI.enabled = oldCardEnabled; GUI.color = oldCardColor; } }
                GUI.color = EquipmentSilkArt.Muted;
                LocalText.Label(new Rect(window.x + 120f, window.y + 923f, 1360f, 25f), inventory ? "Elegid equipo a la vez con vuestros propios controles." : "Cada jugador elige su equipo. En un banco podéis cambiarlo y reponer herramientas.", centered);
                // Shows the configured menu key as the continue hint.
                if (!inventory) LocalText.Label(new Rect(window.x + 120f, window.y + 954f, 1360f, 25f), LocalText.F("Esprintar · Detalles     Esc · Volver     {0} · Continuar", LocalText.Binding(s.Settings.MenuKey.Value.MainKey.ToString())), centered);
            }
            finally { PanelNavigation.Current = old; GUI.matrix = oldMatrix; GUI.skin = oldSkin; GUI.color = oldColor; GUI.enabled = oldEnabled; }
        }
        /// <summary>
        /// Closes the board before invoking the callback.
        /// </summary>
        private void Return() { NativeMenuAudio.Play(MenuSound.Cancel); Closed(); back(); }
        /// <summary>
        /// Does not call Closed; Tick closes the board once it sees that the equipment tab is no
        /// longer visible.
        /// </summary>
        private void CloseInventory() { s.Inventory.RequestClose(); NativeMenuAudio.Play(MenuSound.Close); }
        private static Rect R(MenuBounds bounds) { return EquipmentSilkArt.Rect(bounds); }
        private void DrawSeat(EquipmentCardLayout layout, PlayerSlot p, EquipmentSeat seat)
        {
            // The card is tinted with the player's slot color and marked when the player is ready.
            Rect card = R(layout.Bounds); EquipmentSilkArt.Card(card, PlayerSlot.Colors[p.Index], seat.Ready); GUI.color = EquipmentSilkArt.Ink;
            MenuArt.LabelFitted(R(layout.Name), s.Settings.Name(p.Index), name, 16, true);
            GUI.color = EquipmentSilkArt.Muted;
            // A disconnected device is reported first. For player 0 the label follows the seat's
            // controller flag; for other players a Null device means the keyboard.
            string device = !p.Connected ? LocalText.T("Mando desconectado") : p.Index == 0 ? LocalText.T(seat.Input.Controller ? "Mando" : "Teclado y ratón") : p.Device == InputDevice.Null ? LocalText.T("Teclado") : p.DeviceLabel;
            // Shell shards are shown only for a ready, current player that has data.
            if (p.Ready && s.IsCurrent(p) && p.Data != null) device = device + "   ·   " + LocalText.F("Fragmentos de caparazón {0:N0}", p.Data.ShellShards);
            MenuArt.LabelFitted(R(layout.Device), device, centered, 12, false);
            GUI.color = Color.white;
            // Without usable player data, the card shows the player's error, or a join notice when
            // there is no error.
            if (!p.Ready || !s.IsCurrent(p) || p.Data == null)
            {
                LocalText.Label(new Rect(card.x + 25f, card.y + 95f, card.width - 50f, 110f), p.Error.Length > 0 ? p.Error : "Esta Hornet se incorporará al continuar.", description); return;
            }
            // Reveal must run before First is read so the selection falls within the drawn page.
            int page = layout.Capacity; seat.Reveal(page); EquipmentRow current = seat.Current; string section = seat.Details ? "Efectos" : seat.View == EquipmentView.Crests ? "Blasones disponibles" : seat.View == EquipmentView.Tools ? "Herramientas disponibles" : "Equipo puesto";
            // Details mode replaces the list with the scrollable description and the action
            // buttons.
            if (seat.Details) { Rect panel = R(layout.Bounds); GUI.color = EquipmentSilkArt.Ink; MenuArt.LabelFitted(new Rect(panel.x + 22f, panel.y + 67f, panel.width - 44f, 22f), section, small, 12, true); DrawDescription(R(layout.Details), current, seat); DrawActions(layout, p, seat); return; }
            // A press in the loadout strip changes the seat, so the rest of the card is skipped
            // for this pass.
            if (seat.Picking && DrawLoadout(layout, p, seat)) return;
            GUI.color = EquipmentSilkArt.Muted; MenuArt.LabelFitted(R(layout.Section), section, small, 12, true);
            // The counter is 1-based: Selection 4 of 12 rows shows "5 / 12".
            LocalText.Label(R(layout.Counter), seat.Rows.Length == 0 ? "—" : (seat.Selection + 1) + " / " + seat.Rows.Length, centered);
            GUI.color = Color.white; bool enabled = GUI.enabled;
            // The arrows move by a whole page and are disabled at the first row and the last row.
            GUI.enabled = enabled && seat.Selection > 0; if (EquipmentSilkArt.Arrow(R(layout.Previous), false, button)) seat.Move(-page, page);
            GUI.enabled = enabled && seat.Selection + 1 < seat.Rows.Length; if (EquipmentSilkArt.Arrow(R(layout.Next), true, button)) seat.Move(page, page);
            GUI.enabled = enabled;
            GUI.color = Color.white;
            // Each wheel event moves two rows in the direction of the delta, whatever its size,
            // and is consumed.
            if (Event.current.type == EventType.ScrollWheel && R(layout.List).Contains(Event.current.mousePosition)) { seat.Move(Math.Sign(Event.current.delta.y) * 2, page); Event.current.Use(); }
            int start = seat.First;
            for (int r = start; r < seat.Rows.Length && r < start + page; r++)
            {
                // The row tooltip/label text combines the title and the localized subtitle.
                EquipmentRow row = seat.Rows[r]; Rect area = R(layout.Row(r - start)); bool selected = seat.Selection == r; bool pressed = EquipmentSilkArt.Row(area, button, selected, RowTitle(row) + " · " + LocalText.EquipmentSubtitle(row.Subtitle));
                // In the inventory slot view a caption sits under the icon, so the icon shrinks by
                // 13 units and is raised by 6.
                bool caption = inventory && seat.View == EquipmentView.Slots; float icon = Mathf.Min(area.width, area.height - (caption ? 13 : 0)) * .78f; float iconY = area.center.y - (caption ? 6 : 0);
                DrawIcon(inventory ? new Rect(area.center.x - icon * .5f, iconY - icon * .5f, icon, icon) : new Rect(area.x + 14f, area.y + 2f, area.height - 5f, area.height - 5f), row);
                if (caption)
                {
                    // The caption names the crest entry, the extra slot, or the slot number
                    // counted from 1.
                    GUI.color = EquipmentSilkArt.Ink; string index = row.Kind == EquipmentRowKind.CrestMenu ? LocalText.T("Blasón") : row.Kind == EquipmentRowKind.Extra ? LocalText.T("Vestiblasón") : LocalText.F("Ranura {0}", row.Index + 1);
                    MenuArt.LabelFitted(new Rect(area.x + 1f, area.yMax - 15f, area.width - 2f, 14f), index, centered, 9, true); GUI.color = Color.white;
                }
                if (!inventory)
                {
                    GUI.color = row.Locked ? EquipmentSilkArt.Muted : EquipmentSilkArt.Ink;
                    MenuArt.LabelFitted(new Rect(area.x + 53f, area.y + 1f, area.width - 91f, 31f), RowTitle(row), label, 12, false);
                    GUI.color = Color.white;
                }
                // Equipped rows get a ready glyph, placed further right in inventory mode.
                if (row.Equipped) EquipmentSilkArt.Glyph(new Rect(area.xMax - (inventory ? 15 : 32), area.y + 5f, 10f, 10f), EquipmentGlyph.Ready, EquipmentSilkArt.Alpha(EquipmentSilkArt.Ink, .8f), false, false);
                // A click selects the row. Only the Slots view then activates it at once.
                if (pressed) { seat.Select(r); if (seat.View == EquipmentView.Slots) Apply(p, seat); }
            }

            // Current is read again because a click above may have changed the selection.
            current = seat.Current;
            GUI.color = EquipmentSilkArt.Muted;
            string preview = current == null ? LocalText.T("Sin herramientas compatibles") : inventory ? RowTitle(current) + " · " + LocalText.EquipmentSubtitle(current.Subtitle) : LocalText.EquipmentSubtitle(current.Subtitle);
            MenuArt.LabelFitted(R(layout.Preview), preview, inventory ? label : small, 12, false); GUI.color = Color.white;
            // The description is drawn only when the body is at least 32 units tall; the group
            // clips any overflow.
            if (layout.Body.Height >= 32d) { Rect body = R(layout.Body); GUI.BeginGroup(body); try { GUI.Label(new Rect(0f, 0f, body.width, body.height), (inventory && current != null ? LocalText.EquipmentSubtitle(current.Subtitle) + " · " : "") + (current == null ? "" : RowDescription(current)), description); } finally { GUI.EndGroup(); } }
            DrawActions(layout, p, seat);
        }

        private bool DrawLoadout(EquipmentCardLayout layout, PlayerSlot player, EquipmentSeat seat)
        {
            Rect panel = R(layout.Loadout); MenuArt.Solid(panel, new Color(.06f, .08f, .11f, .72f));
            EquipmentSilkArt.Divider(new Rect(panel.x, panel.yMax - 3f, panel.width, 4f), .45f);
            // A negative TargetSlot means no loadout slot is targeted.
            EquipmentRow[] rows = seat.Loadout; int target = seat.TargetSlot; EquipmentRow selected = target < 0 ? null : rows[target];
            // When the layout has no separate target label, the target's kind is appended to the
            // title.
            string title = "Equipo puesto"; if (!layout.Target.Valid && selected != null) title = LocalText.T(title) + "   ·   " + LocalText.EquipmentSubtitle(selected.Kind == EquipmentRowKind.Crest ? "Blasón" : selected.Subtitle);
            GUI.color = EquipmentSilkArt.Muted; MenuArt.LabelFitted(R(layout.LoadoutTitle), title, small, 10, true);
            GUI.color = Color.white;
            if (layout.Target.Valid && selected != null)
            {
                string kind = selected.Kind == EquipmentRowKind.Crest ? "Blasón" : selected.Subtitle;
                MenuArt.LabelFitted(R(layout.Target), LocalText.T("Cambiar") + " · " + LocalText.EquipmentSubtitle(kind), small, 10, true);
            }
            // Keeps the target on the last visible row. With 10 rows, a capacity of 4 and target
            // 7, this gives min(4, 6) = 4, so rows 4–7 are shown; a target of -1 gives 0.
            int first = Math.Max(0, Math.Min(target - layout.LoadoutCapacity + 1, rows.Length - layout.LoadoutCapacity));
            for (int r = first; r < rows.Length && r < first + layout.LoadoutCapacity; r++)
            {
                EquipmentRow row = rows[r]; Rect area = R(layout.LoadoutSlot(r - first));
                bool pressed = EquipmentSilkArt.Row(area, button, r == target, LocalText.EquipmentSubtitle(row.Subtitle) + " · " + RowTitle(row));
                float side = Mathf.Min(area.width, area.height) * .77f;
                DrawIcon(new Rect(area.center.x - side * .5f, area.center.y - side * .5f, side, side), row);
                // Pressing another unlocked slot backs out, refreshes, selects that slot by id and
                // activates it, then returns true to stop further drawing.
                if (pressed && r != target && !row.Locked)
                {
                    seat.Back(); seat.Refresh(s, player, Time.unscaledTime, layouts, true); seat.SelectId(row.Id); Apply(player, seat); return true;
                }
            }
            return false;
        }

        private void DrawIcon(Rect r, EquipmentRow row)
        {
            // Red, blue and yellow sockets get their own tints; all other rows use the ink color.
            Color colour = row.Socket == ToolItemType.Red ? new Color(.86f, .5f, .47f) : row.Socket == ToolItemType.Blue ? new Color(.46f, .69f, .86f) : row.Socket == ToolItemType.Yellow ? new Color(.89f, .77f, .49f) : EquipmentSilkArt.Ink;
            // A socket backdrop is drawn only for rows that have a socket type.
            if (row.Socket.HasValue) EquipmentSilkArt.Glyph(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), EquipmentGlyph.Socket, EquipmentSilkArt.Alpha(colour, .45f), false, false);
            NativeHudArt.Image artwork = s.HudArt.Request(row.Artwork);
            // When no native artwork can be drawn, a glyph chosen by row kind is drawn instead,
            // dimmer for locked rows.
            if (!MenuArt.NativeIcon(r, artwork, row.Locked ? EquipmentSilkArt.Muted : EquipmentSilkArt.Ink))
                EquipmentSilkArt.Glyph(r, row.Kind == EquipmentRowKind.Rest ? EquipmentGlyph.Bench : row.Kind == EquipmentRowKind.Ready ? EquipmentGlyph.Ready : row.Kind == EquipmentRowKind.CrestMenu || row.Kind == EquipmentRowKind.Crest ? EquipmentGlyph.Crown : EquipmentGlyph.Socket, EquipmentSilkArt.Alpha(colour, row.Locked ? .3f : .8f), false, false);
            // Locked rows get a padlock over the icon.
            if (row.Locked) EquipmentSilkArt.Glyph(new Rect(r.center.x - 6f, r.center.y - 8f, 12f, 16f), EquipmentGlyph.Lock, EquipmentSilkArt.Ink, false, false);
        }

        private void DrawDescription(Rect r, EquipmentRow row, EquipmentSeat seat)
        {
            // Nothing is drawn when no row is selected.
            if (row == null)
                return; float width = r.width - 20f; string text = RowDescription(row);
            // A negative ToolRemaining means the tool has no use count, so the uses line is
            // omitted.
            if (row.ToolRemaining >= 0) text += "\n\n" + LocalText.F("Usos disponibles · {0} / {1}", row.ToolRemaining, row.ToolCapacity);
            if (row.SilkCost > 0) text += "\n" + LocalText.F("Coste de seda · {0}", row.SilkCost);
            // The content is at least as tall as the view. The 84 units are the header above the
            // text.
            float height = Math.Max(r.height, 84f + description.CalcHeight(new GUIContent(text), width));
            // Caps the offset that Tick grows without an upper limit, so scrolling stops at the
            // end of the text.
            seat.DetailScroll = Mathf.Clamp(seat.DetailScroll, 0f, Math.Max(0f, height - r.height));
            Vector2 scroll = GUI.BeginScrollView(r, new Vector2(0f, seat.DetailScroll), new Rect(0f, 0f, width, height));
            try
            {
                DrawIcon(new Rect(4f, 3f, 54f, 54f), row);
                GUI.color = EquipmentSilkArt.Ink; GUI.Label(new Rect(72f, 0f, width - 76f, 65f), RowTitle(row), label);
                EquipmentSilkArt.Divider(new Rect(0f, 64f, width, 14f), .45f);
                GUI.Label(new Rect(0f, 84f, width, height - 84f), text, description);
            }
            finally { GUI.EndScrollView(); }
            // Keeps any scrolling done with the mouse inside the view.
            seat.DetailScroll = scroll.y;
        }

        private void DrawActions(EquipmentCardLayout layout, PlayerSlot p, EquipmentSeat seat)
        {
            // A seat message comes first, then the bench notice, then the seat's restriction.
            EquipmentRow row = seat.Current; GUI.color = EquipmentSilkArt.Muted; string status = seat.Message.Length > 0 ? seat.Message : seat.CanChange ? "Banco cercano · puedes equiparte." : seat.Restriction;
            LocalText.Label(R(layout.Status), status, small);
            GUI.color = Color.white; InputDevice device = seat.Input.Controller ? EquipmentPanelInput.DeviceFor(s, p) : InputDevice.Null;
            bool enabled = GUI.enabled; bool currentCrest = row != null && row.Kind == EquipmentRowKind.Crest && row.Equipped;
            // Locked rows and the crest already equipped can never be activated. In the Slots view
            // every other row can, except a Rest row, which also needs CanChange and a usable
            // bench; other views need CanChange.
            bool canActivate = row != null && !row.Locked && !currentCrest && (seat.View == EquipmentView.Slots ? row.Kind != EquipmentRowKind.Rest || seat.CanChange && s.Benches.CanUse(p) : seat.CanChange);
            GUI.enabled = enabled && canActivate;
            // The button label follows the same row kinds; a Ready row reads "Seguir" once the
            // seat is ready.
            string primary = currentCrest ? "Equipado" : seat.View != EquipmentView.Slots ? row != null && row.Kind == EquipmentRowKind.Empty ? "Retirar" : "Equipar" : row?.Kind == EquipmentRowKind.Rest ? "Reponer" : row?.Kind == EquipmentRowKind.Ready ? seat.Ready ? "Seguir" : "Preparado" : row?.Kind == EquipmentRowKind.CrestMenu ? "Cambiar blasón" : row?.Kind == EquipmentRowKind.Slot || row?.Kind == EquipmentRowKind.Extra ? "Cambiar herramienta" : "Elegir";
            if (EquipmentSilkArt.Button(R(layout.Action(0)), primary, button)) Apply(p, seat);
            GUI.enabled = enabled;
            // The details toggle resets the scroll to the top. It shows the dash binding outside
            // inventory mode.
            string detail = seat.Details ? "Ocultar" : !inventory && p.Actions != null ? Hint(p.Actions.Dash, device) + " · " + LocalText.T("Detalles") : "Detalles"; if (EquipmentSilkArt.Button(R(layout.Action(1)), detail, button)) { seat.Details = !seat.Details; seat.DetailScroll = 0f; }
            // Leaves picking, or closes details, and rebuilds the rows.
            if (EquipmentSilkArt.Button(R(layout.Action(2)), seat.Picking && !seat.Details ? "Ver ranuras" : "Volver", button)) { seat.Back(); seat.Refresh(s, p, Time.unscaledTime, layouts, true); }
            if (inventory && EquipmentSilkArt.Button(R(layout.Action(3)), "Blasón", button)) seat.ShowCrests(s, p, layouts, Time.unscaledTime);
            // Binding hints need an action set, so players without one get none.
            if (p.Actions == null) return; GUI.color = EquipmentSilkArt.Muted;
            string hint = Hint(p.Actions.Jump, device) + " · " + LocalText.T(seat.Picking ? "Equipar" : "Elegir") + "     " + Hint(p.Actions.Attack, device) + " · " + LocalText.T("Volver");
            if (inventory) hint += "     " + Hint(p.Actions.Dash, device) + " · " + LocalText.T("Cambiar blasón");
            MenuArt.LabelFitted(R(layout.Hint), hint, centered, 11, false); GUI.color = Color.white;
        }
        /// <summary>
        /// Rows with native text are shown as given; the others pass through the mod's translation.
        /// </summary>
        private static string RowTitle(EquipmentRow row) { return row.NativeText ? row.Title : LocalText.T(row.Title); }
        private static string RowDescription(EquipmentRow row) { return row.NativeText ? row.Description : LocalText.T(row.Description); }
        /// <summary>
        /// Formats the binding for the given device for display.
        /// </summary>
        private static string Hint(PlayerAction action, InputDevice device) { return LocalText.Binding(LocalControls.Hint(action, device, true)); }
    }
}
