/*
 * Immediate-mode settings panel for the co-op session. Draw runs on every GUI event and Tick once
 * per frame. All view state lives in fields on the panel: current tab, selected seat, the binding
 * draft, equipment inspection, modal dialogs and the debug room picker. Moves between pages and
 * players go through Navigate, so a dirty binding draft opens the pending-changes dialog before
 * the move runs. Back unwinds the innermost open state one level per call, and Closed resets
 * everything when the panel hides. While the group equipment board is active, it takes over both
 * Draw and Tick.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using InControl;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Diagnostics;
using Cyrorix.Silksong.Native;
using UnityEngine;

namespace Cyrorix.Silksong.UI
{
    /// <summary>Exposición local directa del grupo y equipos de herramientas.</summary>
    internal sealed class PartyPanel : IDisposable
    {
        /// <summary>
        /// Tab titles indexed by tab number. The same index is stored in tab, matched by the page
        /// switch in DrawStandardPage and used by the sidebar, so reordering entries changes which
        /// page each number opens. ReportsTab is 6 and RemotePlayTab is 8.
        /// </summary>
        private static readonly string[] Tabs =
        {
            "Resumen", "Controles", "Equipo", "Cámara", "Interfaz", "Ajustes", "Informes", "Aspecto",
            "Jugar a distancia",
        };
        /// <summary>
        /// Labels for the eight palette buttons in Appearance. Entry i labels
        /// LocalSettings.Palette[i], so both must keep the same order and hold at least eight
        /// entries.
        /// </summary>
        private static readonly string[] ColorNames =
        {
            "Marfil", "Azul", "Rosa", "Verde", "Violeta", "Dorado", "Turquesa", "Ámbar",
        };
        /// <summary>
        /// Order in which DrawControls lays out action indices. The first half fills the left
        /// column from top to bottom and the rest fill the right column. Every value is used to
        /// index the actions array, so each must exist in it.
        /// </summary>
        private static readonly int[] ControlOrder =
        {
            2, 3, 4, 5, 6, 7, 0, 1, 9, 10, 8, 11, 12, 13, 14, 15, 16, 17,
        };
        /// <summary>
        /// Abilities offered as per-player toggles on the test tools page, paired with their
        /// labels. The enum value also forms each toggle's navigation id.
        /// </summary>
        private static readonly (TestAbility, string)[] TestAbilities =
        {
            (TestAbility.Dash, "Impulso"), (TestAbility.WallJump, "Salto de pared"),
            (TestAbility.DoubleJump, "Doble salto"), (TestAbility.Harpoon, "Arpón"),
            (TestAbility.SuperJump, "Salto de seda"), (TestAbility.Glide, "Planeo"),
        };
        /// <summary>
        /// Chooses which color Appearance edits: true for the cloth tint, false for the HUD and
        /// name color.
        /// </summary>
        private bool editCloth = true;
        /// <summary>
        /// Seat whose color the hex text field was last loaded for; -1 forces a reload from
        /// settings on the next Appearance pass. Together with hexCloth, this keeps typed but
        /// unapplied text from being overwritten every frame.
        /// </summary>
        private int hexFor = -1;
        private bool hexCloth;
        /// <summary>
        /// Text currently in the hex field, which may differ from the stored color until Aplicar
        /// color parses it.
        /// </summary>
        private string hex = "";
        private string hexError = "";
        private readonly LocalSession s;
        /// <summary>
        /// Owner callbacks: close hides the panel, capture and liveCapture start diagnostic
        /// captures, and folder opens the report folder.
        /// </summary>
        private readonly Action close, capture, folder, liveCapture;
        /// <summary>
        /// saveLogs returns a status string shown under the save button. diagnostic(false) gives
        /// the short summary and diagnostic(true) the detailed text for the advanced section.
        /// </summary>
        private readonly Func<string> saveLogs;
        private readonly Func<bool, string> diagnostic;
        /// <summary>
        /// Opens the game's own binding screens for P1, with true for the controller screen. When
        /// it is null, those two lobby buttons are not drawn.
        /// </summary>
        private readonly Action<bool> nativeControls;
        /// <summary>
        /// Built lazily by Styles, because they are derived from the skin that is only set inside a
        /// GUI pass.
        /// </summary>
        private GUIStyle title, text, muted, subtitle, button, small, icon, slotName, slotState;
        /// <summary>
        /// tab indexes Tabs. selected is the seat shown on personal pages and starts at 1, so the
        /// panel opens on the first guest seat.
        /// </summary>
        private int tab = 0, selected = 1;
        private ToolCrest[] crests = Array.Empty<ToolCrest>();
        private ToolItem[] tools = Array.Empty<ToolItem>();
        private PlayerEquipment.ExtraSlot[] extras = Array.Empty<PlayerEquipment.ExtraSlot>();
        /// <summary>
        /// At most one of these is set at a time. Either being non-null switches the Equipment page
        /// to its detail view.
        /// </summary>
        private ToolItem inspectedTool; private ToolCrest inspectedCrest;
        /// <summary>
        /// equipmentCrest and equipmentActor record which player and crest the loaded lists belong
        /// to. equipmentReturnId names the card that focus goes back to after the detail view.
        /// </summary>
        private string equipmentCrest = "", equipmentQuery = "", equipmentReturnId = "";
        /// <summary>
        /// Cache for the detail description: the plain text is recomputed only when the raw text
        /// changes.
        /// </summary>
        private string descriptionRaw = "", descriptionPlain = "";
        /// <summary>
        /// equipmentScroll keeps the list's scroll position while the detail view scrolls from
        /// zero.
        /// </summary>
        private ActorHandle equipmentActor; private Vector2 equipmentScroll;
        private int equipmentPage;
        private readonly PartyEquipmentBoard equipmentBoard;
        /// <summary>
        /// Cache for ToolCatalog's filtered list. The filter reruns only when the source array
        /// reference, the query or the slot type differs from these keys. A null filteredSource
        /// forces a rebuild.
        /// </summary>
        private ToolItem[] filteredSource = null, filteredTools = Array.Empty<ToolItem>();
        private string filteredQuery = "";
        private ToolItemType filteredKind;
        private int interfacePage = 0;
        private static readonly string[] InterfaceNames = { "HUD", "Jugadores", "Avisos y sonido" };
        private Vector2 scroll;
        /// <summary>
        /// Slot chosen for the tool catalog, or -1 for none. It indexes extras when extraChoice is
        /// set, and the current crest's slots otherwise.
        /// </summary>
        private int choice = -1;
        private bool extraChoice;
        /// <summary>
        /// Name being typed for nicknameFor. Setting nicknameFor to -1 reloads the stored name on
        /// the next pass.
        /// </summary>
        private string nickname = "";
        private int nicknameFor = -1;
        /// <summary>
        /// Whether the controls page edits a pad profile (true) or a keyboard profile. It also
        /// tells DrawRoster and JoinOptions how to open a seat.
        /// </summary>
        private bool controllerMode;
        /// <summary>
        /// Binding draft for the selected seat. Controls creates it lazily, and DisposeEditor drops
        /// it on any page, player or mode change.
        /// </summary>
        private BindingEditor editor;
        /// <summary>
        /// navigation guards moves while the draft is dirty and drives the pending-changes dialog.
        /// nav handles keyboard and pad focus across controls that are identified by string ids.
        /// </summary>
        private readonly DraftNavigation navigation = new DraftNavigation();
        private readonly PanelNavigation nav = new PanelNavigation();
        /// <summary>
        /// Error from applying or discarding inside the pending-changes dialog. It is shown there
        /// in place of the editor status.
        /// </summary>
        private string draftError = "";
        private const int RemotePlayTab = 8;
        private readonly PartyHud hud;
        /// <summary>
        /// Tab to return to when leaving the remote play page, recorded by OpenTab on entry.
        /// </summary>
        private int remotePlayReturnTab;
        private string remotePlayStatus = "";
        /// <summary>
        /// Unscaled-time deadline for the current reconnection listen. reconnectSeat is -1 when
        /// nothing is listening.
        /// </summary>
        private float reconnectUntil;
        private int reconnectSeat = -1;
        /// <summary>
        /// Pads seen in a neutral state since listening began. Only these can be picked, so a
        /// button already held when listening starts does not select its pad.
        /// </summary>
        private readonly HashSet<InputDevice> releasedPads = new HashSet<InputDevice>();
        internal const string IssuesUrl =
            "https://github.com/example-owner/Silksong-Cyrorix/issues";
        private string reportStatus = "";
        /// <summary>
        /// Action the modal confirmation will run when confirmed: open the issue tracker, enable
        /// debug mode, or arm the act three test.
        /// </summary>
        private enum ReportConfirmation { None, Browser, Debug, ActThree }
        private ReportConfirmation reportConfirmation = ReportConfirmation.None;
        private const int ReportsTab = 6;
        private const string DebugHelp = "Muestra el cursor durante la partida. F9 lleva a todo el grupo al puntero y F10 abre el selector de salas.";
        private static readonly string[] DifficultyNames = { "Fácil", "Normal", "Difícil", "Experto" };
        /// <summary>
        /// While true, the panel content is disabled and DrawReportConfirmation paints the modal
        /// over it.
        /// </summary>
        private bool ReportConfirmationPending =>
            reportConfirmation != ReportConfirmation.None;
        /// <summary>
        /// testPage shows the test tools subpage of Reports. testTravel replaces the page with the
        /// room picker. shortcutTravel marks a picker opened through the shortcut, which closes the
        /// panel when left. testProbeOnArrival is the picker's probe toggle.
        /// </summary>
        private bool testPage, testTravel, shortcutTravel, testProbeOnArrival;
        /// <summary>
        /// testSeat is the player whose test abilities are shown. testReturnTab is the tab restored
        /// by Closed after shortcut travel.
        /// </summary>
        private int testSeat, testReturnTab;
        /// <summary>
        /// Zone filter of the room picker; null means every zone.
        /// </summary>
        private GlobalEnums.MapZone? testZone;
        private DebugRoomCatalog.Room testRoom;
        private const int RoomsPerPage = 20;
        private int testRoomPage;
        private string testSearch = "";

        /// <summary>
        /// Stores the owner's callbacks without invoking any of them. The board's close callback
        /// resets focus navigation and then prefers the group equipment button, so focus lands back
        /// where the board was opened.
        /// </summary>
        internal PartyPanel(LocalSession s, Action close, Action capture, Action folder, Func<string> saveLogs, Func<bool, string> diagnostic, PartyHud hud, Action<bool> nativeControls = null, Action liveCapture = null)
        {
            this.liveCapture = liveCapture;
            this.nativeControls = nativeControls; this.s = s; this.close = close; this.capture = capture; this.folder = folder;
            this.saveLogs = saveLogs; this.diagnostic = diagnostic; this.hud = hud;
            equipmentBoard = new PartyEquipmentBoard(s, () => { nav.Closed(); nav.Prefer("equipment:group"); });
        }

        /// <summary>
        /// Creates the styles once, while title is still null. It then reassigns MenuArt.Font to
        /// all nine styles on every call, so a change of that font reaches the existing styles
        /// without rebuilding them. Draw calls it after switching GUI.skin to MenuArt.Skin.
        /// </summary>
        private void Styles()
        {
            if (title == null)
            {
                title = MenuArt.LabelStyle(32, TextAnchor.MiddleCenter);
                text = MenuArt.LabelStyle(18, TextAnchor.MiddleLeft);
                muted = MenuArt.LabelStyle(14, TextAnchor.MiddleLeft);
                muted.normal.textColor = MenuArt.Muted;
                subtitle = MenuArt.LabelStyle(14, TextAnchor.MiddleCenter);
                subtitle.normal.textColor = MenuArt.Muted;
                button = MenuArt.ButtonStyle(GUI.skin.button);
                // small copies button at a smaller size, and icon copies small with no padding, so
                // the × cells share the button look.
                small = new GUIStyle(button) { fontSize = 15, fixedHeight = 36f };
                icon = new GUIStyle(small) { padding = new RectOffset(), fixedHeight = 28f };
                slotName = MenuArt.LabelStyle(18, TextAnchor.MiddleLeft);
                slotState = MenuArt.LabelStyle(12, TextAnchor.MiddleLeft);
                slotState.normal.textColor = MenuArt.Muted;
            }
            Font font = MenuArt.Font;
            title.font = text.font = muted.font = subtitle.font = button.font =
                small.font = icon.font = slotName.font = slotState.font = font;
        }

        /// <summary>
        /// Runs a GUI action and turns an exception into a report entry plus a user-facing status.
        /// ExitGUIException is left to propagate because Unity uses it to end the current GUI pass.
        /// Many handlers call GUIUtility.ExitGUI inside Safe and rely on that.
        /// </summary>
        private void Safe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e) when (!(e is ExitGUIException))
            {
                s.ReportFlow("menu", e.Message, 0);
                s.Status = LocalText.UserError(e.Message, "Error del mod. Consulta el informe para ver los detalles.");
            }
        }

        /// <summary>
        /// Drops all equipment view state and then reloads the crest, tool and extra-slot lists.
        /// Reading happens inside the game context of the selected seat when it is ready, and of
        /// the primary player otherwise, because the lists depend on whose data is active. While
        /// the session is unbound nothing is read, and the arrays keep their previous contents.
        /// Errors go through Safe.
        /// </summary>
        private void Catalog()
        {
            ResetEquipment();
            Safe(() =>
            {
                if (!s.Bound)
                {
                    return;
                }
                using (s.Context.Enter(s.Slots[selected].Ready ? s.Slots[selected] : s.Primary))
                {
                    crests = PlayerEquipment.Crests();
                    tools = PlayerEquipment.Tools();
                    extras = PlayerEquipment.Extras();
                    choice = -1;
                }
            });
        }

        /// <summary>
        /// Per-frame update. While the group equipment board is open, only the board ticks.
        /// Otherwise the lobby learns which seat a Start press should fill: the selected one on
        /// personal pages, -1 elsewhere. Then reconnection listening runs, focus navigation polls
        /// input, and finally the binding editor ticks.
        /// </summary>
        internal void Tick()
        {
            if (equipmentBoard.Active)
            {
                equipmentBoard.Tick();
                return;
            }
            // With -1 the lobby picks the seat itself, so pressing Start while a shared tab is
            // open does not target the seat that happens to be selected.
            s.Lobby.PreferredJoinSeat = MenuPages.Personal(tab) ? selected : -1;
            bool reconnecting = reconnectSeat >= 0;
            if (reconnecting)
            {
                ReconnectTick();
            }
            // The flag is true while a reconnection or a binding capture is listening. With no
            // editor, the lifted comparison on WaitingAction is false.
            nav.Poll(reconnecting || editor?.WaitingAction >= 0);
            // The editor is not ticked while the draft dialog is open or a pad is being
            // reconnected. This keeps a press meant for those from being captured as a binding.
            if (!navigation.Pending && !reconnecting)
            {
                editor?.Tick();
            }
        }

        /// <summary>
        /// Resets layout-dependent navigation, the board and help text after a display change. It
        /// also stops any binding capture and reconnection, whose positions or timing depended on
        /// the old state.
        /// </summary>
        internal void DisplayChanged()
        {
            nav.DisplayChanged();
            equipmentBoard.DisplayChanged();
            MenuArt.ResetHelp();
            editor?.CancelListen();
            CancelReconnect();
        }

        /// <summary>
        /// Called when something outside the panel wants it closed. Returns true when closing may
        /// proceed at once. An open report confirmation is cancelled instead. A dirty binding draft
        /// opens the pending-changes dialog with close as its destination, so the panel shuts only
        /// after the user applies or discards.
        /// </summary>
        internal bool RequestClose()
        {
            if (ReportConfirmationPending)
            {
                CancelReportConfirmation();
                return false;
            }
            // True both when there is no editor and when its draft is clean.
            if (editor?.Dirty != true)
            {
                return true;
            }
            draftError = "";
            editor.CancelListen();
            navigation.Request(true, close);
            return false;
        }

        internal object EquipmentSnapshot()
        {
            return equipmentBoard.Snapshot();
        }

        /// <summary>
        /// Draws the whole panel for one GUI event. GUI matrix, color, skin, enabled state and the
        /// current navigation are saved first and restored in finally. An exception or an ExitGUI
        /// midway therefore leaves global GUI state as it found it. Everything is laid out in a
        /// 1200 by 850 design space and scaled to the viewport.
        /// </summary>
        internal void Draw()
        {
            if (equipmentBoard.Active)
            {
                equipmentBoard.Draw();
                return;
            }
            Matrix4x4 matrix = GUI.matrix;
            Color color = GUI.color;
            GUISkin skin = GUI.skin;
            bool enabled = GUI.enabled;
            PanelNavigation previous = PanelNavigation.Current;
            bool begun = false;
            // Fits the 1200 by 850 design area to the screen, with 40 and 25 as further layout
            // arguments. A scale of zero or less draws nothing for this event.
            MenuViewport viewport = MenuViewport.Fit(Screen.width, Screen.height, 1200d, 850d, 40d, 25d);
            float scale = (float)viewport.Scale;
            if (scale <= 0f)
            {
                return;
            }
            try
            {
                GUI.skin = MenuArt.Skin;
                Styles();
                GUI.tooltip = "";
                // Escape is handled only while the GUI is enabled: it runs Back and ends the pass.
                // While the editor listens for a binding, every KeyDown is consumed, so the key is
                // not also handled as navigation. Otherwise navigation receives the key, along
                // with whether a text field has focus and whether a reconnection is listening.
                if (enabled && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
                {
                    Event.current.Use();
                    Back();
                    GUIUtility.ExitGUI();
                }
                else if (editor?.WaitingAction >= 0 && Event.current.type == EventType.KeyDown)
                {
                    Event.current.Use();
                }
                else if (enabled && nav.Key(Event.current, EditingText, reconnectSeat >= 0))
                {
                    Event.current.Use();
                }
                // A cancel press from pad navigation acts like Escape.
                if (nav.TakeCancel())
                {
                    Back();
                    GUIUtility.ExitGUI();
                }
                // Page steps from navigation move through tabs in MenuPages.Next order. They are
                // ignored while either dialog is open and on the remote play page, which is left
                // only through its back button or Back.
                int page = nav.TakePage();
                if (page != 0 && !navigation.Pending && !ReportConfirmationPending && tab != RemotePlayTab)
                {
                    OpenTab(MenuPages.Next(tab, page));
                }
                // From here on, all rects are in design units. The matrix scales them uniformly
                // from the origin, and the viewport offset is added separately through left and
                // top.
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
                // nav.Begin receives the view state packed into one integer. Bits 0 to 3 hold
                // selected, 4 to 7 tab, bit 8 controllerMode, bits 9 and up choice plus one, bit
                // 24 extraChoice, 25 a pending draft, 26 equipment inspection, 27 to 29 the
                // interface section (only on tab 4), and 30 the report dialog. For example, seat 2
                // on tab 1 in keyboard mode with no choice gives 2 | 16 = 18. The second argument
                // is the default focus id: the dialog's cancel, its stay button, or the selected
                // seat.
                nav.Begin(selected | (tab << 4) | (controllerMode ? 1 << 8 : 0) | ((choice + 1) << 9) |
                    (extraChoice ? 1 << 24 : 0) | (navigation.Pending ? 1 << 25 : 0) |
                    (InspectingEquipment ? 1 << 26 : 0) | (tab == 4 ? interfacePage << 27 : 0) |
                    (ReportConfirmationPending ? 1 << 30 : 0),
                    ReportConfirmationPending ? "reports:cancel"
                    : navigation.Pending ? "dialog:stay" : "player:" + selected, scale);
                PanelNavigation.Current = nav;
                float left = (float)viewport.X;
                float top = (float)viewport.Y;
                // Page content is disabled while either modal is open. Each modal re-enables GUI
                // just before drawing itself.
                GUI.enabled = enabled && !navigation.Pending && !ReportConfirmationPending;
                MenuArt.Panel(new Rect(left, top, 1200f, 850f), true, false);
                MenuArt.Ornament(MenuArt.At(PartyPanelLayout.Ornament, left, top));
                GUI.color = Color.white;
                LocalText.Label(MenuArt.At(PartyPanelLayout.Title, left, top), "Silksong 8 Player Mod", title);
                // When bound, the count shown is at least 1 and gains a pause prefix while the
                // panel pause is held. In the lobby, it shows how many seats are prepared.
                LocalText.Label(MenuArt.At(PartyPanelLayout.Subtitle, left, top), s.Bound
                    ? (s.PanelPause.Held ? LocalText.T("PARTIDA EN PAUSA  ·  ") : "") +
                        LocalText.F("{0} / {1} jugadores", Math.Max(1, s.Count), 8)
                    : LocalText.F("Grupo preparado · {0} / {1}", s.Lobby.Count, 8), subtitle);
                bool groupEnabled = GUI.enabled;
                // The group equipment button needs a bound session. Its help text warns when the
                // party is not near a bench.
                GUI.enabled = groupEnabled && s.Bound;
                string groupHelp = s.Bound && !s.Benches.PartyNear()
                    ? "No se está cerca del banco." : "Cada jugador elige su blasón y herramientas.";
                if (MenuArt.Button(MenuArt.At(PartyPanelLayout.GroupEquipment, left, top), "Equipo del grupo",
                    small, false, "equipment:group", groupHelp))
                {
                    Safe(OpenEquipmentBoard);
                }
                GUI.enabled = groupEnabled;
                EquipmentSilkArt.Glyph(MenuArt.At(PartyPanelLayout.PartyMark, left, top),
                    EquipmentGlyph.PartyMark, EquipmentSilkArt.Alpha(MenuArt.Gold, 0.8f));
                MenuArt.LabelFitted(MenuArt.At(PartyPanelLayout.PartyCaption, left, top), "P1 — P8", subtitle, 12);
                DrawRoster(left, top);
                GUILayout.BeginArea(MenuArt.At(PartyPanelLayout.Content, left, top));
                if (tab == RemotePlayTab)
                {
                    DrawRemotePlayHelp();
                }
                else
                {
                    DrawStandardPage();
                }
                GUILayout.EndArea();
                // Status priority: the capture prompt while a binding is being listened for, then
                // the hovered tooltip, then the session status.
                string status = editor?.WaitingAction >= 0 ? editor.Status
                    : !string.IsNullOrEmpty(GUI.tooltip) ? GUI.tooltip : s.Status;
                LocalText.Label(MenuArt.At(PartyPanelLayout.Status, left, top), status, muted);
                LocalText.Label(MenuArt.At(PartyPanelLayout.Hint, left, top), editor?.WaitingAction >= 0
                    ? "Pulsa y suelta el nuevo control  ·  Esc: cancelar asignación" : nav.Hint, muted);
                if (MenuArt.Button(MenuArt.At(PartyPanelLayout.Close, left, top),
                    LocalText.F(s.Bound ? "Volver a la partida · {0}" : "Volver al menú principal · {0}",
                        LocalText.Binding(s.Settings.MenuKey.Value.ToString())), small, false, "panel:close"))
                {
                    CloseFromGui();
                }
                // Modals are drawn after everything else so they paint over the panel, each
                // starting with a dimming layer.
                if (navigation.Pending)
                {
                    GUI.enabled = enabled;
                    GUI.color = Color.white;
                    DrawPending(new Rect(left + 280f, top + 260f, 760f, 315f));
                }
                if (ReportConfirmationPending)
                {
                    GUI.enabled = enabled;
                    DrawReportConfirmation(new Rect(left, top, 1200f, 850f));
                }
                // Help follows the navigation focus when it is visible and the hovered tooltip
                // otherwise. The last argument is false while a dialog is open or a binding is
                // being captured.
                MenuArt.Help(nav.Visible ? nav.Help : GUI.tooltip, scale,
                    !navigation.Pending && !ReportConfirmationPending && !(editor?.WaitingAction >= 0));
                // nav.End runs only when the pass reaches this point. A pass cut short by ExitGUI
                // or an exception skips it but still restores the GUI state.
                begun = true;
            }
            finally
            {
                if (begun)
                {
                    nav.End();
                }
                PanelNavigation.Current = previous;
                GUI.matrix = matrix;
                GUI.color = color;
                GUI.skin = skin;
                GUI.enabled = enabled;
            }
        }

        /// <summary>
        /// Draws the header and scrollable body for every tab except remote play. Personal tabs get
        /// the seat name and a row of personal tab buttons in MenuPages.PersonalOrder. Shared tabs
        /// get a caption and a button back to the selected seat's summary. The room picker
        /// suppresses both headers.
        /// </summary>
        private void DrawStandardPage()
        {
            if (!testTravel && MenuPages.Personal(tab))
            {
                GUILayout.Label(s.Settings.Name(selected) + "  /  " + LocalText.T(Tabs[tab]), muted);
                GUILayout.BeginHorizontal();
                foreach (int page in MenuPages.PersonalOrder)
                {
                    if (MenuArt.Button(Tabs[page], small, tab == page, "tab:" + page))
                    {
                        OpenTab(page);
                    }
                }
                GUILayout.EndHorizontal();
            }
            else if (!testTravel)
            {
                Rect row = GUILayoutUtility.GetRect(0f, 36f, GUILayout.ExpandWidth(true));
                LocalText.Label(new Rect(row.x, row.y, row.width - 280f, 36f),
                    "Ajustes compartidos por todo el grupo", muted);
                if (MenuArt.Button(new Rect(row.xMax - 265f, row.y, 265f, 36f),
                    LocalText.F("Volver a {0}", s.Settings.Name(selected)), small, false, "page:player"))
                {
                    OpenTab(0);
                }
            }
            // The interface section buttons sit above the divider, outside the scroll view, so
            // they stay in place while the section scrolls.
            if (tab == 4)
            {
                InterfaceSections();
            }
            GUILayout.Space(8f);
            MenuArt.Divider();
            // Navigation may adjust scroll before BeginScrollView reads it, bringing a focused
            // control into view.
            nav.ApplyScroll(ref scroll);
            scroll = GUILayout.BeginScrollView(scroll);
            // Marks controls registered from here to EndScrollView as living inside the scroll
            // area.
            nav.ScrollArea = true;
            PlayerSlot p = s.Slots[selected];
            try
            {
                if (testTravel)
                {
                    DrawTestTravel();
                }
                else
                {
                    switch (tab)
                    {
                        case 0: Player(p); break;
                        case 1: Controls(p); break;
                        case 2: Equipment(p); break;
                        case 3: CameraOptions(); break;
                        case 4: InterfaceOptions(); break;
                        case 5: Options(); break;
                        case 7: Appearance(p); break;
                        // Only tab 6 reaches the default case in practice, because Draw sends tab
                        // 8 to DrawRemotePlayHelp before this method.
                        default: Reports(); break;
                    }
                }
            }
            catch (Exception e) when (!(e is ExitGUIException))
            {
                s.ReportFlow("menu", e.Message, 0);
                s.Status = LocalText.UserError(e.Message, "Error del mod. Consulta el informe para ver los detalles.");
                DisposeEditor();
                Label(s.Status);
            }
            // Space and EndScrollView run even after a caught error, which keeps the begin and end
            // calls balanced.
            GUILayout.Space(12f);
            GUILayout.EndScrollView();
            nav.ScrollArea = false;
            // The scroll view's rect is only reliable during Repaint, so the navigation viewport
            // is updated only then.
            if (Event.current.type == EventType.Repaint)
            {
                nav.SetViewport(GUILayoutUtility.GetLastRect());
            }
        }

        /// <summary>
        /// True when one of the four named text fields has keyboard focus. The names match those
        /// given through MenuArt.TextField and GUI.SetNextControlName. Back uses it to drop focus
        /// before doing anything else, and nav.Key uses it when routing keys.
        /// </summary>
        private static bool EditingText
        {
            get
            {
                string focused = GUI.GetNameOfFocusedControl();
                return focused == "player:name" || focused == "equipment:search" ||
                    focused == "appearance:hex" || focused == "test:search";
            }
        }

        /// <summary>
        /// Undoes the innermost open state, one level per call, in this order: report dialog,
        /// reconnection, pending-draft dialog, remote play page, binding capture, text focus,
        /// chosen room, room picker, test tools, equipment detail, tool catalog, and finally any
        /// tab other than the summary. Only on the summary tab, with nothing else open, does it
        /// close the panel. The cancel sound plays in every case.
        /// </summary>
        private void Back()
        {
            NativeMenuAudio.Play(MenuSound.Cancel);
            if (ReportConfirmationPending)
            {
                CancelReportConfirmation();
                return;
            }
            if (reconnectSeat >= 0)
            {
                CancelReconnect();
                return;
            }
            if (navigation.Pending)
            {
                navigation.Stay();
                return;
            }
            if (tab == RemotePlayTab)
            {
                OpenTab(remotePlayReturnTab);
                return;
            }
            if (editor?.WaitingAction >= 0)
            {
                editor.CancelListen();
                return;
            }
            if (EditingText)
            {
                GUI.FocusControl(null);
                return;
            }
            if (testTravel)
            {
                // With a room chosen, Back returns to the room list; a second Back leaves the
                // picker.
                if (testRoom != null)
                {
                    testRoom = null;
                    scroll = Vector2.zero;
                    return;
                }
                CloseTestTravel();
                return;
            }
            if (testPage)
            {
                testPage = false;
                scroll = Vector2.zero;
                return;
            }
            if (InspectingEquipment)
            {
                CloseEquipmentInfo();
                return;
            }
            if (choice >= 0)
            {
                // Leaving the catalog also resets its page, so reopening a slot starts at the
                // first page.
                choice = -1;
                equipmentPage = 0;
                return;
            }
            if (tab != 0)
            {
                OpenTab(0);
                return;
            }
            close();
        }

        /// <summary>
        /// Forgets the listening seat and the released-pad history, so the next listen starts from
        /// a clean set.
        /// </summary>
        private void CancelReconnect()
        {
            reconnectSeat = -1;
            releasedPads.Clear();
        }

        /// <summary>
        /// Toggles listening for this seat. Starting a listen first cancels any listen on another
        /// seat, then gives a 15-second window in unscaled time (which keeps running while the game
        /// is paused) and drops text focus.
        /// </summary>
        private void ReconnectButton(PlayerSlot p)
        {
            if (reconnectSeat == p.Index)
            {
                Label("Suelta los botones y pulsa uno en el mando que quieres usar.", true);
                if (MenuArt.Button("Cancelar la reconexión", small))
                {
                    CancelReconnect();
                }
            }
            else if (MenuArt.Button("Reconectar pulsando un botón del mando", small))
            {
                CancelReconnect();
                reconnectSeat = p.Index;
                reconnectUntil = Time.unscaledTime + 15f;
                GUI.FocusControl(null);
            }
        }

        /// <summary>
        /// Watches for a button press on a free pad for reconnectSeat. Listening stops if the
        /// session unbinds, the seat is no longer requested, or the seat no longer needs a pad: for
        /// P1 when the lobby stops reporting its pad as disconnected, for guests when the slot is
        /// connected. It also stops when the window expires or the game loses focus.
        /// </summary>
        private void ReconnectTick()
        {
            PlayerSlot p = s.Slots[reconnectSeat];
            if (!s.Bound || !p.Requested ||
                (p.Index == 0 ? !s.Lobby.PrimaryPadDisconnected : p.Connected) ||
                Time.unscaledTime >= reconnectUntil || !Application.isFocused)
            {
                CancelReconnect();
                return;
            }
            InputDevice pressed = null;
            foreach (InputDevice device in PartyControllers.Devices)
            {
                // Skips pads that are detached or passive, P1's current pad, pads the lobby
                // reserves away from this seat, and pads held by another guest that is joined or
                // still leaving.
                if (!device.IsAttached || device.Passive || s.Primary.Actions.Device == device ||
                    s.Lobby.Reserved(device, p.Index) ||
                    s.Slots.Any(x => x.Index > 0 && x != p && (x.Requested || x.ExitPending) && x.Device == device))
                {
                    continue;
                }
                // A pad must first be seen at rest before a later press on it counts.
                if (PartyControllers.IsNeutral(device))
                {
                    releasedPads.Add(device);
                }
                else if (releasedPads.Contains(device) && device.AnyButtonIsPressed)
                {
                    // Two pads pressed in the same frame are ambiguous. The released history is
                    // cleared, so both must return to rest before either can be chosen.
                    if (pressed != null)
                    {
                        releasedPads.Clear();
                        return;
                    }
                    pressed = device;
                }
            }
            if (pressed == null)
            {
                return;
            }
            // Listening stops before the assignment runs. P1 goes through the lobby's primary
            // selection, and guests through AssignDevice with no profile argument.
            CancelReconnect();
            if (p.Index == 0)
            {
                Safe(() => s.Lobby.SelectPrimary(pressed));
                return;
            }
            Safe(() => s.AssignDevice(p.Index, pressed, null));
        }

        private void Label(string label, bool secondary = false)
        {
            LocalText.LayoutLabel(label, secondary ? muted : text);
        }

        private void Heading(string text)
        {
            LocalText.LayoutLabel(text, title);
            GUILayout.Space(8f);
        }

        /// <summary>
        /// Modal for unsaved bindings. Draw passes a rect offset by 280 and 260 from the panel
        /// origin, so subtracting those offsets here dims exactly the 1200 by 850 panel. Apply runs
        /// the editor's Apply before the pending destination, Discard disposes the draft first, and
        /// Stay keeps editing.
        /// </summary>
        private void DrawPending(Rect rect)
        {
            MenuArt.Solid(new Rect(rect.x - 280f, rect.y - 260f, 1200f, 850f),
                new Color(0.03f, 0.055f, 0.045f, 0.65f));
            MenuArt.Panel(rect, false, false);
            GUILayout.BeginArea(new Rect(rect.x + 40f, rect.y + 44f, rect.width - 80f, rect.height - 70f));
            LocalText.LayoutLabel("CONTROLES SIN GUARDAR", title);
            GUILayout.Space(12f);
            Label(LocalText.F("El perfil de {0} tiene cambios pendientes. Elige cómo continuar.",
                s.Settings.Name(selected)));
            GUILayout.Space(12f);
            // The dialog shows a failed resolve's message first, and otherwise the editor status.
            Label(draftError.Length > 0 ? draftError : editor?.Status ?? "", true);
            GUILayout.Space(12f);
            GUILayout.BeginHorizontal();
            if (MenuArt.Button("Aplicar y continuar", small, false, "dialog:apply"))
            {
                ResolveDraft(() => editor?.Apply());
            }
            if (MenuArt.Button("Descartar cambios", small, false, "dialog:discard"))
            {
                ResolveDraft(DisposeEditor);
            }
            if (MenuArt.Button("Seguir editando", small, false, "dialog:stay"))
            {
                navigation.Stay();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Hands prepare to the navigation guard. If it or the pending destination throws, the
        /// message goes into draftError, so the still-open dialog shows it, and also into the
        /// status line. ExitGUIException passes through, so destinations can still end the pass.
        /// </summary>
        private void ResolveDraft(Action prepare)
        {
            try
            {
                draftError = "";
                navigation.Resolve(prepare);
            }
            catch (Exception e) when (!(e is ExitGUIException))
            {
                s.ReportFlow("menu", e.Message, 0);
                draftError = LocalText.UserError(e.Message, "Error del mod. Consulta el informe para ver los detalles.");
                s.Status = draftError;
            }
        }

        /// <summary>
        /// Summary page for one seat. In the lobby it delegates to LobbyPlayer. A seat whose exit
        /// has not finished only offers a retry. Otherwise it shows the device and state, join
        /// options for empty guest seats, shortcuts to appearance, controls and equipment, then
        /// live details: health and silk, the exit wait, the native inventory owner, recovery,
        /// rescue and device options.
        /// </summary>
        private void Player(PlayerSlot p)
        {
            GUILayout.Label(s.Settings.Name(p.Index), title);
            GUILayout.Space(8f);
            if (!s.Bound)
            {
                LobbyPlayer(p);
                return;
            }
            if (p.ExitPending)
            {
                Label("La retirada no ha terminado. Reinténtala antes de reutilizar esta plaza.", true);
                if (p.Error.Length > 0)
                {
                    Label(p.Error);
                }
                if (MenuArt.Button("Reintentar retirada", button))
                {
                    Safe(() => s.Leave(p.Index));
                }
                return;
            }
            // P1 is always labelled as the primary player. A joined guest shows keyboard or its
            // pad label, plus whether the body is ready. An empty guest seat reads as available.
            Label(p.Index == 0 ? "Jugador principal"
                : p.Requested ? (p.Device == InputDevice.Null ? LocalText.T("Teclado") : p.DeviceLabel) +
                    " · " + LocalText.T(p.Ready ? "En partida" : "Preparando cuerpo")
                : "Plaza disponible", true);
            if (!p.Requested && p.Index != 0)
            {
                JoinOptions(p);
                MenuArt.Divider();
            }
            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            if (MenuArt.Button("Nombre y colores", small))
            {
                OpenTab(7);
            }
            if (MenuArt.Button("Asignar controles", small))
            {
                OpenTab(1);
            }
            if (MenuArt.Button("Preparar equipo", small))
            {
                OpenTab(2);
            }
            GUILayout.EndHorizontal();
            MenuArt.Divider();
            // Empty guest seats stop after the shortcuts; the live details below need a joined
            // player.
            if (!p.Requested && p.Index != 0)
            {
                return;
            }
            if (p.Data != null)
            {
                string line = LocalText.F("Vida {0} / {1} · Seda {2} / {3}",
                    p.Data.health, p.HealthMaximum, p.Data.silk, p.SilkMaximum);
                ToolCrest crest = ToolItemManager.GetCrestByName(p.Data.CurrentCrestID);
                // The Unity bool check treats a missing or destroyed crest as false, and then only
                // health and silk are shown.
                GUILayout.Label(crest ? line + " · " + PlayerEquipment.Name(crest) : line, text);
            }
            if (p.Error.Length > 0)
            {
                Label(p.Error);
            }
            if (p.WaitingForExit)
            {
                Label(LocalText.F("Esperando al grupo en la salida · {0} s", s.Transitions.Seconds), true);
                if (MenuArt.Button("Cancelar mi espera", small))
                {
                    Safe(() => s.Transitions.Withdraw(p));
                }
            }
            // Whoever owns the native inventory screen keeps it until it closes. The button asks
            // it to close and hides the panel in the same click.
            PlayerSlot owner = s.Inventory.Owner;
            if (owner != null)
            {
                Label(LocalText.F("Inventario nativo de {0}. Su dueño se mantiene hasta cerrar la pantalla.",
                    s.Settings.Name(owner.Index)), true);
                if (MenuArt.Button("Volver y cerrar el inventario", small))
                {
                    s.Inventory.RequestClose();
                    CloseFromGui();
                }
            }
            if (p.Down)
            {
                // Waiting for a bench or spare healing comes first. A manual-revival fatal fall,
                // or an active search, reports the safe-ground search. Otherwise the remaining
                // game time is rounded up, so 2.1 s reads as 3 s.
                string recovery = s.Recovery.WaitingForRevival(p) ? "Espera un banco o curación sobrante"
                    : (s.Recovery.Manual && s.Recovery.Fatal(p)) || p.Recovery.Seeking
                        ? "Esperando suelo seguro junto al grupo. La búsqueda se repite automáticamente."
                        : LocalText.F("Recuperación en {0} s de juego.", Math.Ceiling(p.Recovery.Remaining));
                Label(recovery, true);
                if (p.Recovery.Seeking && MenuArt.Button("Volver a buscar suelo seguro", small))
                {
                    p.Recovery.Retry();
                }
            }
            if (s.Transports?.Has(p) == true)
            {
                Label("El grupo está viajando en el ascensor.", true);
            }
            if (s.Rescue.IsGhost(p))
            {
                Label(s.Rescue.SeekingGround(p)
                    ? "El rescate espera suelo seguro. Puedes seguir moviendo el hilo."
                    : "Dirige el rescate hacia un compañero. Al acercarte, aterrizarás junto a él.", true);
                if (MenuArt.Button("Volver al punto de partida", small))
                {
                    Safe(() => s.Rescue.Cancel(p, true));
                }
            }
            if (p.Actions != null)
            {
                string binding = LocalText.Binding(s.Rescue.BindingHint(p));
                Label(LocalText.F("Mantén {0} para iniciar un rescate. Dirige el vuelo hacia un compañero para aterrizar cerca; suelta y pulsa de nuevo para elegir al más cercano.",
                    binding), true);
            }
            if (p.Index == 0)
            {
                // P1's pad may drop while the game keeps running on keyboard. The reconnect
                // listener then offers to recover it.
                Label("Cualquier jugador puede proponer una salida y abrir su inventario. Cada jugador controla sus conversaciones y tiendas.", true);
                if (s.Lobby.PrimaryPadDisconnected)
                {
                    Label("Mando de P1 desconectado. Puedes jugar con teclado y ratón mientras lo recuperas.", true);
                    ReconnectButton(p);
                }
                // Automatic is highlighted while P1 is not pinned. Keyboard is highlighted while
                // P1 is pinned to InputDevice.Null.
                if (MenuArt.Button("Mando automático para P1", small, !s.Lobby.PrimaryPinned))
                {
                    Safe(() => s.Lobby.SelectPrimary(null));
                }
                if (MenuArt.Button("Solo teclado y ratón para P1", small,
                    s.Lobby.PrimaryPinned && s.Lobby.PrimaryReservation == InputDevice.Null))
                {
                    Safe(() => s.Lobby.SelectPrimary(InputDevice.Null));
                }
                ReadOnlyCollection<InputDevice> devices = PartyControllers.Devices;
                foreach (InputDevice device in devices)
                {
                    // P1's pad list leaves out detached pads, pads the lobby reports as reserved,
                    // and pads held by guests that are joined or leaving. The number shown is the
                    // pad's 1-based position in PartyControllers.Devices.
                    if (!device.IsAttached || s.Lobby.Reserved(device, -1) ||
                        s.Slots.Any(x => x.Index > 0 && (x.Requested || x.ExitPending) && x.Device == device))
                    {
                        continue;
                    }
                    if (MenuArt.Button(LocalText.F("Usar mando {0} · {1}", devices.IndexOf(device) + 1, device.Name),
                        small, p.Actions?.Device == device))
                    {
                        Safe(() => s.Lobby.SelectPrimary(device));
                    }
                }
            }
            else
            {
                // Guests on a pad can move to another free pad without leaving. The list also
                // excludes this guest's own pad, because the slot itself holds it.
                if (p.Device != InputDevice.Null)
                {
                    Label(p.Connected ? "Puedes reasignar el mando sin retirar al personaje."
                        : "Mando desconectado. Selecciona uno libre para recuperar al personaje.", true);
                    if (!p.Connected)
                    {
                        ReconnectButton(p);
                    }
                    ReadOnlyCollection<InputDevice> devices = PartyControllers.Devices;
                    foreach (InputDevice device in devices)
                    {
                        if (device.IsAttached && s.Primary.Actions?.Device != device &&
                            !s.Slots.Any(x => (x.Requested || x.ExitPending) && x.Device == device) &&
                            MenuArt.Button(LocalText.F("Usar mando {0} · {1}", devices.IndexOf(device) + 1, device.Name), small))
                        {
                            Safe(() => s.AssignDevice(p.Index, device, null));
                        }
                    }
                }
                GUILayout.Space(14f);
                if (MenuArt.Button(LocalText.F("Retirar a {0}", s.Settings.Name(p.Index)), button))
                {
                    Safe(() => s.Leave(p.Index));
                }
            }
        }

        /// <summary>
        /// Remote play help page. The return button sits on its own row above the heading. The
        /// invite button maps the invite result to one of three status texts.
        /// </summary>
        private void DrawRemotePlayHelp()
        {
            Rect row = GUILayoutUtility.GetRect(0f, 36f, GUILayout.ExpandWidth(true));
            if (MenuArt.Button(new Rect(row.x, row.y, 178f, 36f), "Volver", small, false, "remote-play:back"))
            {
                OpenTab(remotePlayReturnTab);
            }
            Heading(Tabs[RemotePlayTab]);
            MenuArt.Divider();
            Label("Jugáis hasta ocho en la misma partida y compartís pantalla. Cada persona controla a su Hornet.");
            Label("En el mismo PC, conecta los mandos y pulsa Start en cada uno para uniros.");
            Label("Desde casa, solo el anfitrión instala el juego y el mod. Cuando entren tus amigos, pídeles que pulsen Start en sus mandos.");
            GUILayout.Space(16f);
            Label("Steam");
            Label("Inicia Silksong desde Steam. En los ajustes de Steam, activa Remote Play y la interfaz superpuesta.", true);
            if (MenuArt.Button("Crear invitación de Steam", small, false, "remote-play:steam"))
            {
                switch (SteamRemoteInvites.CreateGuestInvite())
                {
                    case SteamRemoteInvites.Result.Ready:
                        remotePlayStatus = "Steam ha creado la invitación. Compártela desde su interfaz superpuesta.";
                        break;
                    case SteamRemoteInvites.Result.Rejected:
                        remotePlayStatus = "Steam no ha creado la invitación. Si tu lista de amigos ofrece Remote Play Together, úsalo ahí. Si no aparece, prueba Parsec.";
                        break;
                    default:
                        remotePlayStatus = "Abre Silksong desde Steam y comprueba que Mayús + Tab abre su interfaz superpuesta.";
                        break;
                }
                // Ends the pass after the status changes, because the status label below is drawn
                // only when the text is non-empty. Changing it mid-pass would make the layout and
                // repaint events see different controls.
                GUIUtility.ExitGUI();
            }
            if (remotePlayStatus.Length > 0)
            {
                Label(remotePlayStatus, true);
            }
            GUILayout.Space(16f);
            Label("Parsec");
            Label("Abre Parsec en el PC anfitrión. Tus amigos se conectan a ese PC con sus mandos.", true);
            if (MenuArt.Button("Descargar Parsec", small, false, "remote-play:download"))
            {
                Safe(() => Application.OpenURL("https://parsec.app/downloads"));
            }
        }

        /// <summary>
        /// Join choices for an empty guest seat. While bound, a choice joins at once through Join.
        /// In the lobby it only records the selection with Lobby.Select. Joining on keyboard also
        /// jumps to the controls tab in keyboard mode with a fresh editor, so the new player can
        /// set keys straight away.
        /// </summary>
        private void JoinOptions(PlayerSlot p)
        {
            // While bound, a lobby entry for this seat may still carry the error from a failed
            // join, shown above the choices.
            if (s.Bound && s.Lobby.Has(p.Index) && s.Lobby.Get(p.Index).Error.Length > 0)
            {
                Label(s.Lobby.Get(p.Index).Error);
            }
            Label(s.Bound ? "Elige cómo jugar. Tu Hornet aparecerá cuando haya un lugar seguro."
                : "Elige controles y dispositivo. El grupo se incorporará cuando termine la carga nativa.", true);
            if (MenuArt.Button("Unirse con teclado y ratón", button))
            {
                Safe(() =>
                {
                    if (s.Bound)
                    {
                        s.Join(p.Index, null);
                    }
                    else
                    {
                        s.Lobby.Select(p.Index, null);
                    }
                    controllerMode = false;
                    DisposeEditor();
                    tab = 1;
                    scroll = Vector2.zero;
                    // ExitGUI is thrown inside Safe and passes through it, ending the pass after
                    // tab and scroll were changed.
                    GUIUtility.ExitGUI();
                });
            }
            // Switches to the keyboard controls tab directly, without joining. The disposed editor
            // is rebuilt for keyboard mode on the next pass.
            if (MenuArt.Button("Configurar controles antes de unirse", small))
            {
                tab = 1;
                controllerMode = false;
                DisposeEditor();
                GUIUtility.ExitGUI();
            }
            MenuArt.Divider();
            Label("MANDOS DISPONIBLES", true);
            Label("Pulsa Start en un mando libre para unirte.", true);
            bool available = false;
            ReadOnlyCollection<InputDevice> devices = PartyControllers.Devices;
            foreach (InputDevice device in devices)
            {
                // Free pads exclude detached pads, P1's current pad, pads held by joined or
                // leaving seats, pads the lobby reserves away from this seat, and the pad the
                // lobby holds for P1.
                if (!device.IsAttached || s.Primary.Actions?.Device == device ||
                    s.Slots.Any(x => (x.Requested || x.ExitPending) && x.Device == device) ||
                    s.Lobby.Reserved(device, p.Index) || s.Lobby.PrimaryActions?.Device == device)
                {
                    continue;
                }
                available = true;
                if (MenuArt.Button(LocalText.F("Mando {0} · {1}", devices.IndexOf(device) + 1, device.Name), button))
                {
                    Safe(() =>
                    {
                        if (s.Bound)
                        {
                            s.Join(p.Index, device);
                            return;
                        }
                        s.Lobby.Select(p.Index, device);
                    });
                }
            }
            if (!available)
            {
                Label("Conecta un mando libre para añadirlo a esta plaza.", true);
            }
        }

        /// <summary>
        /// Name and color page for the selected seat. The name and hex fields keep typed text
        /// between passes and reload only when the seat or mode changes. Color controls are
        /// disabled while cloth is being edited and the original cloth is kept. Every color change
        /// goes through SetAppearanceColor, which stores it and reapplies the look.
        /// </summary>
        private void Appearance(PlayerSlot p)
        {
            // The stored name is reloaded only when the selected seat changes, so the field keeps
            // the text being typed.
            if (nicknameFor != selected)
            {
                nickname = s.Settings.Name(selected);
                nicknameFor = selected;
            }
            GUILayout.BeginHorizontal();
            Label("Nombre", false);
            nickname = MenuArt.TextField("player:name", nickname, 20, 290f);
            if (MenuArt.Button("Guardar nombre", small))
            {
                s.Settings.Name(selected, nickname);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(12f);
            GUILayout.BeginHorizontal();
            // Each mode button switches only when pressed while the other mode is active.
            // Switching resets the hex cache.
            if (MenuArt.Button("Tela de Hornet", small, editCloth) && !editCloth)
            {
                editCloth = true;
                hexFor = -1;
            }
            if (MenuArt.Button("HUD y nombre", small, !editCloth) && editCloth)
            {
                editCloth = false;
                hexFor = -1;
            }
            GUILayout.EndHorizontal();
            // Linking or unlinking the two colors can change the value being edited, so the hex
            // text reloads.
            bool link = MenuArt.Toggle("appearance:linked",
                "Usar el mismo color en tela e interfaz", s.Settings.Linked(selected), text);
            if (link != s.Settings.Linked(selected))
            {
                s.Settings.Linked(selected, link);
                hexFor = -1;
            }
            if (editCloth)
            {
                bool original = MenuArt.Toggle("appearance:original",
                    "Conservar la tela roja del juego",
                    s.Settings.OriginalCloth(selected), text);
                if (original != s.Settings.OriginalCloth(selected))
                {
                    s.Settings.OriginalCloth(selected, original);
                }
                // Cloth colors show only with group tinting on, so the page offers to turn it on
                // when it is off.
                if (!s.Settings.TintPlayers.Value &&
                    MenuArt.Button("Activar colores de tela para el grupo", small))
                {
                    s.Settings.TintPlayers.Value = true;
                }
            }

            bool enabled = GUI.enabled;
            GUI.enabled = enabled && (!editCloth || !s.Settings.OriginalCloth(selected));
            RgbValue color = s.Settings.ColorValue(selected, editCloth);
            // Reloads the hex text when the seat or mode has changed since it was last loaded.
            // Otherwise the typed text is kept until applied.
            if (hexFor != selected || hexCloth != editCloth)
            {
                hex = color.Hex;
                hexFor = selected;
                hexCloth = editCloth;
                hexError = "";
            }
            GUILayout.BeginHorizontal();
            Label("Color  #" + color.Hex, false);
            MenuArt.Solid(GUILayoutUtility.GetRect(70f, 30f, GUILayout.Width(70f)),
                new Color(color.R / 255f, color.G / 255f, color.B / 255f));
            GUILayout.EndHorizontal();
            // Two rows of four palette presets. The index is row * 4 + i, so row 1, column 2 is
            // preset 6. A preset is highlighted when it equals the current color.
            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                for (int i = 0; i < 4; i++)
                {
                    int index = row * 4 + i;
                    Color paletteColor = LocalSettings.Palette[index];
                    RgbValue preset = RgbValue.From(
                        paletteColor.r, paletteColor.g, paletteColor.b);
                    Rect r = GUILayoutUtility.GetRect(
                        GUIContent.none, small, GUILayout.Height(36f), GUILayout.ExpandWidth(true));
                    if (MenuArt.Button(r, ColorNames[index], small, color.Equals(preset),
                        "appearance:preset:" + index))
                    {
                        SetAppearanceColor(p, preset);
                    }
                    MenuArt.Solid(new Rect(r.x + 8f, r.center.y - 5f, 10f, 10f),
                        new Color(paletteColor.r, paletteColor.g, paletteColor.b));
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(4f);
            }
            // Sliders return floats cast to whole channel values. A new color is stored only when
            // the combined value differs, so an idle pass writes nothing.
            int red = (int)MenuArt.Slider("appearance:red",
                "Rojo", color.R, 0f, 255f, 1f, "", text, muted, small);
            int green = (int)MenuArt.Slider("appearance:green",
                "Verde", color.G, 0f, 255f, 1f, "", text, muted, small);
            int blue = (int)MenuArt.Slider("appearance:blue",
                "Azul", color.B, 0f, 255f, 1f, "", text, muted, small);
            RgbValue slider = new RgbValue(red, green, blue);
            if (!slider.Equals(color))
            {
                SetAppearanceColor(p, slider);
            }
            GUILayout.BeginHorizontal();
            Label("Hexadecimal", false);
            hex = MenuArt.TextField("appearance:hex", hex, 7, 170f);
            if (MenuArt.Button("Aplicar color", small))
            {
                // The hex text is applied only on the button, and only if TryHex parses it.
                // Otherwise an example format is shown and nothing changes.
                if (RgbValue.TryHex(hex, out RgbValue exact))
                {
                    SetAppearanceColor(p, exact);
                }
                else
                {
                    hexError = "Escribe seis dígitos, por ejemplo 53B9FF.";
                }
            }
            GUILayout.EndHorizontal();
            if (hexError.Length > 0)
            {
                Label(hexError, true);
            }
            GUI.enabled = enabled;

            if (editCloth)
            {
                MenuArt.Divider();
                // Strength runs from 0 to 1 in steps of 0.05 and is disabled while the original
                // cloth is kept, since no tint is then applied.
                bool old = GUI.enabled;
                GUI.enabled = old && !s.Settings.OriginalCloth(selected);
                float strength = MenuArt.Slider("appearance:strength",
                    "Intensidad del color", s.Settings.ClothStrength(selected),
                    0f, 1f, 0.05f, "", text, muted, small);
                if (strength != s.Settings.ClothStrength(selected))
                {
                    s.Settings.ClothStrength(selected, strength);
                }
                GUI.enabled = old;
                Label("Los pliegues conservan sus sombras. Las máscaras, los contornos y los destellos mantienen su aspecto.", true);
            }
            else
            {
                MenuArt.Divider();
                // The HUD mode shows a live preview of the selected seat's HUD in place of the
                // strength slider.
                Rect preview = GUILayoutUtility.GetRect(
                    200f, 142f, GUILayout.ExpandWidth(true));
                hud.Preview(preview, selected);
            }
            GUILayout.Space(10f);
            // Resetting clears the hex cache so the field picks up the restored color, then
            // reapplies the look to the player at once.
            if (MenuArt.Button("Restaurar aspecto de este jugador", small))
            {
                s.Settings.ResetAppearance(selected);
                hexFor = -1;
                s.ApplyAppearance(p);
            }
            if (s.Appearance.LastError.Length > 0)
            {
                Label(s.Appearance.LastError, true);
            }
        }

        /// <summary>
        /// Stores the color for the selected seat in the current mode. It then syncs the hex field,
        /// clears any parse error and reapplies the look to the player so the change shows
        /// immediately.
        /// </summary>
        private void SetAppearanceColor(PlayerSlot p, RgbValue color)
        {
            s.Settings.ColorValue(selected, color, editCloth);
            hex = color.Hex;
            hexError = "";
            s.ApplyAppearance(p);
        }

        private bool InspectingEquipment => inspectedTool is not null || inspectedCrest is not null;
        /// <summary>
        /// Clears every equipment view field. equipmentActor returns to default, so the next
        /// Equipment pass sees a different actor and reloads its lists. filteredSource becomes
        /// null, so the catalog filter rebuilds.
        /// </summary>
        private void ResetEquipment()
        {
            inspectedTool = null; inspectedCrest = null; choice = -1; extraChoice = false;
            equipmentActor = default;
            equipmentCrest = equipmentQuery = equipmentReturnId =
                descriptionRaw = descriptionPlain = "";
            equipmentPage = 0;
            filteredSource = null;
            filteredTools = Array.Empty<ToolItem>();
            equipmentScroll = Vector2.zero;
        }
        /// <summary>
        /// Leaves the detail view. The list scroll saved by Inspect is restored, and focus returns
        /// to the card that opened it.
        /// </summary>
        private void CloseEquipmentInfo()
        {
            inspectedTool = null; inspectedCrest = null;
            descriptionRaw = descriptionPlain = "";
            scroll = equipmentScroll;
            nav.Prefer(equipmentReturnId);
        }
        /// <summary>
        /// Opens the detail view for a tool. The list scroll is saved for CloseEquipmentInfo, the
        /// detail starts at the top with focus on its back button, and the pass ends because the
        /// page layout changes.
        /// </summary>
        private void Inspect(ToolItem tool, string id)
        {
            inspectedTool = tool;
            inspectedCrest = null;
            equipmentReturnId = id;
            equipmentScroll = scroll;
            scroll = Vector2.zero;
            descriptionRaw = "";
            nav.Prefer("equipment:back");
            GUIUtility.ExitGUI();
        }
        /// <summary>
        /// Crest counterpart of the tool overload, with the same scroll, focus and pass handling.
        /// </summary>
        private void Inspect(ToolCrest crest, string id)
        {
            inspectedCrest = crest;
            inspectedTool = null;
            equipmentReturnId = id;
            equipmentScroll = scroll;
            scroll = Vector2.zero;
            descriptionRaw = "";
            nav.Prefer("equipment:back");
            GUIUtility.ExitGUI();
        }
        /// <summary>
        /// Per-seat equipment page. It needs a ready seat and runs inside that player's game
        /// context, so the equipment helpers read that player's data. Lists reload when the player
        /// or current crest differs from the ones they were loaded for. The page then shows one of
        /// three views: the detail view, the tool catalog for a chosen slot, or the overview of the
        /// current crest, its slots, extra slots and all crests.
        /// </summary>
        private void Equipment(PlayerSlot p)
        {
            if (MenuArt.Button("Equiparnos todos a la vez", button, false, "equipment:group-page"))
            {
                Safe(OpenEquipmentBoard);
            }
            // Equipment state is cleared for a seat that is not ready, so stale views of a
            // previous body are not reused.
            if (!p.Ready)
            {
                ResetEquipment();
                Label("Únete y cierra F8 antes de abrir el equipo de esta plaza.");
                return;
            }
            using (s.Context.Enter(p))
            {
                ToolCrest c = ToolItemManager.GetCrestByName(p.Data.CurrentCrestID);
                // For example, equipping a different crest changes CurrentCrestID. The next pass
                // then resets the view and reloads all three lists.
                if (equipmentActor != p.Handle || equipmentCrest != p.Data.CurrentCrestID)
                {
                    ResetEquipment();
                    equipmentActor = p.Handle;
                    equipmentCrest = p.Data.CurrentCrestID;
                    crests = PlayerEquipment.Crests();
                    tools = PlayerEquipment.Tools();
                    extras = PlayerEquipment.Extras();
                }
                string restriction = PlayerEquipment.Restriction(p);
                bool canChange = PlayerEquipment.CanChange(s, p);
                if (InspectingEquipment)
                {
                    EquipmentInfo(p, c, canChange);
                    return;
                }
                Heading("EQUIPO · " + s.Settings.Name(p.Index));
                Label(restriction.Length > 0 ? restriction
                    : canChange ? "En el banco · puedes cambiar y reponer el equipo."
                    : "Puedes consultar el equipo. Acércate al banco donde descansa P1 para cambiarlo.", true);
                Label("Selecciona una herramienta o blasón para leer sus efectos antes de equiparlo.", true);
                bool enabled = GUI.enabled;
                // Resting is allowed only where CanChange permits changing equipment.
                GUI.enabled = enabled && canChange;
                if (MenuArt.Button("Descansar y reponer", small, false, "equipment:rest"))
                {
                    Safe(() => s.Benches.Rest(p, true));
                }
                GUI.enabled = enabled;
                // The catalog opens only while choice is still in range for the list it indexes. A
                // stale choice falls through to the overview.
                if (c != null && choice >= 0 && (extraChoice ? choice < extras.Length : choice < c.Slots.Length))
                {
                    if (MenuArt.Button("Volver a las ranuras", small, false, "equipment:slots"))
                    {
                        choice = -1; scroll = Vector2.zero; nav.Prefer("current:crest"); GUIUtility.ExitGUI();
                    }
                    ToolCatalog(p, c, canChange);
                    return;
                }
                if (c != null)
                {
                    MenuArt.Divider();
                    Label("BLASÓN ACTUAL", true);
                    if (EquipmentCard("current:crest", s.HudArt.Request(c.CrestSprite),
                        PlayerEquipment.Name(c), "Consultar efectos y ranuras", true))
                    {
                        Inspect(c, "current:crest");
                    }
                    Label("HERRAMIENTAS EQUIPADAS", true);
                    // The crest's saved slot list may be missing or shorter than its slots. Both
                    // cases read as an empty slot.
                    List<ToolCrestsData.SlotData> equipped = p.Data.ToolEquips.GetData(c.name).Slots;
                    // Two slot cards per row. An odd count pads the last row with a 420-wide gap,
                    // so five slots give rows 0–1, 2–3 and 4 plus the gap.
                    for (int i = 0; i < c.Slots.Length; i += 2)
                    {
                        GUILayout.BeginHorizontal();
                        for (int n = 0; n < 2; n++)
                        {
                            int index = i + n;
                            if (index >= c.Slots.Length)
                            {
                                GUILayout.Space(420f);
                                continue;
                            }
                            bool unlocked = PlayerEquipment.SlotUnlocked(p, c, index);
                            string id = equipped != null && index < equipped.Count
                                ? equipped[index].EquippedTool ?? "" : "";
                            ToolItem tool = string.IsNullOrEmpty(id) ? null : ToolItemManager.GetToolByName(id);
                            if (EquipmentCard("slot:" + index,
                                tool ? s.HudArt.Request(tool.InventorySpriteModified) : null,
                                tool ? PlayerEquipment.Name(tool) : (unlocked ? "Ranura vacía" : "Ranura bloqueada"),
                                SlotLabel(c, index), choice == index && !extraChoice, !unlocked))
                            {
                                // Opening a slot resets the catalog page and search and moves
                                // focus to the search field. A locked slot only explains why it
                                // cannot open.
                                if (unlocked)
                                {
                                    choice = index;
                                    extraChoice = false;
                                    equipmentPage = 0;
                                    equipmentQuery = "";
                                    scroll = Vector2.zero;
                                    nav.Prefer("equipment:search");
                                    GUIUtility.ExitGUI();
                                }
                                else
                                {
                                    s.Status = "Esta ranura necesita su desbloqueo de la campaña.";
                                }
                            }
                        }
                        GUILayout.EndHorizontal();
                        GUILayout.Space(5f);
                    }
                    // Extra slots are drawn one per row and open the same catalog, with
                    // extraChoice set.
                    for (int i = 0; i < extras.Length; i++)
                    {
                        PlayerEquipment.ExtraSlot slot = extras[i];
                        string id = p.Data.ExtraToolEquips.GetData(slot.Id).EquippedTool;
                        ToolItem tool = string.IsNullOrEmpty(id) ? null : ToolItemManager.GetToolByName(id);
                        if (EquipmentCard("extra:" + slot.Id,
                            tool ? s.HudArt.Request(tool.InventorySpriteModified) : null,
                            tool ? PlayerEquipment.Name(tool) : "Ranura extra vacía",
                            LocalText.T("Extra") + " · " + LocalText.T(PlayerEquipment.Kind(slot.Type)),
                            choice == i && extraChoice))
                        {
                            choice = i;
                            extraChoice = true;
                            equipmentPage = 0;
                            equipmentQuery = "";
                            nav.Prefer("equipment:search");
                            GUIUtility.ExitGUI();
                        }
                    }
                }
                MenuArt.Divider();
                Label("BLASONES DE LA CAMPAÑA", true);
                // All campaign crests, three per row, with 280-wide gaps padding the last row.
                // Destroyed entries are skipped without a gap.
                for (int i = 0; i < crests.Length; i += 3)
                {
                    GUILayout.BeginHorizontal();
                    for (int n = 0; n < 3; n++)
                    {
                        int crestIndex = i + n;
                        if (crestIndex >= crests.Length)
                        {
                            GUILayout.Space(280f);
                            continue;
                        }
                        ToolCrest crest = crests[crestIndex];
                        if (!crest)
                        {
                            continue;
                        }
                        // Locked crests show their silhouette and can still be inspected.
                        if (EquipmentCard("crest:" + crest.name, s.HudArt.Request(crest.IsUnlocked
                            ? crest.CrestSprite : crest.CrestSilhouette),
                            PlayerEquipment.Name(crest),
                            !crest.IsUnlocked ? "Bloqueado" : c == crest ? "Equipado · consultar" : "Consultar",
                            c == crest, !crest.IsUnlocked))
                        {
                            Inspect(crest, "crest:" + crest.name);
                        }
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.Space(5f);
                }
            }
        }
        /// <summary>
        /// Tool picker for the chosen slot. The slot type comes from the extra slot or the crest
        /// slot. Tools are filtered by type, unlock state and name search, cached, and shown 12 per
        /// page in two columns. Picking a card opens its detail view, where the actual equip
        /// buttons live.
        /// </summary>
        private void ToolCatalog(PlayerSlot p, ToolCrest crest, bool canChange)
        {
            ToolItemType kind = extraChoice ? extras[choice].Type : crest.Slots[choice].Type;
            MenuArt.Divider(); Label(LocalText.F("ELEGIR · {0}",
                extraChoice ? LocalText.T("Extra") + " · " + LocalText.T(PlayerEquipment.Kind(kind))
                : SlotLabel(crest, choice)), true);
            bool enabled = GUI.enabled;
            // The extraChoice check short-circuits, so an extra-slot index is never used to index
            // crest.Slots. Crest slots that EquipmentEdit.Required reports cannot be emptied.
            GUI.enabled = enabled && canChange && (extraChoice || !EquipmentEdit.Required(crest.Slots[choice]));
            if (MenuArt.Button("Vaciar esta ranura", small, false, "equipment:empty"))
            {
                // Change runs this lambda at once inside Safe, then saves and reloads the catalog.
                Change(p, () => { if (extraChoice) PlayerEquipment.Extra(s, p, extras[choice], null); else PlayerEquipment.Slot(s, p, crest, choice, null); });
            }
            GUI.enabled = enabled;
            GUILayout.BeginHorizontal();
            Label("Buscar", false);
            string query = MenuArt.TextField("equipment:search", equipmentQuery, 64, 380f);
            // Any change in the search text returns to the first page.
            if (query != equipmentQuery)
            {
                equipmentQuery = query;
                equipmentPage = 0;
            }
            if (MenuArt.Button("Limpiar", small, false, "equipment:clear"))
            {
                equipmentQuery = ""; equipmentPage = 0; GUI.FocusControl(null);
            }
            GUILayout.EndHorizontal();
            if (filteredSource != tools ||
                filteredQuery != equipmentQuery || filteredKind != kind)
            {
                filteredSource = tools;
                filteredQuery = equipmentQuery;
                filteredKind = kind;
                // Keeps live tools of the slot's type that are unlocked and not hidden, and whose
                // display name matches the query.
                filteredTools = tools.Where(t => t && t.Type == kind &&
                    t.IsUnlockedNotHidden && EquipmentText.Matches(
                        PlayerEquipment.Name(t), equipmentQuery)).ToArray();
            }
            // The stored page is replaced by the page CatalogPage reports, so a page index left
            // from a longer list follows the new count.
            CatalogPage page = new CatalogPage(filteredTools.Length, equipmentPage, 12);
            equipmentPage = page.Page;
            Label(LocalText.F("Herramientas · {0} · Página {1} / {2}",
                filteredTools.Length, page.Page + 1, page.Pages), true);
            for (int offset = 0; offset < page.Count; offset += 2)
            {
                GUILayout.BeginHorizontal();
                for (int column = 0; column < 2; column++)
                {
                    int visible = offset + column;
                    if (visible >= page.Count)
                    {
                        GUILayout.Space(420f);
                        continue;
                    }
                    ToolItem tool = filteredTools[page.Start + visible];
                    // A tool already equipped somewhere shows that location as its detail and is
                    // drawn highlighted.
                    string location = ToolLocation(p, crest, tool.name);
                    if (EquipmentCard("tool:" + tool.name, s.HudArt.Request(
                        tool.InventorySpriteModified),
                        PlayerEquipment.Name(tool),
                        location.Length > 0 ? location : "Consultar efectos", location.Length > 0))
                    {
                        Inspect(tool, "tool:" + tool.name);
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(5f);
            }
            if (page.Count == 0)
            {
                Label("No hay herramientas que coincidan con esta búsqueda.", true);
            }
            if (page.Pages > 1)
            {
                GUILayout.BeginHorizontal();
                // Previous and next are enabled only inside the page range. Each ends the pass
                // because the visible cards change.
                GUI.enabled = enabled && page.Page > 0;
                if (MenuArt.Button("Anterior", small, false, "equipment:previous"))
                {
                    equipmentPage--;
                    GUIUtility.ExitGUI();
                }
                GUI.enabled = enabled && page.Page + 1 < page.Pages;
                if (MenuArt.Button("Siguiente", small, false, "equipment:next"))
                {
                    equipmentPage++;
                    GUIUtility.ExitGUI();
                }
                GUI.enabled = enabled;
                GUILayout.EndHorizontal();
            }
        }
        /// <summary>
        /// Detail view for the inspected tool or crest. It shows art, kind, owner and description.
        /// A crest adds its slot list and an equip button. A tool adds uses, silk cost, where it is
        /// equipped, and one button per compatible slot on the current crest and the extras.
        /// </summary>
        private void EquipmentInfo(PlayerSlot p, ToolCrest current, bool canChange)
        {
            if (MenuArt.Button(LocalText.F("Volver al equipo de {0}",
                s.Settings.Name(p.Index)), small, false, "equipment:back"))
            {
                CloseEquipmentInfo(); GUIUtility.ExitGUI();
            }
            // The Unity bool check also rejects an object destroyed since it was inspected.
            bool tool = inspectedTool != null && inspectedTool;
            bool crest = inspectedCrest != null && inspectedCrest;
            if (!tool && !crest)
            {
                Label("Este objeto ya no está disponible.");
                return;
            }
            string name = tool ? PlayerEquipment.Name(inspectedTool) : PlayerEquipment.Name(inspectedCrest);
            NativeHudArt.Image art = s.HudArt.Request(tool ? inspectedTool.InventorySpriteModified
                : inspectedCrest.IsUnlocked ? inspectedCrest.CrestSprite : inspectedCrest.CrestSilhouette);
            Rect card = GUILayoutUtility.GetRect(200f, 156f, GUILayout.ExpandWidth(true));
            MenuArt.Solid(card, MenuArt.Tone(SilkMenuStyle.Well, 0.75f));
            MenuArt.NativeIcon(new Rect(card.x + 10f, card.y + 8f, 140f, 140f), art, MenuArt.Paper);
            MenuArt.LabelFitted(new Rect(card.x + 167f, card.y + 19f, card.width - 185f, 44f),
                name, title, 17, true);
            LocalText.Label(new Rect(card.x + 169f, card.y + 70f, card.width - 187f, 30f),
                tool ? PlayerEquipment.Kind(inspectedTool.Type) : "Blasón", text);
            LocalText.Label(new Rect(card.x + 169f, card.y + 107f, card.width - 187f, 28f),
                LocalText.F("Equipo de {0}", s.Settings.Name(p.Index)), muted);
            string raw = tool ? inspectedTool.Description.ToString()
                : inspectedCrest.Description.ToString();
            // The plain description is recomputed only when the raw text changes.
            if (raw != descriptionRaw)
            {
                descriptionRaw = raw;
                descriptionPlain = EquipmentText.Plain(raw);
            }
            GUILayout.Space(12f);
            Label(descriptionPlain.Length > 0 ? descriptionPlain : "Este objeto no proporciona una descripción.");
            MenuArt.Divider();
            bool old = GUI.enabled;
            if (crest)
            {
                ToolCrest chosen = inspectedCrest;
                Label(LocalText.F("{0} ranuras · {1}", chosen.Slots.Length,
                    chosen.IsUnlocked ? LocalText.T("Desbloqueado") : LocalText.T("Bloqueado")), true);
                for (int i = 0; i < chosen.Slots.Length; i++)
                {
                    Label(SlotLabel(chosen, i) + (PlayerEquipment.SlotUnlocked(p, chosen, i)
                        ? "" : LocalText.T(" · bloqueada")), true);
                }
                // A crest can be equipped only when changes are allowed and it is unlocked,
                // visible and not already current.
                GUI.enabled = old && canChange && chosen.IsUnlocked && chosen.IsVisible &&
                    current != chosen;
                if (MenuArt.Button(current == chosen ? "Blasón equipado" : "Equipar este blasón",
                    button, false, "equipment:equip-crest"))
                {
                    Change(p, () => PlayerEquipment.Crest(s, p, chosen));
                }
            }
            else
            {
                ToolItem item = inspectedTool;
                if (item.DisplayAmountText)
                {
                    Label(LocalText.F("Usos de {0} · {1} / {2}", s.Settings.Name(p.Index),
                        Math.Max(0, p.Data.GetToolData(item.name).AmountLeft),
                        Math.Max(0, ToolItemManager.GetToolStorageAmount(item))));
                }
                if (item.Usage.SilkRequired > 0)
                {
                    Label(LocalText.F("Coste de seda · {0}", item.Usage.SilkRequired), true);
                }
                string currentLocation = current ? ToolLocation(p, current, item.name) : "";
                Label(currentLocation.Length > 0 ? LocalText.F("Equipado en {0}", currentLocation)
                    : "Sin equipar", true);
                Label("DÓNDE EQUIPAR", true);
                bool fits = false;
                if (current != null)
                {
                    for (int i = 0; i < current.Slots.Length; i++)
                    {
                        // Only slots of the tool's type that this player has unlocked are offered.
                        if (current.Slots[i].Type != item.Type ||
                            !PlayerEquipment.SlotUnlocked(p, current, i))
                        {
                            continue;
                        }
                        fits = true;
                        bool equipped = EquippedAt(p, current, i) == item.name;
                        // The slot already holding this tool is drawn highlighted and disabled.
                        GUI.enabled = old && canChange && item.IsUnlockedNotHidden && !equipped;
                        if (MenuArt.Button(SlotLabel(current, i) +
                            LocalText.T(equipped ? " · equipada" : " · equipar"),
                            small, equipped, "equipment:target:" + i))
                        {
                            // The lambda runs immediately inside Change, so it reads this
                            // iteration's i before the loop advances.
                            Change(p, () => PlayerEquipment.Slot(s, p, current, i, item));
                        }
                    }
                }
                for (int i = 0; i < extras.Length; i++)
                {
                    PlayerEquipment.ExtraSlot slot = extras[i];
                    if (slot.Type != item.Type) continue;
                    fits = true;
                    bool equipped = p.Data.ExtraToolEquips.GetData(slot.Id).EquippedTool == item.name;
                    GUI.enabled = old && canChange && item.IsUnlockedNotHidden && !equipped;
                    if (MenuArt.Button(LocalText.T("Extra") + " · " +
                        LocalText.T(PlayerEquipment.Kind(slot.Type)) + LocalText.T(equipped ? " · equipada" : " · equipar"),
                        small, equipped, "equipment:target-extra:" + slot.Id))
                    {
                        Change(p, () => PlayerEquipment.Extra(s, p, slot, item));
                    }
                }
                // Shown when neither the crest nor the extras have a slot of this tool's type.
                if (!fits)
                {
                    Label("Tu blasón no tiene una ranura abierta compatible.", true);
                }
                if (currentLocation.Length > 0)
                {
                    Label("Elegir otra ranura mueve esta herramienta dentro de tu equipo. Los otros blasones conservan su configuración.", true);
                }
            }
            GUI.enabled = old;
            // When changes are blocked, the page explains why: the player's restriction if one
            // exists, otherwise the bench requirement.
            if (!canChange)
            {
                string restriction = PlayerEquipment.Restriction(p);
                Label(restriction.Length > 0 ? restriction
                    : "Para equipar, acerca esta Hornet al banco donde descansa P1. Puedes seguir consultando los objetos.", true);
            }
        }
        /// <summary>
        /// Builds the slot caption from the 1-based slot number and the slot kind. Red and Skill
        /// slots add the attack direction: up, down, or principal for any other binding. For
        /// example, index 0 of a Red slot bound Up reads Ranura 1, its kind, then arriba, each part
        /// passed through LocalText.
        /// </summary>
        private static string SlotLabel(ToolCrest crest, int index)
        {
            ToolCrest.SlotInfo slot = crest.Slots[index];
            string binding = slot.Type is ToolItemType.Red or ToolItemType.Skill
                ? (slot.AttackBinding == AttackToolBinding.Up ? " · arriba"
                    : slot.AttackBinding == AttackToolBinding.Down ? " · abajo" : " · principal") : "";
            return LocalText.F("Ranura {0}", index + 1) + " · " +
                LocalText.T(PlayerEquipment.Kind(slot.Type)) + LocalText.T(binding);
        }
        /// <summary>
        /// Name of the tool in the crest slot. Returns an empty string when the crest has no saved
        /// slot list, the index is past its end, or the slot is empty.
        /// </summary>
        private static string EquippedAt(PlayerSlot p, ToolCrest crest, int index)
        {
            List<ToolCrestsData.SlotData> slots = p.Data.ToolEquips.GetData(crest.name).Slots;
            return slots != null && index < slots.Count ? (slots[index].EquippedTool ?? "") : "";
        }
        /// <summary>
        /// Caption of the first crest slot holding the tool, then of the first extra slot holding
        /// it, and an empty string if neither does. The catalog and detail view use a non-empty
        /// result to mark the tool as equipped.
        /// </summary>
        private string ToolLocation(PlayerSlot p, ToolCrest crest, string id)
        {
            for (int i = 0; i < crest.Slots.Length; i++)
            {
                if (EquippedAt(p, crest, i) == id) return SlotLabel(crest, i);
            }
            foreach (PlayerEquipment.ExtraSlot slot in extras)
            {
                if (p.Data.ExtraToolEquips.GetData(slot.Id).EquippedTool == id)
                {
                    return LocalText.T("Extra") + " · " +
                        LocalText.T(PlayerEquipment.Kind(slot.Type));
                }
            }
            return "";
        }
        /// <summary>
        /// Sidebar listing every seat plus the shared tabs. Each seat shows a colored knot, its
        /// name and a state word, and clicking one goes through Navigate so a dirty draft can
        /// prompt first.
        /// </summary>
        private void DrawRoster(float left, float top)
        {
            Rect panel = MenuArt.At(PartyPanelLayout.Sidebar, left, top);
            MenuArt.Solid(panel, MenuArt.Tone(SilkMenuStyle.Selected, 0.13f));
            MenuArt.Solid(new Rect(panel.xMax + 10f, panel.y + 18f, 1f, panel.height - 36f),
                EquipmentSilkArt.Alpha(MenuArt.Thread, 0.23f));
            LocalText.Label(MenuArt.At(PartyPanelLayout.PlayersLabel, left, top),
                "JUGADORES", muted);
            foreach (PlayerSlot p in s.Slots)
            {
                // The state word is picked by the first matching case. In the lobby, P1 is
                // Principal and guests show Revisar on error or otherwise the lobby state. When
                // bound, the order is: error, lost pad, down, travelling, ready, preparing, then
                // free.
                string state = !s.Bound && p.Index == 0 ? "Principal"
                    : !s.Bound && p.Index > 0 ? s.Lobby.Get(p.Index).Error.Length > 0
                        ? "Revisar" : s.Lobby.State(p.Index)
                    : p.Error.Length > 0 ? "Revisar"
                    : !p.Connected && p.Requested ? "Sin conexión"
                    : p.Down ? "Recuperándose"
                    : s.Transports?.Has(p) == true ? "En viaje"
                    : p.Ready ? (p.Index == 0 ? "Principal" : "En partida")
                    : p.Requested ? "Preparando"
                    : "Libre";
                Rect tabRect = MenuArt.At(PartyPanelLayout.Player(p.Index), left, top);
                bool personalSelected = p.Index == selected && MenuPages.Personal(tab);
                bool pressTab = MenuArt.Button(tabRect, "", button, personalSelected,
                    "player:" + p.Index);
                Color playerColor = PlayerSlot.Colors[p.Index];
                // Selected, joined or lobby-prepared seats draw at full color. The rest are dimmed
                // to 0.6 alpha.
                playerColor.a = personalSelected || p.Requested ||
                    (!s.Bound && p.Index > 0 && s.Lobby.Has(p.Index)) ? 1f : 0.6f;
                EquipmentSilkArt.Glyph(new Rect(tabRect.x + 11f, tabRect.y + 12f, 23f, 23f),
                    EquipmentGlyph.SilkKnot, playerColor);
                GUI.color = MenuArt.Paper;
                MenuArt.LabelFitted(new Rect(tabRect.x + 45f, tabRect.y + 2f,
                    tabRect.width - 66f, 26f),
                    s.Settings.Name(p.Index), slotName, 13);
                GUI.color = MenuArt.Muted;
                MenuArt.LabelFitted(new Rect(tabRect.x + 45f, tabRect.y + 27f,
                    tabRect.width - 60f, 17f), state, slotState, 11, true);
                GUI.color = Color.white;
                if (personalSelected)
                {
                    EquipmentSilkArt.Glyph(new Rect(tabRect.xMax - 17f, tabRect.center.y - 7f,
                        14f, 14f), EquipmentGlyph.Pointer, MenuArt.Gold, true);
                }
                // Clicking the seat that is already open on a personal tab does nothing.
                if (pressTab && (p.Index != selected || !MenuPages.Personal(tab)))
                {
                    int destination = p.Index;
                    Navigate(() =>
                    {
                        DisposeEditor();
                        selected = destination;
                        // A personal tab stays open for the new seat; a shared tab switches to the
                        // summary.
                        tab = MenuPages.Personal(tab) ? tab : 0;
                        // The new seat opens in pad mode if it has joined with a pad, or if its
                        // lobby entry is of kind controller.
                        controllerMode = (s.Slots[destination].Requested &&
                            s.Slots[destination].Device != InputDevice.Null) ||
                            (!s.Bound && destination > 0 && s.Lobby.Has(destination) &&
                            s.Lobby.Get(destination).Kind.Value == "controller");
                        // Catalog reloads equipment lists for the new seat, and clearing
                        // nicknameFor reloads its name field.
                        scroll = Vector2.zero; Catalog(); nicknameFor = -1;
                        nav.Prefer("player:" + selected);
                        GUIUtility.ExitGUI();
                    });
                }
            }
            LocalText.Label(MenuArt.At(PartyPanelLayout.SessionLabel, left, top),
                "PARTIDA", muted);
            // Four shared tabs with destinations 3 to 6. Each gets the glyph 16 + visible,
            // following the enum order, and then the remote play entry is added.
            for (int visible = 0; visible < 4; visible++)
            {
                int destination = visible + 3;
                SharedTab(left, top, PartyPanelLayout.Session(visible), destination,
                    (EquipmentGlyph)(16 + visible), "tab:" + destination);
            }
            SharedTab(left, top, PartyPanelLayout.RemotePlay, RemotePlayTab,
                EquipmentGlyph.RemotePlay, "remote-play:help");
        }

        /// <summary>
        /// Draws one shared tab button that opens its destination and tints its glyph gold when
        /// active. The local selected here means "this tab is open" and hides the seat field of the
        /// same name.
        /// </summary>
        private void SharedTab(float left, float top, MenuBounds bounds,
            int destination, EquipmentGlyph glyph, string id)
        {
            Rect tabRect = MenuArt.At(bounds, left, top);
            bool selected = tab == destination;
            if (MenuArt.Button(tabRect, Tabs[destination], small, selected, id))
            {
                OpenTab(destination);
            }
            EquipmentSilkArt.Glyph(MenuArt.At(PartyPanelLayout.SessionIcon(bounds), left, top),
                glyph, selected ? MenuArt.Gold : MenuArt.Paper);
        }

        /// <summary>
        /// Binding editor page. Switching between keyboard and pad goes through Navigate and then
        /// disposes the editor, and the next pass builds a new one for the selected seat and mode.
        /// For P1, only action 11, drawn as the rescue row, is edited here. The rest of P1's
        /// bindings are shown read-only from the game's actions, or edited through the native
        /// screens in the lobby.
        /// </summary>
        private void Controls(PlayerSlot p)
        {
            Heading("CONTROLES  ·  " + s.Settings.Name(selected));
            bool isPrimary = p.Index == 0;
            GUILayout.BeginHorizontal();
            if (MenuArt.Button("Teclado y ratón", small, !controllerMode) && controllerMode)
            {
                Navigate(() => { controllerMode = false; DisposeEditor(); GUIUtility.ExitGUI(); });
            }
            if (MenuArt.Button("Mando", small, controllerMode) && !controllerMode)
            {
                Navigate(() => { controllerMode = true; DisposeEditor(); GUIUtility.ExitGUI(); });
            }
            GUILayout.EndHorizontal();
            if (editor == null)
            {
                // The editor is bound to the seat and mode of the moment it is created; any change
                // of either disposes it.
                editor = new BindingEditor(s, selected, controllerMode);
            }
            if (controllerMode)
            {
                Label(LocalText.F("Mando de captura · {0}", editor.Draft.Device == InputDevice.Null
                    ? LocalText.T("Selecciona un mando") : editor.Draft.Device.Name), true);
                GUILayout.BeginHorizontal();
                ReadOnlyCollection<InputDevice> devices = PartyControllers.Devices;
                foreach (InputDevice device in devices)
                {
                    // Capture pads exclude pads held by other seats, pads the lobby reserves away
                    // from this seat, and, for guests, the pad the lobby holds for P1.
                    if (!device.IsAttached || s.Slots.Any(x => x.Index != selected &&
                        (x.Requested || x.ExitPending) && x.Device == device) ||
                        s.Lobby.Reserved(device, selected) ||
                        (!isPrimary && s.Lobby.PrimaryActions?.Device == device))
                    {
                        continue;
                    }
                    if (MenuArt.Button("Mando " + (devices.IndexOf(device) + 1), small,
                        editor.Draft.Device == device))
                    {
                        editor.SelectController(device);
                    }
                }
                GUILayout.EndHorizontal();
            }
            Label("Dos asignaciones por acción. Selecciona una casilla, pulsa y suelta el nuevo control. × vacía la acción.", true);
            if (!isPrimary)
            {
                Label("El inventario se abre con su tecla propia. Saltar confirma, atacar o curar cancela, esprintar es la acción extra y Needolin la acción especial.", true);
            }
            GUILayout.Space(10f);
            if (isPrimary)
            {
                DrawControlRow(11, editor.Actions[11], false, "Rescate ");
            }
            else
            {
                DrawControls(editor.Actions, false);
            }
            MenuArt.Divider();
            Label((editor.Dirty ? "● CAMBIOS SIN APLICAR  ·  " : "") + editor.Status, true);
            GUILayout.BeginHorizontal();
            if (MenuArt.Button("Aplicar cambios", button))
            {
                Safe(editor.Apply);
            }
            if (MenuArt.Button("Desechar cambios", small))
            {
                // Passes the editor's dirty flag to the navigation guard together with the
                // discard, so unsaved changes get the dialog first.
                Navigate(() => { DisposeEditor(); GUIUtility.ExitGUI(); });
            }
            if (MenuArt.Button("Perfil base", small))
            {
                Safe(() => editor?.Defaults());
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Finding free keys applies to guests on keyboard only. Copying P1's profile needs a
            // bound session, because it reads P1's live actions.
            if (!isPrimary && !controllerMode && MenuArt.Button("Buscar teclas libres", small))
            {
                Safe(() => editor?.Free());
            }
            if (!isPrimary && s.Bound && MenuArt.Button("Copiar perfil de P1", small))
            {
                Safe(() => editor?.CopyPrimary());
            }
            GUILayout.EndHorizontal();
            if (!isPrimary && !controllerMode)
            {
                Toggle(s.Controls.SharedKeyboard,
                    "Permitir teclado y ratón compartidos para pruebas");
                Label("Los controles compartidos mueven a todos sus jugadores a la vez.", true);
            }
            Label("Aplica los cambios para guardarlos. Al cambiar de pantalla, perfil o jugador puedes conservarlos, aplicarlos o descartarlos.", true);
            if (isPrimary)
            {
                MenuArt.Divider();
                Label("P1 usa el perfil del juego. Para cambiarlo, abre sus ajustes de teclado o mando.", true);
                if (s.Bound) DrawControls(LocalControls.Actions(s.Primary.Actions), true);
                else PrimaryLobbyControls();
            }
        }

        /// <summary>
        /// Lays the controls out in two columns. With 18 entries, half is (18 + 1) / 2 = 9, so
        /// positions 0 to 8 fill the left column and 9 to 17 the right. An odd count leaves the
        /// right column one row shorter.
        /// </summary>
        private void DrawControls(PlayerAction[] actions, bool readOnly)
        {
            int half = (ControlOrder.Length + 1) / 2;
            for (int offset = 0; offset < half; offset++)
            {
                GUILayout.BeginHorizontal();
                for (int column = 0; column < 2; column++)
                {
                    int visible = column * half + offset;
                    if (visible >= ControlOrder.Length)
                    {
                        continue;
                    }
                    int index = ControlOrder[visible];
                    // In read-only mode, action 11 keeps its place as an empty rect of the same
                    // size, so the grid stays aligned.
                    if (readOnly && index == 11)
                    {
                        GUILayoutUtility.GetRect(420f, 43f, GUILayout.ExpandWidth(true));
                    }
                    else
                    {
                        DrawControlRow(index, actions[index], readOnly, LocalControls.Labels[index]);
                    }
                    if (column == 0) GUILayout.Space(20f);
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// One action row: a label taking 43% of the width, two key cells splitting the remaining
        /// width minus 28 units for a gap and the × button, then the ×. At 420 wide the label is
        /// 180.6 and each cell (420 - 180.6 - 28) / 2 = 105.7. Clicking a cell makes the editor
        /// listen for that cell, and × clears the action.
        /// </summary>
        private void DrawControlRow(int index, PlayerAction action, bool readOnly, string title)
        {
            var bindings = action.UnfilteredBindings;
            Rect row = GUILayoutUtility.GetRect(420f, 43f, GUILayout.ExpandWidth(true));
            float labelWidth = row.width * 0.43f;
            float keyWidth = (row.width - labelWidth - 28f) / 2f;
            LocalText.Label(new Rect(row.x, row.y, labelWidth, row.height), title, text);
            bool enabled = GUI.enabled;
            // Cells are interactive only when not read-only and, in pad mode, once a capture pad
            // is chosen.
            GUI.enabled = enabled && !readOnly && (!controllerMode ||
                (editor != null && editor.Draft.Device != InputDevice.Null));
            for (int i = 0; i < 2; i++)
            {
                Rect key = new Rect(row.x + labelWidth + i * (keyWidth + 4f), row.y + 4f, keyWidth, 34f);
                // Missing bindings show a dash. Existing ones are named for the device the action
                // prompts with.
                string label = i < bindings.Count ? LocalControls.Display(bindings[i],
                    LocalControls.PromptDevice(action)) : "—";
                string id = (readOnly ? "native-binding:" : "binding:") + index + ":" + i;
                bool listening = !readOnly && editor?.WaitingAction == index && editor.WaitingCell == i;
                if (MenuArt.KeyCap(key, label, listening, false, id))
                {
                    editor?.Listen(index, i);
                }
            }
            if (!readOnly && MenuArt.Button(new Rect(row.xMax - 20f, row.y + 8f, 20f, 28f), "×", icon,
                false, "clear:" + index))
            {
                editor?.Clear(index);
            }
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Writes the config entry only when the toggle actually changes. The navigation id is
        /// built from the entry's section and key, so each setting keeps a stable id.
        /// </summary>
        private void Toggle(ConfigEntry<bool> value, string label)
        {
            bool state = MenuArt.Toggle("toggle:" + value.Definition.Section + "." + value.Definition.Key,
                label, value.Value, text);
            if (state != value.Value)
            {
                value.Value = state;
            }
            GUILayout.Space(6f);
        }
        /// <summary>
        /// Writes the entry when the slider moves by more than 0.00001, or when the stored value is
        /// NaN or infinite, so a non-finite setting is replaced by the slider's value on the first
        /// pass.
        /// </summary>
        private void Slider(ConfigEntry<float> entry, string label, float min, float max, string suffix = "", float step = 0.01f)
        {
            float value = MenuArt.Slider("slider:" + entry.Definition.Section + "." + entry.Definition.Key,
                label, entry.Value, min, max, step, suffix, text, muted, small);
            if (float.IsNaN(entry.Value) || float.IsInfinity(entry.Value) ||
                Mathf.Abs(value - entry.Value) > 0.00001f)
            {
                entry.Value = value;
            }
            GUILayout.Space(7f);
        }

        /// <summary>
        /// Shared camera settings. Each slider states its range and step. Reset restores the stored
        /// settings and also resets the live camera, so the view responds immediately.
        /// </summary>
        private void CameraOptions()
        {
            Heading("CÁMARA COMPARTIDA");
            Toggle(s.Settings.GroupCamera, "Seguir al grupo");
            Label("Al desactivarlo, el seguimiento nativo vuelve a P1.", true);
            Toggle(s.Settings.AutomaticZoom, "Alejar para mantener al grupo visible");
            Slider(s.Settings.MaxZoom, "Máximo alejamiento", 1f, 2.2f, "×", 0.05f);
            Slider(s.Settings.CameraSmooth, "Suavizado de seguimiento", 0.08f, 0.6f, " s", 0.01f);
            Slider(s.Settings.CameraStability, "Estabilidad frente a animaciones", 0f, 1f, "", 0.05f);
            Label("Filtra las oscilaciones de animación y evita cambios continuos de zoom. El encuadre acompaña al grupo al cruzar las zonas de cámara.", true);
            Slider(s.Settings.MarginX, "Margen horizontal", 1f, 6f, "", 0.1f);
            Slider(s.Settings.MarginY, "Margen vertical", 1f, 5f, "", 0.1f);
            Label("Respeta los límites de sala y las transiciones. Las zonas de cámara se adaptan para no recortar al grupo.", true);
            if (MenuArt.Button("Restaurar ajustes de cámara", small))
            {
                s.Settings.ResetCamera();
                s.Camera.Reset();
            }
        }

        /// <summary>
        /// Section buttons for the interface tab. Choosing another section resets the scroll and
        /// moves focus to that button.
        /// </summary>
        private void InterfaceSections()
        {
            GUILayout.BeginHorizontal();
            for (int i = 0; i < InterfaceNames.Length; i++)
            {
                if (MenuArt.Button(InterfaceNames[i], small, interfacePage == i,
                    "interface:section:" + i))
                {
                    if (interfacePage != i)
                    {
                        interfacePage = i;
                        scroll = Vector2.zero;
                        nav.Prefer("interface:section:" + i);
                    }
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws the active interface section; any value outside 0 and 1 falls to the sounds
        /// section. ShowBadges appears in two sections bound to the same entry. Detailed badges are
        /// disabled while badges are off.
        /// </summary>
        private void InterfaceOptions()
        {
            switch(interfacePage)
            {
                case 0:
                    Heading("HUD DEL GRUPO");
                    Rect preview = GUILayoutUtility.GetRect(
                        200f, 136f, GUILayout.ExpandWidth(true));
                    hud.Preview(preview, selected);
                    Label("Vista previa · " + s.Settings.Name(selected) +
                        ". P1–P8 comparten el mismo diseño.", true);
                    Toggle(s.Settings.ShowHud, "Mostrar el HUD del grupo");
                    Toggle(s.Settings.ShowBadges, "Nombres sobre P1–P8");
                    Slider(s.Settings.HudScale, "Tamaño del HUD", 0.7f, 1.4f, "", 0.05f);
                    GUILayout.BeginHorizontal();
                    if (MenuArt.Button("Arriba, centrado", small,
                        s.Settings.HudAnchor.Value == 0)) s.Settings.HudAnchor.Value = 0;
                    if (MenuArt.Button("Abajo, centrado", small,
                        s.Settings.HudAnchor.Value == 1)) s.Settings.HudAnchor.Value = 1;
                    GUILayout.EndHorizontal();
                    Toggle(s.Settings.HudTools, "Herramientas activas y usos restantes");
                    Toggle(s.Settings.HudNumbers, "Cantidad de seda bajo el carrete");
                    Label("La vida se muestra con máscaras. Las monedas y los avisos de campaña son comunes.", true);
                    break;
                case 1:
                    Heading("IDENTIFICAR A LOS JUGADORES");
                    Toggle(s.Settings.ShowBadges, "Nombres sobre P1–P8");
                    bool old = GUI.enabled;
                    GUI.enabled = old && s.Settings.ShowBadges.Value;
                    Toggle(s.Settings.DetailedBadges, "Añadir vida y seda a los nombres");
                    GUI.enabled = old;
                    Toggle(s.Settings.EdgeMarkers, "Indicar compañeros fuera de cámara");
                    Toggle(s.Settings.TintPlayers, "Color propio en la tela de P1–P8");
                    Label("Elige nombre, color de tela y color de interfaz en Aspecto de cada jugador.", true);
                    if (MenuArt.Button("Editar aspecto de " + s.Settings.Name(selected), small))
                    {
                        OpenTab(7);
                    }
                    Label("El HUD y los nombres se ocultan en los menús y pausas nativos.", true);
                    break;
                case 2:
                default:
                    Heading("AVISOS Y SONIDO");
                    Toggle(s.Settings.PartyHints, "Avisos de conexión y ayudas de rescate");
                    Toggle(s.Settings.GuestInteractionPrompts,
                        "Avisos de interacción de los invitados");
                    Label("Las ayudas aparecen al quedar fuera de cámara y muestran las teclas o botones de cada jugador. Los avisos esperan a que cierres el menú.", true);
                    Toggle(s.Settings.MenuSounds, "Sonidos del juego al manejar F8");
                    break;
            }
            MenuArt.Divider();
            if (MenuArt.Button("Restaurar ajustes de interfaz", small))
            {
                s.Settings.ResetInterface();
            }
        }

        /// <summary>
        /// Shared co-op settings: difficulty, lighting mode, group exit waits, rumble, recovery,
        /// rescue and the menu key. Some sliders are drawn only when their mode applies: the death
        /// wait when revival is automatic, and the off-screen delay when off-screen recovery is on.
        /// </summary>
        private void Options()
        {
            Heading("AJUSTES DEL COOPERATIVO");
            DifficultyOptions();
            MenuArt.Divider();
            Label("ILUMINACIÓN", true);
            if (MenuArt.Button("Una luz ambiental compartida", small, s.Settings.Lighting.Value == 0))
            {
                s.Settings.Lighting.Value = 0;
            }
            if (MenuArt.Button("Repartir intensidad entre las Hornets", small, s.Settings.Lighting.Value == 1))
            {
                s.Settings.Lighting.Value = 1;
            }
            Label("La luz compartida evita sumar el brillo ambiental al juntar personajes. Los efectos de ataques y herramientas se conservan.", true);
            Label("En grupo se ocultan la capa de oscuridad personal y los efectos de pantalla de estado. Se conservan las animaciones de cada personaje.", true);
            MenuArt.Divider();
            Toggle(s.Settings.WaitForParty, "Esperar al grupo antes de cambiar de sala");
            Slider(s.Settings.ExitWait, "Espera base de salida", 1f, 10f, " s", 0.5f);
            Slider(s.Settings.ExitExtraWait, "Segundos extra por compañero", 0f, 5f, " s", 0.5f);
            Slider(s.Settings.ExitSpeedBonus, "Velocidad extra por compañero en la misma salida", 0f, 300f, " %", 10f);
            Label("Cuantos más compañeros estén en la misma salida, más rápido avanza la espera.", true);
            Label("Si todos llegan, el cambio es inmediato. Al agotarse la espera gana el destino con más jugadores; en empate, la primera propuesta. Arriba o abajo para entrar por una puerta.", true);
            // The cancel button for the group's exit wait appears only while one is pending.
            if (s.Transitions.Pending &&
                MenuArt.Button("Cancelar la espera del grupo", small))
            {
                Safe(s.Transitions.WithdrawParty);
            }
            MenuArt.Divider();
            Toggle(s.Settings.PerPlayerRumble, "Vibración independiente por mando");
            Slider(s.Settings.RumbleStrength, "Intensidad de vibración", 0f, 1f, "", 0.05f);
            Label("Respeta las opciones de vibración del juego. Los efectos del entorno se comparten; los de cada Hornet van a su mando.", true);
            MenuArt.Divider();
            Label("RECUPERACIÓN DE COMPAÑEROS", true);
            Toggle(s.Settings.ManualRevival, "Revivir solo con banco o curación sobrante");
            if (s.Settings.ManualRevival.Value)
            {
                Label("Al sentarse un compañero, las Hornets caídas reviven junto al banco. Las máscaras que sobran al curarse con seda también sirven para revivirlas.", true);
            }
            else
            {
                Slider(s.Settings.DeathRecovery, "Espera al perder toda la vida", 1f, 60f, " s", 0.25f);
            }
            Slider(s.Settings.HazardRecovery, "Espera tras caer en un peligro", 0.25f, 2f, " s", 0.05f);
            Slider(s.Settings.RecoveryProtection, "Protección al reaparecer", 0.5f, 3f, " s", 0.05f);
            Label("La espera avanza durante la partida. Si falta suelo seguro, la Hornet espera y vuelve a intentarlo. Pausa, F8 y desconexión conservan su tiempo.", true);
            Toggle(s.Settings.OffscreenRecovery, "Recuperar jugadores fuera de cámara");
            if (s.Settings.OffscreenRecovery.Value)
            {
                Slider(s.Settings.OffscreenRecoveryDelay, "Tiempo fuera de cámara", 1f, 60f, " s", 1f);
            }
            MenuArt.Divider();
            Toggle(s.Settings.RescueEnabled, "Activar rescate con hilo de seda");
            Label("El rescate consume hasta 3 puntos de seda. También funciona con la reserva vacía.", true);
            Slider(s.Settings.RescueHold, "Mantener para activar", 0.15f, 1f, " s", 0.05f);
            Slider(s.Settings.RescueCooldown, "Espera entre rescates", 5f, 60f, " s", 1f);
            Slider(s.Settings.RescueSpeed, "Velocidad máxima del hilo", 8f, 32f, "", 0.5f);
            Slider(s.Settings.RescueDuration, "Duración máxima del vuelo", 2f, 8f, " s", 0.25f);
            GUILayout.BeginHorizontal();
            Label("Abrir menú cooperativo", false);
            // The menu key can be one of four function keys. The highlighted one is the current
            // main key.
            foreach (KeyCode key in new[] { KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11 })
            {
                if (MenuArt.Button(key.ToString(), small, s.Settings.MenuKey.Value.MainKey == key))
                {
                    Safe(() =>
                    {
                        // CheckGlobalKey throws on a conflict. Safe then shows the message, and
                        // the assignment below never runs.
                        CheckGlobalKey(key);
                        s.Settings.MenuKey.Value = new KeyboardShortcut(key);
                    });
                }
            }
            GUILayout.EndHorizontal();
            Label("Los ajustes se guardan al cerrar F8. Los controles se guardan con Aplicar cambios.", true);
            if (MenuArt.Button("Restaurar ajustes de rescate", small))
            {
                Safe(() =>
                {
                    // F6 is checked against the players' keys, but not against P1's rescue
                    // bindings, before the rescue settings and P1's rescue binding are reset.
                    CheckGlobalKey(KeyCode.F6, false);
                    s.Settings.ResetRescue();
                    s.Controls.ResetPrimaryRescue();
                });
            }
        }

        /// <summary>
        /// Throws InvalidOperationException if the key collides with P1's rescue bindings (when
        /// includeRescue is set) or with any key in a requested seat's actions. The message names
        /// the reserved use or the player. Callers run it inside Safe, so the message becomes the
        /// status text.
        /// </summary>
        private void CheckGlobalKey(KeyCode key, bool includeRescue = true)
        {
            Key native = LocalControls.NativeKey(key);
            if (includeRescue)
            {
                BindingSource[] rescue = s.Controls.PrimaryRescueBindings(false);
                if (rescue != null)
                {
                    foreach (BindingSource binding in rescue)
                    {
                        if (LocalControls.Overlaps(new KeyBindingSource(native), binding))
                        {
                            throw new InvalidOperationException("Tecla reservada para el menú o el rescate de P1.");
                        }
                    }
                }
            }
            foreach (PlayerSlot slot in s.Slots)
            {
                if (!slot.Requested || slot.Actions == null)
                {
                    continue;
                }
                foreach (PlayerAction action in slot.Actions.Actions)
                {
                    foreach (BindingSource binding in action.UnfilteredBindings)
                    {
                        if (!(binding is KeyBindingSource keys))
                        {
                            continue;
                        }
                        // A key binding can combine several keys, and each included key is
                        // compared on its own.
                        for (int i = 0; i < keys.Control.IncludeCount; i++)
                        {
                            if (LocalControls.Overlaps(native, keys.Control.GetInclude(i)))
                            {
                                throw new InvalidOperationException("Esa tecla la utiliza " + s.Settings.Name(slot.Index) + ".");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies an equipment change, then saves the player and reloads the catalog. The reload
        /// resets the detail view and slot choice, so the pass ends afterwards. The success status
        /// is set only when the save worked; a throw anywhere is reported by Safe.
        /// </summary>
        private void Change(PlayerSlot p, Action action)
        {
            Safe(() =>
            {
                action();
                bool saved = s.TrySave(p);
                Catalog();
                if (saved)
                {
                    s.Status = LocalText.F("Equipo de {0} actualizado.", s.Settings.Name(p.Index));
                }
                GUIUtility.ExitGUI();
            });
        }

        /// <summary>
        /// Clickable card used for crests, slots and tools. It registers with focus navigation,
        /// uses detail as its tooltip, and returns true on a mouse click or a navigation
        /// activation, playing the submit sound either way. GUI.color is restored in finally. The
        /// accent uses the selected seat's color through this.selected, because the selected
        /// parameter only means "highlight this card".
        /// </summary>
        private bool EquipmentCard(string id, NativeHudArt.Image image, string label, string detail, bool selected = false, bool locked = false)
        {
            Rect card = GUILayoutUtility.GetRect(210f, 64f, GUILayout.ExpandWidth(true));
            bool hover = GUI.enabled && card.Contains(Event.current.mousePosition);
            Color color = GUI.color;
            try
            {
                MenuArt.Solid(card, new Color(0.08f, 0.1f, 0.13f, selected ? 0.85f : hover ? 0.65f : 0.32f));
                Color accent = locked ? MenuArt.Muted : PlayerSlot.Colors[this.selected];
                MenuArt.Solid(new Rect(card.x + 5f, card.yMax - 1f, card.width - 10f, 1f),
                    new Color(accent.r, accent.g, accent.b, selected ? 0.85f : 0.23f));
                PanelNavigation current = PanelNavigation.Current;
                current?.Register(id, card, MenuControlKind.Button);
                current?.Hover(id, card);
                // An invisible button covers the card for clicks. The art and text are drawn after
                // it, so they paint on top.
                bool clicked = GUI.Button(card, new GUIContent("", detail), button);
                if (clicked)
                {
                    current?.Mouse(id);
                }
                current?.Mark(id, card);
                bool pressed = clicked | (current?.Activate(id) ?? false);
                if (pressed)
                {
                    NativeMenuAudio.Play(MenuSound.Submit);
                }
                GUI.color = Color.white;
                // When no native icon is drawn, a placeholder glyph fills its place: one kind for
                // locked cards, another for the rest.
                if (!MenuArt.NativeIcon(new Rect(card.x + 8f, card.y + 8f, 43f, 46f), image,
                    locked ? MenuArt.Muted : MenuArt.Paper))
                {
                    MenuArt.HudGlyph(new Rect(card.x + 13f, card.y + 13f, 32f, 36f), locked ? 1 : 4, MenuArt.Muted);
                }
                MenuArt.LabelFitted(new Rect(card.x + 59f, card.y + 5f, card.width - 67f, 32f), label, text, 12, true);
                GUI.color = selected ? accent : MenuArt.Muted;
                MenuArt.LabelFitted(new Rect(card.x + 59f, card.y + 35f, card.width - 67f, 24f), detail, muted, 11, true);
                return pressed;
            }
            finally
            {
                GUI.color = color;
            }
        }

        /// <summary>
        /// Difficulty buttons store indices 0 to 3. The reduction is shown as (1 - factor) * 100
        /// with at most one decimal, so a factor of 0.8 reads as 20%. The player count is the
        /// living count when bound and the lobby count, at least 1, otherwise. Index 3 adds the
        /// shared-damage note.
        /// </summary>
        private void DifficultyOptions()
        {
            Label("DIFICULTAD DEL GRUPO", true);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < DifficultyNames.Length; i++)
            {
                if (MenuArt.Button(DifficultyNames[i], button, s.Settings.Difficulty.Value == i, "difficulty:" + i))
                {
                    s.Settings.Difficulty.Value = i;
                }
            }
            GUILayout.EndHorizontal();
            Label("Más dificultad, menos daño para cada jugador.");
            int players = s.Bound ? s.Damage.Living : Math.Max(1, s.Lobby.Count);
            double factor = DamageRules.PartyFactor(s.Settings.Difficulty.Value, players);
            Label(LocalText.F("Reducción del {0}% de daño por jugador con {1} jugadores.",
                ((1d - factor) * 100d).ToString("0.#"), players), true);
            Label("Se aplica a todos los ataques, herramientas y habilidades.", true);
            if (s.Settings.Difficulty.Value == 3)
            {
                Label("Experto: el daño de un jugador se reparte entre todo el grupo.", true);
            }
            if (MenuArt.Button("Restaurar dificultad normal", small, false, "combat:reset"))
            {
                s.Settings.ResetDifficulty();
            }
        }

        /// <summary>
        /// Lobby version of a seat's summary. P1 gets its device choices. A prepared guest can
        /// change device, set controls or leave the group. An empty seat gets the join options.
        /// </summary>
        private void LobbyPlayer(PlayerSlot p)
        {
            Label("Prepara el grupo antes de empezar. Los controles se guardan con Aplicar cambios.", true);
            if (p.Index == 0)
            {
                PrimaryLobbyControls();
                return;
            }
            if (s.Lobby.Has(p.Index))
            {
                PartyLobby.Seat seat = s.Lobby.Get(p.Index);
                Label(s.Lobby.State(p.Index));
                Label(seat.Device?.Name ?? "Selecciona un mando", true);
                if (MenuArt.Button("Cambiar dispositivo", small))
                {
                    Safe(() =>
                    {
                        // Changing device removes the prepared entry and its editor, so the seat
                        // goes back to the join options.
                        s.Lobby.Remove(p.Index);
                        DisposeEditor();
                    });
                }
                if (MenuArt.Button("Asignar controles", button))
                {
                    OpenTab(1);
                }
                if (MenuArt.Button("Retirar del grupo preparado", small))
                {
                    Safe(() => s.Lobby.Remove(p.Index));
                }
            }
            else
            {
                JoinOptions(p);
            }
            MenuArt.Divider();
            if (MenuArt.Button("Nombre y colores", small))
            {
                OpenTab(7);
            }
            Label("Las secuencias protegidas y la búsqueda de suelo seguro pueden retrasar la aparición del grupo.", true);
        }

        /// <summary>
        /// P1's lobby settings. The native binding screens open through Navigate, so a dirty draft
        /// gets the dialog first. Device choices are automatic, keyboard only, or one specific free
        /// pad.
        /// </summary>
        private void PrimaryLobbyControls()
        {
            Label("P1 conserva las asignaciones del juego. Puedes editarlas aquí antes de empezar.", true);
            if (nativeControls != null)
            {
                if (MenuArt.Button("Abrir teclado de P1", button))
                {
                    Navigate(() => nativeControls(false));
                }
                if (MenuArt.Button("Abrir mando de P1", button))
                {
                    Navigate(() => nativeControls(true));
                }
            }
            Label("Dispositivo de P1", true);
            HeroActions actions = s.Lobby.PrimaryActions;
            if (MenuArt.Button("Automático · mandos libres", small, actions != null && !s.Lobby.PrimaryPinned))
            {
                Safe(() => s.Lobby.SelectPrimary(null));
            }
            if (MenuArt.Button("Teclado y ratón", small,
                s.Lobby.PrimaryPinned && s.Lobby.PrimaryReservation == InputDevice.Null))
            {
                Safe(() => s.Lobby.SelectPrimary(InputDevice.Null));
            }
            ReadOnlyCollection<InputDevice> devices = PartyControllers.Devices;
            foreach (InputDevice device in devices)
            {
                if (!device.IsAttached || s.Lobby.Reserved(device, -1))
                {
                    continue;
                }
                if (MenuArt.Button(LocalText.F("Mando {0} · {1}", devices.IndexOf(device) + 1, device.Name),
                    small, actions?.Device == device))
                {
                    Safe(() => s.Lobby.SelectPrimary(device));
                }
            }
            Label("Pulsa Start en un mando libre para unirte.", true);
            Label("Los mandos reservados para P2–P8 no controlan a P1. Reasigna un mando desconectado antes de empezar.", true);
        }

        /// <summary>
        /// Reports page, or the test tools subpage when testPage is set. It shows the mod and game
        /// versions and the summary, saves logs and opens the report folder. The issue tracker
        /// opens only after confirmation. The debug toggle shows the stored state: turning it on
        /// asks for confirmation before anything changes, and turning it off applies at once.
        /// </summary>
        private void Reports()
        {
            if (testPage)
            {
                DrawTestTools();
                return;
            }
            Heading("INFORMES");
            Label(LocalText.F("Mod {0} · Silksong {1}", "0.211.0", Application.version), true);
            string summary = diagnostic(false);
            if (summary.Length > 0)
            {
                Label(summary, true);
            }
            Label("Guarda el ZIP, abre GitHub Issues y adjúntalo a una incidencia nueva o a un comentario.");
            if (MenuArt.Button("Guardar registros (.zip)", button, false, "reports:save"))
            {
                reportStatus = saveLogs();
            }
            if (MenuArt.Button("Abrir carpeta de informes", small, false, "reports:folder"))
            {
                folder();
            }
            if (MenuArt.Button("Abrir GitHub Issues", button, false, "reports:issues"))
            {
                AskReportConfirmation(ReportConfirmation.Browser);
            }
            if (reportStatus.Length > 0)
            {
                Label(reportStatus, true);
            }
            MenuArt.Divider();
            PartyTestTools testTools = s.TestTools;
            bool debug = MenuArt.Toggle("test:debug", "Modo de depuración", testTools.Enabled, text,
                DebugHelp, EquipmentGlyph.Debug);
            if (debug && !testTools.Enabled)
            {
                AskReportConfirmation(ReportConfirmation.Debug);
            }
            if (!debug && testTools.Enabled)
            {
                testTools.SetEnabled(false);
            }
            if (!testTools.Enabled)
            {
                return;
            }
            if (MenuArt.Button("Viajar a una sala · F10", small, false, "test:travel"))
            {
                OpenTestTravel(false);
                GUIUtility.ExitGUI();
            }
            if (MenuArt.Button("Herramientas de prueba", small, false, "test:tools"))
            {
                testPage = true;
                scroll = Vector2.zero;
                nav.Prefer("test:tools:back");
                GUIUtility.ExitGUI();
            }
        }

        /// <summary>
        /// Opens the confirmation modal for the given action. It drops text focus, moves focus to
        /// Cancel and ends the pass, so the modal draws from the next pass.
        /// </summary>
        private void AskReportConfirmation(ReportConfirmation confirmation)
        {
            reportConfirmation = confirmation;
            GUI.FocusControl(null);
            nav.Prefer("reports:cancel");
            GUIUtility.ExitGUI();
        }

        /// <summary>
        /// Closes the modal and returns focus to the control that opened it: the issues button, the
        /// act three button or the debug toggle.
        /// </summary>
        private void CancelReportConfirmation()
        {
            nav.Prefer(reportConfirmation == ReportConfirmation.Browser ? "reports:issues"
                : reportConfirmation == ReportConfirmation.ActThree ? "test:act-three" : "test:debug");
            reportConfirmation = ReportConfirmation.None;
        }

        /// <summary>
        /// Modal confirmation centred on the panel, 710 by 256. Both buttons first close the
        /// dialog. Confirm then runs the chosen action, and the pass always ends afterwards.
        /// </summary>
        private void DrawReportConfirmation(Rect panel)
        {
            ReportConfirmation confirmation = reportConfirmation;
            bool browser = confirmation == ReportConfirmation.Browser;
            bool actThree = confirmation == ReportConfirmation.ActThree;
            Rect dialog = new Rect(panel.center.x - 355f, panel.center.y - 128f, 710f, 256f);
            MenuArt.Solid(panel, new Color(0.03f, 0.055f, 0.045f, 0.65f));
            MenuArt.Panel(dialog, false, false);
            GUILayout.BeginArea(new Rect(dialog.x + 36f, dialog.y + 38f, dialog.width - 72f, dialog.height - 76f));
            Heading(browser ? "Abrir GitHub Issues"
                : actThree ? "Preparar la entrada al acto 3" : "Activar modo de depuración");
            Label(browser ? "Se abrirá GitHub Issues en tu navegador."
                : actThree ? "Usa una partida de pruebas. Derrota a Madre Seda y mantén el Needolin para iniciar la secuencia del acto 3. Completarla cambia la partida."
                : "Este modo sirve para probar el mod. Úsalo solo en una partida de pruebas.");
            GUILayout.Space(18f);
            GUILayout.BeginHorizontal();
            bool cancel = MenuArt.Button("Cancelar", small, false, "reports:cancel");
            bool confirm = MenuArt.Button(browser ? "Abrir navegador"
                : actThree ? "Preparar la entrada al acto 3" : "Activar modo de depuración",
                small, false, "reports:confirm");
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            if (!cancel && !confirm)
            {
                return;
            }
            // Closing first means the modal is already gone even if the confirmed action throws.
            CancelReportConfirmation();
            if (confirm)
            {
                if (browser)
                {
                    Application.OpenURL(IssuesUrl);
                }
                else if (actThree)
                {
                    s.TestTools.ArmActThree();
                }
                else
                {
                    s.TestTools.SetEnabled(true);
                }
            }
            GUIUtility.ExitGUI();
        }

        /// <summary>
        /// Capture controls and the detailed diagnostic text, shown at the bottom of the test tools
        /// page. Live capture appears only when its callback was supplied, and its label follows
        /// whether a capture is running.
        /// </summary>
        private void DrawAdvancedReports()
        {
            MenuArt.Divider();
            Heading("Diagnóstico avanzado");
            if (MenuArt.Button("Capturar informe de esta sala", small, false, "reports:technical"))
            {
                capture();
            }
            if (liveCapture != null && MenuArt.Button(RuntimeDiagnostics.Active
                ? "Detener diagnóstico en directo" : "Diagnóstico en directo (120 s)",
                small, false, "reports:live"))
            {
                liveCapture();
            }
            Toggle(s.Settings.RecordActivity, "Guardar historial automático de la partida");
            string details = diagnostic(true);
            if (details.Length > 0)
            {
                Label(details, true);
            }
        }

        /// <summary>
        /// True only while the room picker is open and was opened through the shortcut. In that
        /// case, leaving the picker closes the whole panel.
        /// </summary>
        internal bool ShortcutTravel => shortcutTravel && testTravel;

        /// <summary>
        /// Opens the room picker on the reports tab and remembers the previous tab for Closed.
        /// Zone, room, search and page are cleared so each opening starts at the zone list.
        /// </summary>
        internal void OpenTestTravel(bool shortcut)
        {
            testReturnTab = tab;
            tab = ReportsTab;
            testTravel = true;
            shortcutTravel = shortcut;
            testProbeOnArrival = false;
            testZone = null;
            testRoom = null;
            testSearch = "";
            testRoomPage = 0;
            scroll = Vector2.zero;
            nav.Prefer("test:back");
        }

        /// <summary>
        /// Leaves the picker. From the shortcut it closes the panel; otherwise it returns to the
        /// reports page with focus on the travel button.
        /// </summary>
        private void CloseTestTravel()
        {
            if (shortcutTravel)
            {
                close();
                return;
            }
            testTravel = false;
            testRoom = null;
            scroll = Vector2.zero;
            nav.Prefer("test:travel");
        }

        /// <summary>
        /// Three-level room picker: zones, then rooms, then a room's entry gates. Arming a gate
        /// closes the panel so travel can start. Searching filters rooms by internal name or zone
        /// name across every zone, or within the chosen zone.
        /// </summary>
        private void DrawTestTravel()
        {
            if (MenuArt.Button("Volver", small, false, "test:back"))
            {
                if (testRoom != null)
                {
                    testRoom = null;
                    scroll = Vector2.zero;
                }
                else
                {
                    CloseTestTravel();
                }
                GUIUtility.ExitGUI();
            }
            Heading("Viajar a una sala");
            IReadOnlyList<DebugRoomCatalog.Room> rooms = s.TestTools.Catalog.Rooms();
            if (!s.TestTools.Available || rooms.Count == 0)
            {
                Label("El selector de salas está disponible durante la partida.", true);
                return;
            }
            DebugRoomCatalog.Room room = testRoom;
            if (room != null)
            {
                Label(ZoneName(room.Zone) + " · " + room.Scene);
                Label("Elige una entrada de la sala.", true);
                // The probe toggle exists only while a probe can start; otherwise the flag is
                // forced to false.
                testProbeOnArrival = s.TestTools.Probe.CanStart && MenuArt.Toggle("test:probe-on-arrival",
                    "Probar cooperativo al llegar", testProbeOnArrival, text);
                foreach (string gate in room.Gates)
                {
                    // The panel closes only if ArmTravel accepts the room and gate.
                    if (MenuArt.Button(gate, small, false, "test:gate:" + gate) &&
                        s.TestTools.ArmTravel(room.Scene, gate, testProbeOnArrival))
                    {
                        CloseFromGui();
                    }
                }
                return;
            }
            Label("Buscar por zona o por nombre interno de sala.", true);
            GUI.SetNextControlName("test:search");
            string search = GUILayout.TextField(testSearch, 80);
            if (search != testSearch)
            {
                testSearch = search;
                testRoomPage = 0;
            }
            // With no search text and no zone chosen, the page lists the distinct zones in catalog
            // order and stops.
            if (testSearch.Trim().Length == 0 && !testZone.HasValue)
            {
                foreach (GlobalEnums.MapZone zone in rooms.Select(r => r.Zone).Distinct())
                {
                    if (MenuArt.Button(ZoneName(zone), small, false, "test:zone:" + zone))
                    {
                        testZone = zone;
                        testRoomPage = 0;
                        scroll = Vector2.zero;
                        GUIUtility.ExitGUI();
                    }
                }
                return;
            }
            if (testZone.HasValue && MenuArt.Button("Todas las zonas", small, false, "test:all"))
            {
                testZone = null;
                testRoomPage = 0;
                scroll = Vector2.zero;
                GUIUtility.ExitGUI();
            }
            string query = testSearch.Trim();
            // Zones whose display name contains the query. A room matches if it passes the zone
            // filter and either its scene name or its zone name contains the query; with an empty
            // query the whole zone is listed.
            HashSet<GlobalEnums.MapZone> matchingZones = query.Length == 0 ? null
                : rooms.Select(r => r.Zone).Distinct()
                    .Where(zone => ZoneName(zone).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    .ToHashSet();
            DebugRoomCatalog.Room[] matches = rooms.Where(r =>
                (!testZone.HasValue || r.Zone == testZone.Value) &&
                (matchingZones == null || r.Scene.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    matchingZones.Contains(r.Zone))).ToArray();
            if (matches.Length == 0)
            {
                Label("No se encontraron salas.", true);
                return;
            }
            // Pages of 20 rooms. For example, 45 matches give lastPage (45 - 1) / 20 = 2, so pages
            // 0 to 2, and page 2 shows the last 5. The stored page is clamped because the match
            // count can shrink between passes.
            int lastPage = (matches.Length - 1) / RoomsPerPage;
            testRoomPage = Math.Min(testRoomPage, lastPage);
            if (lastPage > 0)
            {
                GUILayout.BeginHorizontal();
                if (testRoomPage > 0 && MenuArt.Button("Anterior", small, false, "test:prev"))
                {
                    testRoomPage--;
                    GUIUtility.ExitGUI();
                }
                if (testRoomPage < lastPage && MenuArt.Button("Siguiente", small, false, "test:next"))
                {
                    testRoomPage++;
                    GUIUtility.ExitGUI();
                }
                GUILayout.EndHorizontal();
            }
            foreach (DebugRoomCatalog.Room entry in matches.Skip(testRoomPage * RoomsPerPage).Take(RoomsPerPage))
            {
                if (MenuArt.Button(!testZone.HasValue ? ZoneName(entry.Zone) + " · " + entry.Scene : entry.Scene,
                    small, false, "test:room:" + entry.Scene))
                {
                    testRoom = entry;
                    scroll = Vector2.zero;
                    nav.Prefer("test:back");
                    GUIUtility.ExitGUI();
                }
            }
        }

        /// <summary>
        /// Display name for a zone. If the localization table lacks the key, the enum name is
        /// title-cased with underscores turned into spaces, so SOME_ZONE becomes Some Zone.
        /// </summary>
        private static string ZoneName(GlobalEnums.MapZone zone)
        {
            string key = zone.ToString();
            if (!TeamCherry.Localization.Language.Has(key, "Map Zones"))
            {
                return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(key.Replace('_', ' ').ToLowerInvariant());
            }
            return GameManager.GetFormattedMapZoneStringV2(zone);
        }

        /// <summary>
        /// Debug tools: damage boost, coop probe, advanced reports, act three arming, currency and
        /// capacity changes, and per-player ability toggles. Everything below the advanced reports
        /// needs TestTools.Available.
        /// </summary>
        private void DrawTestTools()
        {
            if (MenuArt.Button("Volver", small, false, "test:tools:back"))
            {
                testPage = false;
                scroll = Vector2.zero;
                nav.Prefer("test:tools");
                GUIUtility.ExitGUI();
            }
            Heading("Herramientas de prueba");
            PartyTestTools testTools = s.TestTools;
            bool boost = MenuArt.Toggle("test:damage", "Daño del grupo ×25", testTools.DamageBoost, text);
            if (boost != testTools.DamageBoost)
            {
                testTools.SetDamageBoost(boost);
            }
            if (testTools.Probe.Active)
            {
                if (MenuArt.Button("Detener prueba cooperativa", small, false, "test:probe-stop"))
                {
                    testTools.CancelProbe();
                }
            }
            else if (testTools.Probe.CanStart &&
                MenuArt.Button("Probar cooperativo en esta sala", small, false, "test:probe-start") &&
                testTools.Probe.Start(null))
            {
                CloseFromGui();
            }
            if (testTools.Probe.Status.Length > 0)
            {
                Label(testTools.Probe.Status, true);
            }
            DrawAdvancedReports();
            MenuArt.Divider();
            if (!testTools.Available)
            {
                Label("Las pruebas están disponibles en una sala libre.", true);
                return;
            }
            if (testTools.ActThreeArmed)
            {
                Label("Prueba del acto 3 preparada para esta sala.", true);
            }
            else if (testTools.CanArmActThree &&
                MenuArt.Button("Preparar la entrada al acto 3", small, false, "test:act-three"))
            {
                AskReportConfirmation(ReportConfirmation.ActThree);
            }
            if (MenuArt.Button("Añadir 100 rosarios", small, false, "test:rosaries"))
            {
                testTools.AddRosaries();
            }
            // Capacity is read from the primary player's data and shown as the whole group's.
            Label(LocalText.F("Capacidad del grupo · {0} máscaras · {1} seda",
                s.Primary.Data.CurrentMaxHealth, s.Primary.Data.CurrentSilkMax));
            GUILayout.BeginHorizontal();
            if (MenuArt.Button("Añadir 1 máscara", small, false, "test:mask-add"))
            {
                testTools.ChangeCapacity(true, 1);
            }
            if (MenuArt.Button("Quitar 1 máscara", small, false, "test:mask-remove"))
            {
                testTools.ChangeCapacity(true, -1);
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (MenuArt.Button("Añadir 1 de seda", small, false, "test:silk-add"))
            {
                testTools.ChangeCapacity(false, 1);
            }
            if (MenuArt.Button("Quitar 1 de seda", small, false, "test:silk-remove"))
            {
                testTools.ChangeCapacity(false, -1);
            }
            GUILayout.EndHorizontal();
            Label("Los ajustes de capacidad solo se aplican en modo depuración.", true);
            GUILayout.BeginHorizontal();
            // Seat buttons cover only requested seats that IsCurrent accepts.
            for (int i = 0; i < s.Slots.Length; i++)
            {
                PlayerSlot slot = s.Slots[i];
                if (!slot.Requested || !s.IsCurrent(slot))
                {
                    continue;
                }
                Rect seat = GUILayoutUtility.GetRect(48f, 32f, GUILayout.Width(48f));
                if (MenuArt.Button(seat, "P" + (i + 1), small, i == testSeat, "test:seat:" + i))
                {
                    testSeat = i;
                }
            }
            GUILayout.EndHorizontal();
            PlayerSlot target = s.Slots[testSeat];
            // testSeat may point at a seat that has since left; the ability toggles are then not
            // drawn.
            if (!target.Requested || !s.IsCurrent(target))
            {
                return;
            }
            Label(LocalText.F("Habilidades de prueba · P{0}", testSeat + 1));
            Label("Las habilidades que actives se guardan para este jugador y se usan en modo depuración.", true);
            foreach ((TestAbility ability, string name) in TestAbilities)
            {
                // A per-player override wins; without one, the toggle shows the ability from the
                // player's own data. Flipping it stores an override.
                bool active = testTools.Override(target, ability) ?? PartyTestTools.NativeAbility(target.Data, ability);
                if (MenuArt.Toggle("test:ability:" + ability, name, active, small) != active)
                {
                    testTools.SetAbility(target, ability, !active);
                }
            }
            if (MenuArt.Button("Restaurar habilidades del jugador", small))
            {
                testTools.RestoreAbilities(target);
            }
        }

        /// <summary>
        /// Common route for every move that would leave the current draft. It clears the dialog
        /// error, text focus, binding capture and reconnection, then hands the destination and the
        /// dirty flag to the guard. If the guard leaves the request pending, the pass ends so the
        /// dialog can draw.
        /// </summary>
        private void Navigate(Action destination)
        {
            draftError = "";
            GUI.FocusControl(null);
            editor?.CancelListen();
            CancelReconnect();
            navigation.Request(editor?.Dirty == true, destination);
            if (navigation.Pending)
            {
                GUIUtility.ExitGUI();
            }
        }

        /// <summary>
        /// Hides the panel and ends the pass, since the layout being drawn is no longer valid.
        /// </summary>
        private void CloseFromGui()
        {
            close();
            GUIUtility.ExitGUI();
        }

        /// <summary>
        /// Opens the group equipment board through Navigate. The editor is disposed and focus
        /// navigation reset first, so the board starts from a clean state.
        /// </summary>
        private void OpenEquipmentBoard()
        {
            Navigate(() =>
            {
                DisposeEditor();
                nav.Closed();
                equipmentBoard.Open();
                GUIUtility.ExitGUI();
            });
        }

        /// <summary>
        /// Switches tabs through Navigate; reopening the current tab does nothing. Entering remote
        /// play records the return tab and clears its status. Any tab change leaves the test picker
        /// and tools, resets the choice and scroll, and reloads equipment lists except for remote
        /// play. Focus goes to the new tab's button, to the remote play back button, or, after
        /// leaving remote play, to the sidebar's remote play entry.
        /// </summary>
        private void OpenTab(int destination)
        {
            if (destination == tab)
            {
                return;
            }
            Navigate(() =>
            {
                DisposeEditor();
                bool protectedTab = tab == RemotePlayTab;
                if (destination == RemotePlayTab)
                {
                    remotePlayReturnTab = tab;
                    remotePlayStatus = "";
                }
                testTravel = shortcutTravel = false;
                testPage = false;
                tab = destination;
                s.Trace?.Record("menu", "page " + Tabs[tab], selected + 1);
                choice = -1;
                scroll = Vector2.zero;
                if (tab != RemotePlayTab)
                {
                    Catalog();
                }
                nav.Prefer(tab == RemotePlayTab ? "remote-play:back"
                    : protectedTab ? "remote-play:help" : "tab:" + tab);
                GUIUtility.ExitGUI();
            });
        }

        /// <summary>
        /// Resets transient state when the panel hides: dialogs, test modes, the join seat hint,
        /// reconnection and the draft guard. Shortcut travel and remote play restore the tab they
        /// were opened from. Disposing the editor sits in try, so the board, equipment state,
        /// scroll and navigation are reset even if disposing throws.
        /// </summary>
        internal void Closed()
        {
            reportConfirmation = ReportConfirmation.None;
            if (shortcutTravel)
            {
                tab = testReturnTab;
            }
            testTravel = shortcutTravel = testPage = false;
            testRoom = null;
            s.Lobby.PreferredJoinSeat = -1;
            if (tab == RemotePlayTab)
            {
                tab = remotePlayReturnTab;
            }
            MenuArt.ResetHelp();
            navigation.Stay();
            CancelReconnect();
            try { DisposeEditor(); }
            finally
            {
                equipmentBoard.Closed();
                ResetEquipment();
                scroll = Vector2.zero;
                nav.Closed();
            }
        }
        /// <summary>
        /// Clears the field before disposing, so a Dispose that throws still leaves no editor
        /// behind for the next pass.
        /// </summary>
        private void DisposeEditor()
        {
            BindingEditor old = editor;
            editor = null;
            old?.Dispose();
        }

        /// <summary>
        /// Disposing runs the same reset as closing the panel.
        /// </summary>
        public void Dispose()
        {
            Closed();
        }
    }
}
