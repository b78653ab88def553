/*
 * Builds and paints the local co-op party panel with immediate-mode GUI. Refresh runs at most
 * every 0.1 s of unscaled time and copies each slot's health, silk, tool and status data into a
 * cached View kept per player index. Draw and Preview act only on Repaint events and paint from
 * those cached views. An exception in either phase sets failed, turns the native HUD art off and
 * suppresses the party cards for 3 seconds. Draw also paints the inventory owner's control hint
 * and the exit-wait panel, and it paints these even while the cards are suppressed.
 */
using System;
using System.Collections.Generic;
using InControl;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Native;
using TeamCherry.Localization;
using UnityEngine;

namespace Cyrorix.Silksong.UI {
sealed class PartyHud {
    /// <summary>
    /// One cached view per slot index, kept across refreshes so old and new values can be compared
    /// to trigger hurt, heal and silk effects.
    /// </summary>
    private readonly View[] views = new View[8];
    private readonly LocalSession s;
    private readonly DisplayPresentation display;
    private readonly PartyGuidance guidance;
    /// <summary>
    /// Created lazily by Styles on first paint; inventoryLabel is created separately in
    /// DrawInventory.
    /// </summary>
    private GUIStyle name, small, tiny, inventoryLabel;
    /// <summary>
    /// next is the unscaled time before which Refresh skips its data pass; retryAt is when a failed
    /// state clears itself.
    /// </summary>
    private float next, retryAt;
    /// <summary>
    /// Built in Refresh and only painted in DrawInventory, so the shown hint can lag a binding
    /// change by up to one refresh interval.
    /// </summary>
    private string inventoryLine = "";
    private bool failed;

    internal PartyHud(LocalSession session, DisplayPresentation display) {
        s = session; this.display = display; guidance = new PartyGuidance(session);
        for (int i = 0; i < views.Length; i++) views[i] = new View();
    }

    /// <summary>
    /// Setting next to zero makes the following Refresh run its data pass at once instead of
    /// waiting out the throttle.
    /// </summary>
    internal void InvalidatePresentation() { display.ResetHud(); s.HudArt.InvalidatePresentation(); failed = false; next = 0f; }

    internal void Refresh() {
        try {
            // Guidance ticks before the failure and throttle checks, so it keeps running while the
            // panel is suppressed.
            guidance.Tick();
            if (failed && Time.unscaledTime >= retryAt) failed = false;
            s.HudArt.Tick();
            // Presentation is switched off here whenever Draw has stopped painting recently; Draw
            // switches it back on after each successful paint, so the two calls together keep the
            // native art in step with the panel.
            if (failed || !s.HudArt.Visible || !display.HudPaintedRecently(Time.frameCount)) s.HudArt.SetPresentation(false);
            // Throttle: the data pass below runs at most once per 0.1 s of unscaled time, and only
            // while the session is bound.
            if (!s.Bound || Time.unscaledTime < next) return;
            next = Time.unscaledTime + .1f;
            // Read once from the primary player's data and applied to every slot's silk state.
            bool broken = PlayerDataPartition.SharedSpoolBroken(s.Primary.Data);
            PlayerSlot owner = s.Inventory.Owner;
            if (owner != null) {
                // Both InputDevice.Null and a null device count as unbound for the hint lookup.
                bool deviceBound = owner.Actions.Device != InputDevice.Null && owner.Actions.Device != null;
                inventoryLine = LocalText.F("Inventario · {0} · {1}: confirmar · {2}: volver",
                    s.Settings.Name(owner.Index), LocalText.Binding(LocalControls.Hint(owner.Actions.Jump, deviceBound)), LocalText.Binding(LocalControls.Hint(owner.Actions.Attack, deviceBound)));
            }
            // Each slot has its own try, so one player's error is recorded without stopping the
            // others; ToolCount is zeroed so stale icons from the failed pass are not drawn.
            foreach (PlayerSlot p in s.Slots) {
                View v = views[p.Index];
                try { RefreshPlayer(p, v, broken); }
                catch (Exception ex) { v.ToolCount = 0; s.HudArt.LastError = "P" + (p.Index + 1) + " HUD: " + ex.GetBaseException().Message; }
            }
        } catch (Exception ex) {
            failed = true; retryAt = Time.unscaledTime + 3f;
            s.HudArt.LastError = "Party HUD: " + ex.GetBaseException().Message;
            s.HudArt.SetPresentation(false);
        }
    }

    private void RefreshPlayer(PlayerSlot p, View v, bool broken) {
        // Slots not requested keep their old text and numbers but lose status flags and silk
        // pulses, so a later rejoin starts without stale effects.
        if (!p.Requested) {
            v.Ready = v.Infested = v.Cold = false; v.ShardsUntil = 0f; v.SilkPulse.Reset();
            return;
        }
        v.Name = s.Settings.Name(p.Index);
        v.Ready = p.Ready;
        v.Infested = p.Ready && p.Hero && p.Hero.cState.isMaggoted;
        // The frost amount must exceed 0.035 when hasDoubleJump is set; otherwise any positive
        // amount marks the player cold.
        v.Cold = p.Ready && p.Hero && p.Data != null && PartyFrost.Amount(p) > (p.Data.hasDoubleJump ? .035f : 0f);
        // Snapshot of the previous pass, used for the hurt/heal flash, silk text and overflow
        // updates below.
        int oldCurrent = v.Current, oldBlue = v.Blue, oldMaximum = v.Maximum, oldSilk = v.SilkValue, oldSilkMax = v.SilkMax;
        v.Current = Math.Max(0, p.Data?.health ?? 0);
        v.Maximum = Math.Max(1, p.HealthMaximum);
        v.Blue = Math.Max(0, p.Data?.healthBlue ?? 0);
        v.Poison = p.Hero ? Math.Max(0, p.Hero.PoisonHealthCount) : 0;
        // Flashes trigger only when the same actor generation was seen before. Example: health 5
        // to 4 sets HurtUntil to now + 0.4; a new generation resets the timers instead, so a fresh
        // actor never flashes. A drop in either value wins over a rise in the other.
        if (v.Generation == p.Handle.Generation && p.Ready) {
            if (v.Current < oldCurrent || v.Blue < oldBlue) v.HurtUntil = Time.unscaledTime + .4f;
            else if (v.Current > oldCurrent || v.Blue > oldBlue) v.HealUntil = Time.unscaledTime + .35f;
        } else {
            v.Generation = p.Handle.Generation;
            v.HurtUntil = v.HealUntil = 0f;
        }
        // Rounded up, so 2.1 s remaining shows as 3.
        int rescueSeconds = (int)Math.Ceiling(p.Rescue.Remaining(Time.unscaledTime));
        bool outside = false;
        // Outside means strictly beyond the camera's view bounds; it is only tested for living
        // players when the camera returns bounds.
        if (p.Alive && s.Camera.TryView(out Vector2 viewMin, out Vector2 viewMax)) { Vector3 pos = p.Hero.transform.position; outside = pos.x < viewMin.x || pos.x > viewMax.x || pos.y < viewMin.y || pos.y > viewMax.y; }
        // The first matching condition wins. An error shows "Revisar F8" and a lost connection
        // "Sin conexión". A downed player shows the revival wait, the ground search or a recovery
        // countdown. Next come preparing, waiting at the exit, ground search, rescue ghost, off
        // camera and a rescue countdown. Otherwise the state is empty.
        Assign(ref v.State, p.Error.Length == 0 ? p.Connected ? p.Down ? s.Recovery.WaitingForRevival(p) ? "Espera un banco o curación sobrante" : s.Recovery.Manual && s.Recovery.Fatal(p) || p.Recovery.Seeking ? "Buscando suelo" : "Vuelve en " + (int)Math.Ceiling(p.Recovery.Remaining) + " s" : !p.Ready ? "Preparando" : p.WaitingForExit ? "En la salida" : s.Rescue.SeekingGround(p) ? "Buscando suelo" : s.Rescue.IsGhost(p) ? "En rescate" : outside ? "Fuera de cámara" : rescueSeconds > 0 ? "Rescate " + rescueSeconds + " s" : "" : "Sin conexión" : "Revisar F8");
        if (!s.Settings.EdgeMarkers.Value) {
            // With edge markers off, the off-screen warning overrides the state: a positive count
            // shows seconds, zero or less shows the ground search.
            int? warn = s.Rescue.OffscreenWarning(p);
            if (warn != null) Assign(ref v.State, warn > 0 ? LocalText.F("Rescate en {0} s", warn.Value) : "Buscando suelo");
        }
        bool fleaEliminated = s.FleaGames?.Eliminated(p) ?? false;
        // Elimination from the flea games overrides every other state text.
        if (fleaEliminated) Assign(ref v.State, "Eliminado");
        // Blocking decides whether DrawPlayer replaces the tool row with State. Off camera, ground
        // search and rescue countdown texts are not listed here, so they stay in State without
        // hiding the tools.
        v.Blocking = fleaEliminated || (!s.Settings.EdgeMarkers.Value && s.Rescue.OffscreenWarning(p) != null) || p.Error.Length > 0 || !p.Connected || p.Down || !p.Ready || p.WaitingForExit || s.Rescue.IsGhost(p);
        (ActorHandle shardHandle, float shardsUntil) = p.ToolShardNotice;
        // The notice applies only when it was raised for the current actor handle; a notice left
        // from an earlier handle is ignored.
        v.ShardsUntil = p.Ready && !p.Down && p.Connected && shardHandle == p.Handle ? shardsUntil : 0f;
        if (v.ShardsUntil > Time.unscaledTime && p.Data != null) Assign(ref v.ShardBalance, Math.Max(0, p.Data.ShellShards).ToString());
        // The silk, maximum and tool reads below need a ready player with data.
        if (!p.Ready || p.Data == null) return;
        // The reads below run inside the session context entered for this player and disposed at
        // the end of the block.
        using (s.Context.Enter(p, false)) {
            v.Maximum = Math.Max(1, p.Data.CurrentMaxHealth);
            p.SilkMaximum = p.Data.CurrentSilkMax;
            // When the shared spool is broken, the last argument is fixed at 9 instead of the
            // player's silkMax.
            SilkHudState silk = new SilkHudState(p.Data.silk, p.SilkMaximum, broken, p.Data.UnlockSilkFinalCutscene, p.Data.IsAnyCursed, SilkSpool.BindCost, broken ? 9 : p.Data.silkMax);
            v.SilkValue = silk.Value; v.SilkMax = silk.Maximum;
            // Pulses are keyed by handle generation together with the value, the maximum and the
            // time.
            v.SilkPulse.Observe(p.Handle.Generation, silk.Value, silk.Maximum, Time.unscaledTime);
            v.Broken = silk.Broken; v.Cursed = silk.Cursed; v.BindCost = silk.BindCost;
            v.BindLocked = silk.BindLocked; v.CanBind = silk.CanBind;
            v.EndingSilk = silk.EndingSilk;
            // Only the player at index 0 drives the mode of the native primary silk art.
            if (p.Index == 0) s.HudArt.RefreshPrimarySilk(silk.Mode);
            // The text, for example "7 / 9", is rebuilt only when a number changes or the text is
            // still empty, which avoids a new string on every pass.
            if (oldSilk != v.SilkValue || oldSilkMax != v.SilkMax || v.Silk.Length == 0) v.Silk = v.SilkValue + " / " + v.SilkMax;
            if (oldMaximum != v.Maximum || oldBlue != v.Blue) {
                // Widened to long before adding, then capped, so huge values cannot wrap. Example:
                // maximum 18 plus blue 5 gives 23, shown as "+3", because DrawPlayer draws at most
                // 20 masks.
                int total = (int)Math.Min((long)v.Maximum + v.Blue, int.MaxValue);
                v.Overflow = total > 20 ? "+" + (total - 20) : "";
            }
            // Equipment errors are isolated so the health and silk just read still reach the card.
            try { ReadTools(p, v, ToolItemManager.GetCrestByName(p.Data.CurrentCrestID)); }
            catch (Exception ex) { v.ToolCount = 0; s.HudArt.LastError = "P" + (p.Index + 1) + " HUD equipment: " + ex.GetBaseException().Message; }
        }
    }

    /// <summary>
    /// Keeps the existing reference when the contents are equal and stores the new string
    /// otherwise; the resulting text is the same either way.
    /// </summary>
    private static void Assign(ref string target, string value) => target = target != value ? value : target;

    /// <summary>
    /// Fills at most four icons, taken from unlocked crest slots of the Red or Skill type whose
    /// equipped tool name resolves to a tool.
    /// </summary>
    private void ReadTools(PlayerSlot p, View v, ToolCrest crest) {
        // Reset first, so entries past the new count in the fixed arrays are never drawn.
        v.ToolCount = 0;
        if (!crest || !s.Settings.HudTools.Value) return;
        List<ToolCrestsData.SlotData> slots = p.Data.ToolEquips.GetData(crest.name).Slots;
        if (slots == null) return;
        // Bounded by the crest's slot count, the saved slot list and the four-icon cap, whichever
        // ends first.
        for (int i = 0; i < crest.Slots.Length && i < slots.Count && v.ToolCount < 4; i++) {
            if (!PlayerEquipment.SlotUnlocked(p, crest, i) || string.IsNullOrEmpty(slots[i].EquippedTool)) continue;
            ToolItemType t = crest.Slots[i].Type;
            if (t != ToolItemType.Red && t != ToolItemType.Skill) continue;
            ToolItem tool = ToolItemManager.GetToolByName(slots[i].EquippedTool);
            if (!tool) continue;
            int slotIndex = v.ToolCount++;
            // Prefers the modified HUD sprite and falls back to the modified inventory sprite.
            Sprite source = tool.HudSpriteModified ? tool.HudSpriteModified : tool.InventorySpriteModified;
            v.Tools[slotIndex] = s.HudArt.Request(source);
            // Red tools show their remaining amount and grey out when empty and not usable when
            // empty. Skill tools show no amount and grey out while silk is below the skill cost.
            bool red = tool.Type != ToolItemType.Skill; int amount = red ? p.Data.GetToolData(tool.name).AmountLeft : 0;
            v.Empty[slotIndex] = red ? tool.IsEmpty && !tool.UsableWhenEmpty : p.Data.silk < p.Data.SilkSkillCost;
            Assign(ref v.Amounts[slotIndex], red ? amount.ToString() : "");
        }
    }

    /// <summary>
    /// The styles are created once, but the font is reassigned on every call so a change to
    /// MenuArt.Font is picked up.
    /// </summary>
    private void Styles() {
        if (name == null) name = MenuArt.LabelStyle(15, TextAnchor.MiddleCenter);
        if (small == null) small = MenuArt.LabelStyle(12, TextAnchor.MiddleCenter);
        if (tiny == null) tiny = MenuArt.LabelStyle(11, TextAnchor.MiddleCenter);
        name.wordWrap = false; name.clipping = TextClipping.Clip;
        Font font = MenuArt.Font; name.font = small.font = tiny.font = font;
    }

    /// <summary>
    /// Paints one player's card centred in any rect, for example a settings preview. The matrix and
    /// colour are restored in finally, even on the early return.
    /// </summary>
    internal void Preview(Rect rect, int player) {
        if (Event.current.type != EventType.Repaint || player < 0 || player >= views.Length) return;
        Styles();
        MenuArt.Solid(rect, new Color(.018f, .026f, .036f, .9f));
        Matrix4x4 matrix = GUI.matrix; Color color = GUI.color;
        try {
            View v = views[player];
            if (!s.Bound || !v.Ready) { GUI.color = MenuArt.Muted; LocalText.Label(new Rect(rect.x + 20, rect.y + 20, rect.width - 40, rect.height - 40), "La vista previa mostrará los recursos y el equipo de esta Hornet cuando esté en partida.", name); return; }
            float requested = s.Settings.HudScale.Value; if (float.IsNaN(requested) || float.IsInfinity(requested)) requested = 1f;
            // The HUD scale setting is clamped to 0.7–1.4 and then limited to fit the 236×118 card
            // with margins. Example: a 400×150 rect at setting 1.2 gives min(1.2, 376/236 ≈ 1.59,
            // 136/118 ≈ 1.15) ≈ 1.15.
            float scale = Mathf.Min(Mathf.Clamp(requested, .7f, 1.4f), Mathf.Min((rect.width - 24) / 236f, (rect.height - 14) / 118f));
            // Scaling about the rect centre keeps the centred card centred at any scale.
            GUIUtility.ScaleAroundPivot(Vector2.one * scale, rect.center);
            DrawPlayer(v, new Rect(rect.center.x - 118, rect.center.y - 59, 236, 118), PlayerSlot.Colors[player]);
        } finally { GUI.matrix = matrix; GUI.color = color; }
    }

    internal void Draw() {
        // The order below matters for layering: guidance, inventory hint, exit panel, then the
        // party cards on top.
        if (!display.Drawable || Event.current.type != EventType.Repaint) return;
        Matrix4x4 matrix = GUI.matrix; Color color = GUI.color;
        try {
            guidance.Draw();
            if (!s.PanelOpen && s.Inventory.NativePaneVisible) {
                PlayerSlot owner = s.Inventory.Owner;
                if (owner != null) DrawInventory(owner);
            }
            if (s.PresentationAllowed && !s.PanelOpen && (s.Transitions.Pending || s.Transitions.ShowExitRetry)) DrawExit();
            if (failed || !s.HudArt.Visible) return;
            int requested = 0;
            foreach (PlayerSlot p in s.Slots) if (p.Requested) requested++;
            // The final argument is passed as 1.
            HudLayout layout = HudLayout.Fit(Screen.width, Screen.height, requested, s.Settings.HudScale.Value, s.Settings.HudAnchor.Value, 1);
            // The cards are hidden, and the native art turned off, unless at least two players are
            // requested and player one's view is ready.
            if (layout.Scale <= 0 || requested < 2 || !views[0].Ready) { s.HudArt.SetPresentation(false); return; }
            // The matrix is replaced, not multiplied, so layout positions and the 236×118 card
            // size are in scaled units.
            Styles(); GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * (float)layout.Scale);
            int row = 0;
            // Rows follow the order of requested slots, so gaps in slot indices leave no empty
            // rows.
            foreach (PlayerSlot p in s.Slots) if (p.Requested) {
                DrawPlayer(views[p.Index], new Rect((float)layout.X(row), (float)layout.Y(row), 236, 118), PlayerSlot.Colors[p.Index]); row++;
            }
            // Records the painted frame; Refresh checks it through HudPaintedRecently to turn the
            // art off when painting stops.
            display.HudPainted(Time.frameCount);
            s.HudArt.SetPresentation(true);
        } catch (Exception ex) {
            failed = true; retryAt = Time.unscaledTime + 3f;
            display.ResetHud(); s.HudArt.LastError = "Party HUD drawing: " + ex.GetBaseException().Message;
            s.HudArt.SetPresentation(false);
        } finally { GUI.matrix = matrix; GUI.color = color; }
    }

    /// <summary>
    /// Lays out one 236×118 card: name row, masks, silk bar and, below it, either the tools or the
    /// blocking state text.
    /// </summary>
    private void DrawPlayer(View v, Rect r, Color accent) {
        Color paper = MenuArt.Paper, dull = new Color(.43f, .49f, .57f), cold = new Color(0.45f, 0.76f, 1f);
        // The name is inset 68 on both sides while the shard notice shows, which keeps it centred
        // and clear of the shard icon near the right edge.
        float shardInset = v.ShardsUntil > Time.unscaledTime ? 68f : 8f;
        GUI.color = v.Cold ? Color.Lerp(accent, cold, .70f) : accent;
        MenuArt.LabelFitted(new Rect(r.x + shardInset, r.y, r.width - shardInset * 2, 18), v.Name, name, 11, false);
        if (!v.Ready) {
            GUI.color = MenuArt.Muted; LocalText.Label(new Rect(r.x + 8, r.y + 36, r.width - 16, 38), v.State.Length > 0 ? v.State : "Preparando", small);
            return;
        }
        DrawShardNotice(v, r);
        bool hurt = Time.unscaledTime < v.HurtUntil, heal = Time.unscaledTime < v.HealUntil;
        // At most 20 masks are drawn, and blue masks fill only the space normal masks leave.
        // Example: maximum 12 and blue 10 draw 12 normal and 8 blue; the overflow label shows the
        // other 2.
        int normalMax = Math.Min(20, v.Maximum), normalBlue = Math.Min(20 - normalMax, v.Blue);
        int total = normalMax + normalBlue;
        int columns = HudLayout.MaskColumns(normalMax, normalBlue);
        for (int i = 0; i < total; i++) {
            bool blue = i >= normalMax;
            bool full = blue || i < v.Current;
            // Poisoned masks are the first Poison blue masks; normal masks below Current are full,
            // the rest dull.
            Color c = blue ? i - normalMax < v.Poison ? new Color(.77f, .51f, .91f) : cold : full ? paper : dull;
            if (hurt && full) c = Color.Lerp(c, new Color(1f, .43f, .45f), .52f);
            if (heal && full) c = Color.Lerp(c, new Color(.65f, 1f, .83f), .40f);
            // When masks wrap, rows are 20 apart, masks shrink to 18 high and start higher; a
            // short last row is centred by its own count.
            int wrappedRow = i / columns;
            float rowX = (float)HudLayout.CenteredRow(Math.Min(columns, total - wrappedRow * columns), 22, 23, r.width);
            Rect rect = new Rect(r.x + rowX + (i % columns) * 22f, r.y + (total > columns ? 19 : 29) + wrappedRow * 20, 23, total > columns ? 18 : 22);
            var art = blue ? s.HudArt.Blue : full ? s.HudArt.Full : s.HudArt.Empty;
            // Ending-silk masks get a pale halo band behind them and a whitened colour.
            if (v.EndingSilk && full) {
                Rect band = new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f);
                Color bandColor = new Color(1f, .98f, .92f, .38f);
                if (!MenuArt.NativeIcon(band, art, bandColor)) MenuArt.HudGlyph(band, blue ? 2 : 0, bandColor);
                c = Color.Lerp(c, Color.white, .58f);
            }
            // NativeIcon returns false when no native sprite is available; the fallback glyph
            // indices are 0 for full, 1 for empty and 2 for blue.
            if (!MenuArt.NativeIcon(rect, art, c)) MenuArt.HudGlyph(rect, blue ? 2 : full ? 0 : 1, c);
        }
        if (v.Overflow.Length > 0) { GUI.color = cold; LocalText.Label(new Rect(r.x + 207f, r.y + 42, 29, 17), v.Overflow, tiny); }
        DrawSilk(v, r, paper, accent, dull);
        if (v.Blocking) {
            GUI.color = accent; LocalText.Label(new Rect(r.x + 8, r.y + 94, r.width - 16, 22), v.State, small);
        } else if (s.Settings.HudTools.Value) {
            // Each tool cell is 24 wide, or 40 with an amount, with gaps of 8. Example: two tools,
            // one with an amount, give 40 + 24 + 8 = 72, centred on the card.
            float width = Mathf.Max(0, v.ToolCount - 1) * 8f; for (int i = 0; i < v.ToolCount; ++i) width += v.Amounts[i].Length > 0 ? 40f : 24f;
            float x = r.center.x - width * .5f;
            for (int i = 0; i < v.ToolCount; ++i) {
                Rect slot = new Rect(x, r.y + 94, 24, 22); var art = v.Tools[i];
                Color c = v.Empty[i] ? new Color(.4f, .42f, .47f) : paper;
                if (!MenuArt.NativeIcon(slot, art, c)) MenuArt.HudGlyph(new Rect(slot.x + 4, slot.y + 4, 16, 16), 7, c);
                GUI.color = c; if (v.Amounts[i].Length > 0) MenuArt.LabelFitted(new Rect(slot.x + 21, slot.y + 3, 19, 19), v.Amounts[i], tiny, 11, true);
                x += (v.Amounts[i].Length > 0 ? 40 : 24) + 8;
            }
        }
    }

    /// <summary>
    /// The silk bar spans 172 units starting 32 in from the card edge, divided into columns with
    /// glyphs at most 12 wide.
    /// </summary>
    private void DrawSilk(View v, Rect r, Color paper, Color accent, Color muted) {
        Color incoming = new Color(.79f, .79f, .77f);
        // Colour priority: infested, cursed, broken, then bindable; the last case is tinted
        // slightly toward the player's accent.
        Color active = v.Infested ? new Color(.84f, .77f, .29f) : v.Cursed ? new Color(.73f, .55f, .88f) : v.Broken ? new Color(.72f, .38f, .49f) : v.CanBind ? incoming : Color.Lerp(incoming, accent, .16f);
        int columns = HudLayout.SilkColumns(v.SilkMax); float cell = 172f / columns, glyph = Mathf.Min(12f, cell - 1f);
        Color baseEnd = v.EndingSilk ? Color.white : muted;
        if (v.EndingSilk) {
            Color holo = new Color(1f, .95f, .84f, .34f);
            // The ending-silk halo end caps sit 6 out, just beyond the regular caps drawn at 5.
            DrawSilkEnd(r.x + 32 - 6f, r.y + 68, 1, holo); DrawSilkEnd(r.x + 32 + 172 + 6f, r.y + 68, -1, holo);
            active = Color.white;
        }
        DrawSilkEnd(r.x + 32 - 5f, r.y + 68, 1, baseEnd); DrawSilkEnd(r.x + 32 + 172 + 5f, r.y + 68, -1, baseEnd);
        double filled = HudLayout.Ratio(v.SilkValue, v.SilkMax);
        float now = Time.unscaledTime;
        Color inactive = new Color(muted.r, muted.g, muted.b, .38f);
        Color latest = v.EndingSilk ? Color.white : Color.Lerp(Color.Lerp(incoming, accent, .28f), paper, .32f);
        for (int i = 0; i < columns; i++) {
            Rect rect = new Rect(r.x + 32 + i * cell + (cell - glyph) * .5f, r.y + 60, glyph, 16);
            // Each column fills by how far the ratio reaches into it, so the last cell can be
            // partly lit. Example: ratio 0.5 with 9 columns gives cells 0–3 full, cell 4 at half
            // and the rest empty.
            float firstNumberedSilk = Mathf.Clamp01((float)(filled * columns - i));
            float acquired = v.SilkPulse.Brightness(i, now);
            MenuArt.HudGlyph(rect, 7, inactive);
            // A recent gain can brighten a cell beyond its fill, up to 0.9; a cell with nothing to
            // show keeps only its inactive glyph.
            float displayed = Mathf.Max(firstNumberedSilk, acquired * .9f);
            if (displayed <= 0f) continue;
            if (v.EndingSilk) MenuArt.HudGlyph(new Rect(rect.x - 1f, rect.y - 2f, rect.width + 2f, rect.height + 4f), 7, new Color(1f, .96f, .86f, .42f * displayed));
            Color shape = Color.Lerp(active, latest, acquired); shape.a = displayed;
            MenuArt.HudGlyph(rect, 7, shape);
        }
        if (!v.BindLocked) {
            // Marks the bind cost as a position along the bar; the marker is drawn bright when
            // binding is possible and dim otherwise.
            float threshold = (float)HudLayout.SilkThreshold(v.BindCost, v.SilkMax);
            MenuArt.Solid(new Rect(r.x + 32 + threshold * 172f - .5f, r.y + 61, 1, 13), v.CanBind ? incoming : new Color(.53f, .58f, .63f, .55f));
        }
        GUI.color = MenuArt.Muted;
        // Label priority: infestation, cold, numbers, then the locked-heal text; with nothing to
        // show, the line stays empty.
        if (v.Infested) { GUI.color = active; LocalText.Label(new Rect(r.x + 16, r.y + 77, r.width - 32, 15), s.Settings.HudNumbers.Value ? LocalText.F("Infestación · {0}", v.Silk) : "Infestación", tiny); }
        else if (v.Cold) { GUI.color = new Color(0.45f, 0.76f, 1f); LocalText.Label(new Rect(r.x + 16, r.y + 77, r.width - 32, 15), s.Settings.HudNumbers.Value ? LocalText.F("Frío · {0}", v.Silk) : "Frío", tiny); }
        else if (s.Settings.HudNumbers.Value) LocalText.Label(new Rect(r.x + 16, r.y + 77, r.width - 32, 15), v.Silk, tiny);
        else if (v.BindLocked) { GUI.color = active; LocalText.Label(new Rect(r.x + 16, r.y + 77, r.width - 32, 15), "Sin curación", tiny); }
    }

    private void DrawShardNotice(View v, Rect r) {
        // The notice fades out over its last 0.35 s. Example: 0.175 s left gives alpha 0.5.
        float strength = Mathf.Clamp01((v.ShardsUntil - Time.unscaledTime) / 0.35f);
        if (strength <= 0f) return;
        Color color = new Color(.78f, .81f, .82f, strength);
        Rect icon = new Rect(r.xMax - 64f, r.y + 2f, 15f, 14f);
        if (!MenuArt.NativeIcon(icon, s.HudArt.Shard, color)) MenuArt.HudGlyph(icon, 7, color);
        GUI.color = color; MenuArt.LabelFitted(new Rect(icon.xMax + 2f, r.y, r.xMax - icon.xMax - 5f, 18), v.ShardBalance, tiny, 11, false);
    }

    /// <summary>
    /// Draws a small diamond with a tail toward the bar: a positive inward value puts the tail on
    /// the right, otherwise on the left, at 70% of the given alpha.
    /// </summary>
    private static void DrawSilkEnd(float x, float y, int inward, Color color) {
        Color tone = new Color(color.r, color.g, color.b, color.a * .70f);
        MenuArt.Solid(new Rect(inward > 0 ? x + 1f : x - 6f, y - .55f, 5, 1.1f), tone);
        MenuArt.Solid(new Rect(x - 3, y - 1, 6, 2), tone); MenuArt.Solid(new Rect(x - 2, y - 2, 4, 1), tone);
        MenuArt.Solid(new Rect(x - 2, y + 1, 4, 1), tone); MenuArt.Solid(new Rect(x - 1, y - 3, 2, 1), tone);
        MenuArt.Solid(new Rect(x - 1, y + 2, 2, 1), tone);
    }

    private void DrawExit() {
        if (Event.current.type != EventType.Repaint) return;
        Styles(); Color color = GUI.color; Matrix4x4 matrix = GUI.matrix;
        // Counts only players who can withdraw and have a binding other than "—"; the same filter
        // drives the rows below.
        int hints = 0; foreach (PlayerSlot p in s.Slots) if (s.Transitions.CanWithdraw(p) && s.Rescue.BindingHint(p) != "—") hints++;
        // Scaled from a 1280×720 reference. The panel sits at the right edge, at the top when
        // HudAnchor is 1 and at the bottom otherwise.
        float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 720f); if (scale <= 0f) return;
        int columns = ExitHintColumns(hints); float hintWidth = Mathf.Max(222, columns * 116 + 16);
        // Example: 5 hints give 3 columns, a width of max(222, 3·116 + 16) = 364 and a height of
        // 112, since two rows are needed.
        float hintHeight = hints == 0 ? 70 : hints == 1 ? 80 : hints > columns ? 112 : 94;
        float x = Screen.width / scale - hintWidth - 23, y = s.Settings.HudAnchor.Value == 1 ? 24 : (Screen.height / scale - hintHeight - 28);
        try {
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
            MenuArt.HudGlyph(new Rect(x - 8, y - 5, hintWidth + 16, hintHeight + 10), 9, new Color(1, 1, 1, .65f));
            MenuArt.Prepare();
            MenuArt.Ornament(new Rect(x + 23, y, hintWidth - 46f, 24)); GUI.color = MenuArt.Paper;
            string header = !s.Transitions.Pending ? "SALIDA LIBERADA" : s.Transitions.WaitBlocked ? "SALIDA EN PAUSA" : LocalText.F("ESPERANDO · {0} / {1}", s.Transitions.Waiting, s.Transitions.Participants);
            LocalText.Label(new Rect(x, y + 22, hintWidth, 24), header, small);
            if (s.Transitions.Pending) {
                Rect gauge = new Rect(x + 28f, y + 53, hintWidth - 56f, 2); MenuArt.Solid(gauge, new Color(.53f, .57f, .61f, .55f));
                // The gauge width is scaled by Progress after the dim track is drawn, so the
                // bright part overlays it from the left.
                gauge.width *= s.Transitions.Progress; MenuArt.Solid(gauge, MenuArt.Paper);
                if (hints > 1) LocalText.Label(new Rect(x, y + 56, hintWidth, 18), "Volver a la sala", small);
                int row = 0;
                foreach (PlayerSlot p in s.Slots) if (s.Transitions.CanWithdraw(p)) {
                    string binding = s.Rescue.BindingHint(p); if (binding == "—") continue;
                    string label = LocalText.Binding(binding); string withdrawLabel = s.Settings.Name(p.Index);
                    if (hints == 1) MenuArt.LabelFitted(new Rect(x, y + 56, hintWidth, 20), LocalText.F("{0} · Volver a la sala [{1}]", withdrawLabel, label), small, 11, false);
                    else {
                        float cellWidth = (hintWidth - 16f) / columns; Rect cell = new Rect(x + 8 + cellWidth * (row % columns), y + 73 + 18 * (row / columns), cellWidth, 18);
                        // A name too wide for its cell falls back to the player number, for
                        // example "P3 [label]".
                        string fitted = withdrawLabel + " [" + label + "]"; if (small.CalcSize(new GUIContent(fitted)).x > cellWidth) fitted = "P" + (p.Index + 1) + " [" + label + "]";
                        MenuArt.LabelFitted(cell, fitted, small, 10, false);
                    }
                    // Counts only drawn hints, so skipped players leave no gaps in the grid.
                    row++;
                }
            } else LocalText.Label(new Rect(x, y + 43, hintWidth, 21), "Vuelve a intentar la salida", small);
        } finally { GUI.color = color; GUI.matrix = matrix; }
    }

    /// <summary>
    /// 0–1 hints give one column, 2–4 give two, 5–6 give three and 7–8 give four, so the grid never
    /// needs more than two rows.
    /// </summary>
    internal static int ExitHintColumns(int hints) => Math.Max(hints >= 2 ? 2 : 1, (hints + 1) / 2);

    private void DrawInventory(PlayerSlot p) {
        if (inventoryLabel == null) inventoryLabel = MenuArt.LabelStyle(14, TextAnchor.MiddleCenter);
        Color color = GUI.color;
        // The banner is at most 640 wide, keeps 16 of margin on each side on narrow screens and is
        // tinted with the owner's colour.
        float width = Mathf.Min(640, Screen.width - 32), x = (Screen.width - width) * .5f;
        try {
            MenuArt.Solid(new Rect(x, 12, width, 32), new Color(.012f, .019f, .026f, .88f));
            GUI.color = PlayerSlot.Colors[p.Index];
            LocalText.Label(new Rect(x + 8, 15, width - 16, 26), inventoryLine, inventoryLabel);
        } finally { GUI.color = color; }
    }
    /// <summary>
    /// Per-player cache filled by Refresh and read by the drawing code; strings start empty so the
    /// length checks never meet null, and the four-entry arrays match the ReadTools cap.
    /// </summary>
    private sealed class View {
        internal string Name = "", Silk = "", State = "", Overflow = "", ShardBalance = "";
        internal int Current, Maximum, Blue, Poison, SilkValue, SilkMax, ToolCount;
        internal long Generation;
        internal bool Ready, Broken, Cursed, Infested, Cold, Blocking, CanBind, BindLocked;
        internal bool EndingSilk;
        internal float HurtUntil, HealUntil, BindCost, ShardsUntil;
        internal readonly SilkHudPulse SilkPulse = new SilkHudPulse();
        internal readonly NativeHudArt.Image[] Tools = new NativeHudArt.Image[4];
        internal readonly string[] Amounts = { "", "", "", "" };
        internal readonly bool[] Empty = new bool[4];
    }
}

}
