/*
 * Runs a lobby of eight seats: seat 0 is the primary player, whose action set comes from the
 * backend, and seats 1 to 7 are guests whose selection and input kind persist in config. Tick
 * drives each frame in order: it creates missing keyboard action sets, reconnects pads to
 * disconnected seats, recomputes the primary device and its exclusions in Reserve, reads
 * controller Start presses, and then binds the session and admits waiting guests through the
 * backend. A controller's seat is remembered in two places: sessionPads maps session-scoped device
 * objects to seats, and rememberedPads persists a preference string per seat. Guest pads that are
 * not yet admitted are added to the primary action set's ExcludeDevices, and exclusions records
 * which entries this class added so they can be undone. LobbyBackend isolates the game queries,
 * and NativeBackend answers them from the live game.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal sealed class PartyLobby : IDisposable
{
	/// <summary>
	/// State for one guest seat: Selected and Kind persist through config, while Actions, Device,
	/// Controller, Admitted and Error exist only in memory.
	/// </summary>
	internal sealed class Seat
	{
		internal readonly ConfigEntry<bool> Selected;
		internal readonly ConfigEntry<string> Kind;
		internal HeroActions Actions;
		internal InControl.InputDevice Device;
		internal ControllerIdentity Controller;
		/// <summary>
		/// True only while the device is attached and still passes Controller.AcceptsSameReference
		/// against its current identity, so a Device object that now reports a different identity
		/// counts as absent.
		/// </summary>
		internal bool DevicePresent {
			get {
				var device = Device;
				return device != null && device.IsAttached && Controller.AcceptsSameReference(ControllerIdentity.Of(Device));
			}
		}
		/// <summary>
		/// Set once the guest is in the running game; Tick clears it for every guest while no
		/// session is bound.
		/// </summary>
		internal bool Admitted;
		/// <summary>
		/// Empty means no error; State shows a non-empty value, and Tick skips admission for the
		/// seat until Prepare, Joined or Edited clears it.
		/// </summary>
		internal string Error = "";
		internal Seat(ConfigFile config, int index)
		{
			// Keys count from 1, so seat index 1 binds "Player2" and matches on-screen player
			// numbers.
			Selected = config.Bind("Lobby", "Player" + (index + 1), false, "Preparar esta plaza antes de cargar una partida.");
			Kind = config.Bind("Lobby", "Input" + (index + 1), "keyboard", "keyboard o controller; un mando nuevo se confirma manualmente.");
		}
	}
	private readonly LocalSession s;
	private readonly LobbyBackend backend;
	/// <summary>
	/// seats[0] stays null because the primary has no Seat, so guest loops start at 1 and Get
	/// rejects index 0.
	/// </summary>
	private readonly Seat[] seats = new Seat[8];
	private readonly ConfigEntry<string>[] rememberedPads = new ConfigEntry<string>[8];
	/// <summary>
	/// Each entry pairs a session-scoped device object with the identity seen when it was stored;
	/// Remember keeps each scoped object in at most one entry.
	/// </summary>
	private readonly (object, ControllerIdentity)[] sessionPads = new (object, ControllerIdentity)[8];
	private readonly ControllerJoinHelp joinHelp = new();
	/// <summary>
	/// Only the entries this class itself added to primary.ExcludeDevices, so cleanup never removes
	/// exclusions placed by other code.
	/// </summary>
	private readonly HashSet<InControl.InputDevice> exclusions = [];
	/// <summary>
	/// Scratch list, because entries cannot be removed from exclusions while it is being
	/// enumerated.
	/// </summary>
	private readonly List<InControl.InputDevice> obsoleteExclusions = new(8);
	/// <summary>
	/// Pads that were attached during the previous RestoreSingleController pass; a pad already
	/// present then is never chosen as a reconnect candidate.
	/// </summary>
	private readonly HashSet<InControl.InputDevice> seenPads = new(ReferenceComparer<InControl.InputDevice>.Instance);
	private readonly HashSet<InControl.InputDevice> diagnosedJoinPads = new(ReferenceComparer<InControl.InputDevice>.Instance);
	private readonly HashSet<InControl.InputDevice> attachedPads = new(ReferenceComparer<InControl.InputDevice>.Instance);
	/// <summary>
	/// The action set Reserve currently manages; comparing it with PrimaryActions detects when the
	/// backend hands out a different set.
	/// </summary>
	private HeroActions primary;
	/// <summary>
	/// originalPrimary is the device the set had when taken over, and lastAppliedPrimary is what
	/// RefreshPrimary last wrote; the original is put back only if the set still holds the applied
	/// value.
	/// </summary>
	private InControl.InputDevice originalPrimary, selectedPrimary, automaticPrimary, lastAppliedPrimary;
	private bool primaryPinned, appliedPrimary;
	private ControllerIdentity primaryIdentity;
	/// <summary>
	/// After a pad is restored to P1, the primary reads no device until that pad reports neutral
	/// input, so buttons held while reconnecting do not act.
	/// </summary>
	private bool primaryNeedsNeutral;
	private int reconnectSeat = NoSeat;
	private InControl.InputDevice reconnectCandidate;
	private float reconnectObservedAt;
	/// <summary>
	/// Ambiguous means more than one seat matched a device, and callers then refuse to choose.
	/// </summary>
	private const int NoSeat = -1, Ambiguous = -2;
	/// <summary>
	/// The seat picked in the panel; while the panel is open it wins over a remembered seat.
	/// </summary>
	internal int PreferredJoinSeat = NoSeat;
	internal bool HasJoinHint => !s.PanelOpen && joinHelp.Device is { IsAttached: true };

	/// <summary>
	/// Returns empty text and zero opacity whenever no hint should be shown.
	/// </summary>
	internal (string Text, float Opacity) JoinHint()
	{
		return HasJoinHint && joinHelp.Device is { } device
		? (ControllerJoinNotice.Text(device, joinHelp.ChooseSeat), joinHelp.Opacity(backend.InputTime))
		: ("", 0);
	}

	/// <summary>
	/// Seat 0 gets no Seat object, but it does get a remembered-controller entry, so P1 can be
	/// recognised on reconnect.
	/// </summary>
	internal PartyLobby(LocalSession session, ConfigFile config, LobbyBackend backend = null)
	{
		s = session;
		this.backend = backend ?? new NativeBackend(session);
		for (int index = 0; index < 8; index++) {
			if (index != 0) seats[index] = new(config, index);
			rememberedPads[index] = config.Bind("Controllers", "Player" + (index + 1), "", "Identidad protegida o puerto preferido para volver a usar esta plaza.");
		}
	}

	internal HeroActions PrimaryActions => backend.PrimaryActions;

	internal bool PrimaryPinned => primaryPinned;
	/// <summary>
	/// The pinned device when P1 was chosen by hand, otherwise the automatically claimed pad;
	/// either may be null.
	/// </summary>
	internal InControl.InputDevice PrimaryReservation => primaryPinned ? selectedPrimary : automaticPrimary;
	/// <summary>
	/// False when nothing is reserved or the reservation is the keyboard (Null); true once the pad
	/// detaches or its identity is no longer accepted.
	/// </summary>
	internal bool PrimaryPadDisconnected {
		get {
			var device = PrimaryReservation;
			return device != null && device != InControl.InputDevice.Null
				&& (!device.IsAttached || !primaryIdentity.AcceptsSameReference(ControllerIdentity.Of(device)));
		}
	}
	/// <summary>
	/// The primary always counts, so with guest seats 2 and 5 selected the result is 3.
	/// </summary>
	internal int Count => 1 + seats.Skip(1).Count(x => x.Selected.Value);
	internal bool Has(int index) => index > 0 && seats[index].Selected.Value;

	internal Seat Get(int index)
	{
		if (index <= 0 || index >= 8) throw new ArgumentOutOfRangeException(nameof(index));
		return seats[index];
	}

	/// <summary>
	/// Checks run in this order: unselected, then error, then no device yet, then ready for the
	/// keyboard or a present pad, else disconnected.
	/// </summary>
	internal string State(int index)
	{
		var seat = Get(index);
		return !seat.Selected.Value ? "Libre" : seat.Error.Length > 0
			? seat.Error : seat.Device == null
			? "Selecciona un mando" : seat.Device == InControl.InputDevice.Null || seat.DevicePresent
			? "Preparado" : "Sin conexión";
	}

	/// <summary>
	/// except lets a seat ignore its own reservation when it is re-prepared with the same pad.
	/// </summary>
	internal bool Reserved(InControl.InputDevice device, int except = -1)
	{
		for (int index = 1; index < 8; index++)
			if (index != except && Has(index) && seats[index].Device == device) return true;
		return false;
	}

	internal bool RememberedGuest(InControl.InputDevice device)
	{
		return RememberedSeat(device) > 0;
	}

	/// <summary>
	/// Yields the primary first as index 0, then each selected guest that has an action set, in
	/// seat order.
	/// </summary>
	internal System.Collections.Generic.IEnumerable<(int Index, HeroActions Actions)> Inputs()
	{
		if (PrimaryActions is { } pri) yield return (0, pri);
		for (int index = 1; index < 8; index++) if (Has(index) && seats[index].Actions is { } guest) yield return (index, guest);
	}

	/// <summary>
	/// Only valid before the session is bound; a null device means the seat uses the keyboard.
	/// </summary>
	internal void Select(int index, InControl.InputDevice device = null)
	{
		if (s.Bound) throw new InvalidOperationException("La partida ya está cargada. Usa Unirse para añadir un cuerpo.");
		Prepare(index, device ?? InControl.InputDevice.Null);
	}

	/// <summary>
	/// The new action set is built before the seat is touched, so if ForJoin throws, the seat keeps
	/// its old state; the old set is destroyed only after it has been replaced.
	/// </summary>
	private void Prepare(int index, InControl.InputDevice device)
	{
		var seat = Get(index);
		// A controller must be attached, not held by another guest, and neither P1's reservation
		// nor the device P1 is currently reading.
		if (device != InControl.InputDevice.Null && (!device.IsAttached || Reserved(device, index)
			|| PrimaryReservation == device || PrimaryActions?.Device == device))
			throw new InvalidOperationException("Conecta un mando libre que no esté asignado a P1.");
		var replacement = s.Controls.ForJoin(index, device != InControl.InputDevice.Null, device);
		var existing = seat.Actions;
		seat.Actions = replacement;
		seat.Device = device;
		seat.Controller = ControllerIdentity.Of(device);
		seat.Admitted = false;
		seat.Error = "";
		seat.Kind.Value = device == InControl.InputDevice.Null ? "keyboard" : "controller";
		seat.Selected.Value = true;
		existing?.Destroy();
		Remember(index, device);
		// Reserve runs after the seat is updated, so P1 immediately stops reading this
		// not-yet-admitted pad.
		Reserve();
		s.Status = "Plaza preparada para cargar con el grupo.";
		s.Trace?.Record("lobby", "selected " + seat.Kind.Value, index + 1);
		s.FlushConfig();
	}

	/// <summary>
	/// Kind and the remembered controller stay in config; Reserve then drops the primary exclusion,
	/// since the cleared Device no longer reserves the pad.
	/// </summary>
	internal void Remove(int index)
	{
		var seat = Get(index);
		seat.Selected.Value = false;
		seat.Admitted = false;
		seat.Error = "";
		var actions = seat.Actions;
		seat.Actions = null;
		seat.Device = null;
		actions?.Destroy();
		Reserve();
		s.Trace?.Record("lobby", "removed", index + 1);
		s.FlushConfig();
	}

	/// <summary>
	/// Called after a guest enters the game; a seat not selected in the lobby only has its
	/// controller remembered.
	/// </summary>
	internal void Joined(int index, InControl.InputDevice device, string profile = null)
	{
		if (!Has(index)) {
			Remember(index, device);
			return;
		}
		var seat = Get(index);
		if (seat.Actions is { } actions) {
			// The profile loads before the device is assigned and the input state is cleared, so
			// stale presses from the old bindings are discarded.
			if (profile is not null) actions.Load(profile);
			actions.Device = device;
			actions.ClearInputState();
		}
		seat.Device = device;
		seat.Controller = ControllerIdentity.Of(device);
		seat.Kind.Value = device == InControl.InputDevice.Null ? "keyboard" : "controller";
		seat.Admitted = true;
		seat.Error = "";
		Reserve();
		Remember(index, device);
	}

	/// <summary>
	/// Saved bindings are applied only when the edit's kind (controller or keyboard) matches the
	/// seat's device, and the set is left disabled with its input cleared.
	/// </summary>
	internal void Edited(int index, string saved, bool controller)
	{
		if (index < 1 || !Has(index)) return;
		var seat = Get(index);
		if (seat.Actions is not { } actions || controller != (seat.Device != InControl.InputDevice.Null)) return;
		actions.Load(saved);
		actions.Enabled = false;
		actions.ClearInputState();
		seat.Error = "";
	}

	/// <summary>
	/// A null device unpins P1 and returns to automatic choice, while InputDevice.Null pins P1 to
	/// the keyboard, because RefreshPrimary then always resolves to Null.
	/// </summary>
	internal void SelectPrimary(InControl.InputDevice device)
	{
		if (s.Bound && !s.PanelOpen) throw new InvalidOperationException("Abre F8 para seleccionar el dispositivo de P1.");
		// Also rejects a pad held by an in-game slot that is requested or still leaving.
		if (device is not null && device != InControl.InputDevice.Null && (!device.IsAttached || Reserved(device)
			|| s.Slots.Any(x => x.Index != 0 && (x.Requested || x.ExitPending) && x.Device == device)))
			throw new InvalidOperationException("Ese mando no está disponible para P1.");
		selectedPrimary = device;
		automaticPrimary = null;
		primaryPinned = device is not null;
		primaryIdentity = ControllerIdentity.Of(device);
		primaryNeedsNeutral = false;
		Remember(0, device);
		Reserve();
		s.Status = "Dispositivo de P1 preparado.";
		if (s.Bound) PartyControllers.ClearOwnInput(s.Primary);
	}

	/// <summary>
	/// Removes only this class's exclusions, and restores the original device only if the set still
	/// holds the one last applied.
	/// </summary>
	private void RestorePrimary()
	{
		if (primary is not null) {
			foreach (var device in exclusions) primary.ExcludeDevices.Remove(device);
			if (appliedPrimary && primary.Device == lastAppliedPrimary) primary.Device = originalPrimary;
		}
		exclusions.Clear();
		primary = null;
		appliedPrimary = false;
	}

	/// <summary>
	/// When the backend's set changes, the old set is restored first and the new one's device is
	/// captured as originalPrimary; then stale exclusions are dropped and pads of selected,
	/// unadmitted guests are excluded.
	/// </summary>
	private void Reserve()
	{
		if (primary != PrimaryActions) {
			RestorePrimary();
			primary = PrimaryActions;
			originalPrimary = primary?.Device;
		}
		if (primary is null) return;
		RefreshPrimary(primary);
		foreach (var device in exclusions) if (!Reserved(device)) obsoleteExclusions.Add(device);
		foreach (var device in obsoleteExclusions) {
			primary.ExcludeDevices.Remove(device);
			exclusions.Remove(device);
		}
		obsoleteExclusions.Clear();
		for (int index = 1; index < 8; index++) if (Has(index) && !seats[index].Admitted) {
				var device = seats[index].Device;
				// Keyboard seats are skipped, and so are pads already excluded, so exclusions
				// never claims an entry it did not add.
				if (device is not null && device != InControl.InputDevice.Null && !primary.ExcludeDevices.Contains(device)) {
					primary.ExcludeDevices.Add(device);
					exclusions.Add(device);
				}
			}
	}

	/// <summary>
	/// Ignores any reader other than the managed primary set.
	/// </summary>
	internal void RefreshPrimary(InControl.PlayerActionSet reader)
	{
		if (primary != reader) return;
		// With nothing pinned and no place to bind or open panel, the game keeps its own device
		// choice.
		if (!primaryPinned && !s.Bound && !s.PanelOpen && !backend.CanBind) {
			if (appliedPrimary && reader.Device == lastAppliedPrimary) reader.Device = originalPrimary;
			appliedPrimary = false;
			return;
		}
		// Prefers the set's original device; otherwise it takes the first available pad that is
		// not holding its join control and is not neutral, and when P1 last used the keyboard,
		// only a pad remembered for seat 0.
		if (!primaryPinned && automaticPrimary is null) {
			if (AvailablePrimary(originalPrimary)) ClaimAutomaticPrimary(originalPrimary);
			else if (backend.Devices is { } available)
				foreach (var device in available)
					if (AvailablePrimary(device) && !(PartyControllers.JoinControl(device)?.IsPressed ?? false)
						&& !PartyControllers.IsNeutral(device) && (!backend.PrimaryUsingKeyboard || RememberedSeat(device) == 0))
					{ ClaimAutomaticPrimary(device); break; }
		}
		var device2 = PrimaryReservation;
		var available2 = AvailablePrimary(device2);
		if (available2 && primaryNeedsNeutral && PartyControllers.IsNeutral(device2)) primaryNeedsNeutral = false;
		// Falls back to Null, meaning no controller, when the reservation is unavailable or is
		// still waiting for neutral input.
		var target = available2 && !primaryNeedsNeutral ? device2 : InControl.InputDevice.Null;
		if (reader.Device != target) {
			reader.Device = target;
			// The session primary is cleared through PartyControllers; any other reader clears its
			// own input state.
			if (s.Bound && reader == s.Primary.Actions) PartyControllers.ClearOwnInput(s.Primary);
			else reader.ClearInputState();
		}
		lastAppliedPrimary = target;
		appliedPrimary = true;
	}

	/// <summary>
	/// A pad other than the current reservation must not be remembered for a guest seat
	/// (RememberedSeat of -1 or 0); the current reservation must simply not be disconnected.
	/// </summary>
	private bool AvailablePrimary(InControl.InputDevice device)
	{
		return device is not null && device != InControl.InputDevice.Null && device.IsAttached && !device.Passive
			&& primary?.ExcludeDevices.Contains(device) != true && !GuestReserved(device)
			&& !WaitingForReconnect(device) && (device != PrimaryReservation
				? RememberedSeat(device) <= 0 : !PrimaryPadDisconnected);
	}

	private void ClaimAutomaticPrimary(InControl.InputDevice device)
	{
		automaticPrimary = device;
		primaryIdentity = ControllerIdentity.Of(device);
		primaryNeedsNeutral = false;
		Remember(0, device);
	}

	/// <summary>
	/// Counts both lobby reservations and in-game slots that are requested or still leaving.
	/// </summary>
	private bool GuestReserved(InControl.InputDevice device)
	{
		if (Reserved(device)) return true;
		for (int index = 1; index < s.Slots.Length; index++) {
			var slot = s.Slots[index];
			if ((slot.Requested || slot.ExitPending) && slot.Device == device) return true;
		}
		return false;
	}

	/// <summary>
	/// Tries three things in order: reconnect to a disconnected seat, claim P1 for a pad remembered
	/// there while P1 is empty, and otherwise take a free guest seat.
	/// </summary>
	internal bool JoinFromStart(InControl.InputDevice device)
	{
		if (!StartAvailable(device)) return false;
		int recovered = DisconnectedSeat(device, true);
		if (recovered == Ambiguous) return false;
		if (recovered >= 0) {
			RestoreController(recovered, device);
			return true;
		}
		int remembered = RememberedSeat(device);
		// With the panel open and the preferred seat free, the press goes to that seat instead of
		// P1.
		if (remembered == 0 && PrimaryReservation is null && !primaryPinned && (!s.PanelOpen || !Free(PreferredJoinSeat))) {
			ClaimAutomaticPrimary(device);
			Reserve();
			return true;
		}
		int index = JoinSeat(remembered);
		// JoinSeat returns seats.Length (8) when no seat is free.
		if (index >= seats.Length) return false;
		// Select can throw InvalidOperationException; PollControllerStarts catches it and shows it
		// as the status.
		if (s.Bound) backend.Join(index, device);
		else Select(index, device);
		Remember(index, device);
		s.TryReportFlow("input", "reserved free seat with controller Start", index + 1);
		return true;
	}

	/// <summary>
	/// A guest seat is free when no in-game request or exit is pending and it is either unselected
	/// or a controller seat whose pad is not present.
	/// </summary>
	private bool Free(int index)
	{
		return index > 0 && index < seats.Length && !s.Slots[index].Requested && !s.Slots[index].ExitPending
			&& (!Has(index) || seats[index].Kind.Value == "controller" && !seats[index].DevicePresent);
	}

	/// <summary>
	/// Example: panel closed, remembered seat 3 taken, preferred seat 5 free gives 5; if none of
	/// these is free, it scans from 1 and returns 8 when every seat is taken.
	/// </summary>
	private int JoinSeat(int remembered)
	{
		if (s.PanelOpen && Free(PreferredJoinSeat)) return PreferredJoinSeat;
		if (Free(remembered)) return remembered;
		if (Free(PreferredJoinSeat)) return PreferredJoinSeat;
		int index = 1;
		while (index < seats.Length && !Free(index)) index++;
		return index;
	}

	private bool StartAvailable(InControl.InputDevice device)
	{
		return device.IsAttached && !device.Passive && device != InControl.InputDevice.Null && !GuestReserved(device)
			&& PrimaryReservation != device && PrimaryActions?.Device != device && PrimaryActions?.ExcludeDevices.Contains(device) != true;
	}

	/// <summary>
	/// The session map is always updated for controllers, but the persisted preference changes only
	/// when it exists, differs, and is a unique key among current devices; another seat holding the
	/// same value is cleared first.
	/// </summary>
	private void Remember(int index, InControl.InputDevice device)
	{
		if (device is null) return;
		if (device != InControl.InputDevice.Null) {
			var scoped = ControllerIdentity.SessionDevice(device);
			for (int other = 0; other < sessionPads.Length; other++)
				if (other != index && sessionPads[other].Item1 == scoped) sessionPads[other] = default;
			sessionPads[index] = (scoped, ControllerIdentity.Of(device));
		}
		var value = ControllerIdentity.Of(device).Preference;
		if (value is null || rememberedPads[index].Value == value || backend.Devices is not { } devices
			|| !ControllerIdentity.UniqueKey(device, value, devices, false)) return;
		try {
			for (int other = 0; other < rememberedPads.Length; other++)
				if (other != index && rememberedPads[other].Value == value) rememberedPads[other].Value = "";
			rememberedPads[index].Value = value;
			s.FlushConfig();
		} catch (Exception error) { s.TryReportFlow("input", "could not save controller preference: " + error.GetBaseException().Message, index + 1); }
	}

	/// <summary>
	/// The session map is checked first; a persisted preference counts only if it identifies the
	/// device uniquely among current devices, and the lowest matching seat wins.
	/// </summary>
	private int RememberedSeat(InControl.InputDevice device)
	{
		var identity = ControllerIdentity.Of(device);
		var scoped = ControllerIdentity.SessionDevice(device);
		for (int index = 0; index < sessionPads.Length; index++)
			if (sessionPads[index].Item1 == scoped && sessionPads[index].Item2.AcceptsSameReference(identity)) return index;
		var value = identity.Preference;
		if (value is null || backend.Devices is not { } devices) return NoSeat;
		for (int index = 0; index < rememberedPads.Length; index++) if (rememberedPads[index].Value == value) return ControllerIdentity.UniqueKey(device, value, devices, true)
					? index : NoSeat;
		return NoSeat;
	}

	/// <summary>
	/// A requested in-game slot uses the slot's Connected flag; a lobby seat counts only with a
	/// controller assigned, so keyboard seats never count as disconnected.
	/// </summary>
	private bool IsDisconnected(int index)
	{
		return index == 0 ? PrimaryPadDisconnected
			: s.Slots[index].Requested ? !s.Slots[index].Connected
			: !s.Slots[index].ExitPending && Has(index) && seats[index].Device is not null
				&& seats[index].Device != InControl.InputDevice.Null && !seats[index].DevicePresent;
	}

	private ControllerIdentity SeatController(int index)
	{
		return index == 0 ? primaryIdentity : s.Slots[index].Requested ? s.Slots[index].Controller : seats[index].Controller;
	}

	/// <summary>
	/// An exact identity match beats a confirmable one; two exact or two confirmable matches give
	/// Ambiguous, and an exact match also needs its serial to be unique among current devices.
	/// </summary>
	private int DisconnectedSeat(InControl.InputDevice device, bool explicitPress)
	{
		var identity = ControllerIdentity.Of(device);
		int restore = NoSeat, join = NoSeat;
		for (int index = 0; index < seats.Length; index++) {
			if (!IsDisconnected(index)) continue;
			var expected = SeatController(index);
			if (expected.Exact(identity)) restore = restore == NoSeat ? index : Ambiguous;
			else if (explicitPress && expected.CanConfirm(identity)) join = join == NoSeat ? index : Ambiguous;
		}
		if (restore != NoSeat) return restore >= 0 && backend.Devices is { } devices
				&& ControllerIdentity.UniqueKey(device, identity.Serial, devices, false) ? restore : Ambiguous;
		// A pressed guest may reclaim its selected seat even after losing its original unsupported port.
		return explicitPress && s.PanelOpen && PreferredJoinSeat >= 0 && PreferredJoinSeat < seats.Length
		&& IsDisconnected(PreferredJoinSeat) && SeatController(PreferredJoinSeat).CanConfirm(identity)
			? PreferredJoinSeat : join;
	}

	/// <summary>
	/// Seat 0 keeps its pinned or automatic mode and waits for neutral input; an in-game slot
	/// reconnects through the backend; a lobby seat is prepared again, which can throw.
	/// </summary>
	private void RestoreController(int index, InControl.InputDevice device)
	{
		if (index == 0) {
			if (primaryPinned) selectedPrimary = device;
			else automaticPrimary = device;
			primaryIdentity = ControllerIdentity.Of(device);
			primaryNeedsNeutral = true;
			Remember(0, device);
			Reserve();
		} else if (s.Slots[index].Requested) backend.Reconnect(index, device);
		else Prepare(index, device);
	}

	/// <summary>
	/// Passes explicitPress as false, so only exact identity matches restore here without any
	/// button press.
	/// </summary>
	private void RestoreKnownControllers()
	{
		bool disconnected = false;
		for (int index = 0; index < seats.Length && !disconnected; index++) disconnected = IsDisconnected(index);
		if (!disconnected || backend.Devices is not { } devices) return;
		foreach (var device in devices) if (StartAvailable(device)) {
				int index = DisconnectedSeat(device, false);
				if (index >= 0) {
					try { RestoreController(index, device); } catch (InvalidOperationException error) { s.TryReportFlow("input", error.Message, index + 1); }
				}
			}
	}

	/// <summary>
	/// Handles the case with exactly one disconnected seat and exactly one free attached pad that
	/// the seat can confirm: that pad must be new since the previous pass and must stay the
	/// candidate for 0.2 seconds, so a pad appearing at t=10.0 is restored once t≥10.2.
	/// </summary>
	private void RestoreSingleController()
	{
		if (backend.Devices is not { } devices) { reconnectCandidate = null; return; }
		int disconnectedSeat = NoSeat;
		for (int index = 0; index < seats.Length; index++) if (IsDisconnected(index)) {
				if (disconnectedSeat != NoSeat) { disconnectedSeat = Ambiguous; break; }
				disconnectedSeat = index;
			}
		InControl.InputDevice candidate = null;
		int attachedControllers = 0;
		foreach (var device in devices) if (device.IsAttached && !device.Passive && device != InControl.InputDevice.Null) {
				attachedPads.Add(device);
				if (StartAvailable(device)) {
					candidate = device;
					attachedControllers++;
				}
			}
		float time = backend.InputTime;
		bool valid = disconnectedSeat >= 0 && attachedControllers == 1 && candidate is not null && Core.PartyMath.Finite(time)
			&& SeatController(disconnectedSeat).CanConfirm(ControllerIdentity.Of(candidate));
		if (!valid) reconnectCandidate = null;
		else if (reconnectCandidate == candidate && disconnectedSeat == reconnectSeat) {
			if (time >= reconnectObservedAt + 0.2f) {
				reconnectCandidate = null;
				try { RestoreController(disconnectedSeat, candidate); } catch (InvalidOperationException error) { s.TryReportFlow("input", error.Message, disconnectedSeat + 1); }
			}
		}
		else {
			// A pad already attached in the previous pass is refused, so a pad that was simply
			// left connected is never taken for the seat.
			reconnectCandidate = seenPads.Contains(candidate) ? null : candidate;
			reconnectSeat = disconnectedSeat;
			reconnectObservedAt = time;
		}
		// seenPads now holds this pass's attached pads, and attachedPads is cleared for reuse as
		// scratch.
		seenPads.Clear();
		foreach (var device in attachedPads) seenPads.Add(device);
		attachedPads.Clear();
	}

	/// <summary>
	/// Keeps a pending reconnect candidate from being claimed as P1 while its seat is still
	/// disconnected.
	/// </summary>
	private bool WaitingForReconnect(InControl.InputDevice device)
	{
		return reconnectCandidate == device && reconnectSeat >= 0 && IsDisconnected(reconnectSeat);
	}

	private void PollControllerStarts()
	{
		var devices = backend.Devices;
		bool usable = devices is not null && backend.MayReadStarts;
		bool hints = usable && backend.MayShowJoinHint;
		// The hint timer ticks even when starts cannot be read, so a hint can fade out.
		joinHelp.Tick(backend.InputTime, hints);
		if (!usable) return;
		foreach (var device in devices) if (StartAvailable(device)) {
				var join = PartyControllers.JoinControl(device);
				if ((s.Trace?.Enabled ?? false) && !diagnosedJoinPads.Contains(device)) {
					// Capped at 16 entries, so the logged-device set cannot grow without limit.
					if (diagnosedJoinPads.Count >= 16) diagnosedJoinPads.Clear();
					diagnosedJoinPads.Add(device);
					s.TryReportFlow("input", $"free controller backend={device.GetType().Name} style={device.DeviceStyle} join={join?.Target.ToString() ?? "none"}");
				}
				if (join?.WasPressed == true) {
					try { if (JoinFromStart(device)) joinHelp.Dismiss(device); else s.TryReportFlow("input", $"join command {join.Target} received; no unambiguous seat"); }
					catch (InvalidOperationException error) { s.Status = error.Message; }
					// Once a pad's join control is pressed, its other buttons are ignored for this
					// frame.
					continue;
				}
				if (!hints || !device.AnyButtonWasPressed) continue;
				int seat = DisconnectedSeat(device, true);
				// Any other button shows a hint only if the pad could take a seat, and asks the
				// player to choose a seat when there is no join control or the match is ambiguous.
				if (seat != NoSeat || JoinSeat(RememberedSeat(device)) < seats.Length)
					joinHelp.Press(device, backend.InputTime, backend.InputFrame, join is null || seat == Ambiguous);
			}
		if (joinHelp.Device is { } hinted && !StartAvailable(hinted)) joinHelp.Dismiss(hinted);
	}

	/// <summary>
	/// The order matters: restores run before Reserve so exclusions reflect restored seats, and
	/// Reserve runs before polling so StartAvailable sees current reservations.
	/// </summary>
	internal void Tick()
	{
		if (!s.Bound) foreach (var seat in seats.Skip(1)) seat.Admitted = false;
		for (int index = 1; index < 8; index++) {
			var seat = seats[index];
			// Keyboard seats loaded from config have no action set yet; it is created here and
			// retried on each tick while creation keeps failing.
			if (Has(index) && seat.Actions is null && seat.Kind.Value == "keyboard")
				try {
					seat.Actions = s.Controls.ForJoin(index, false, null);
					seat.Device = InControl.InputDevice.Null;
					seat.Error = "";
				}
				catch (Exception e) { seat.Error = e.GetBaseException().Message; }
		}
		RestoreKnownControllers();
		RestoreSingleController();
		Reserve();
		PollControllerStarts();
		if (s.PanelOpen) return;
		if (seats.Skip(1).Any(static x => x.Selected.Value)) backend.Warm();
		// Stops when every selected guest is already admitted.
		if (!seats.Skip(1).Any(static x => x.Selected.Value && !x.Admitted)) return;
		if (!s.Bound) {
			if (!backend.CanBind) return;
			backend.Bind();
			// Bind may not succeed, so admission waits for a later tick.
			if (!s.Bound) return;
			s.Trace?.Record("lobby", "campaign bound");
		}
		if (!backend.CanAdmit) return;
		for (int index = 1; index < 8; index++) {
			var seat = seats[index];
			// Keyboard seats (Null) pass this check; controller seats need their pad present.
			if (!Has(index) || seat.Admitted || seat.Error.Length > 0 || seat.Device is null
				|| seat.Device != InControl.InputDevice.Null && !seat.DevicePresent) continue;
			if (s.Slots[index].Requested) {
				seat.Admitted = true;
				continue;
			}
			// The exclusion is lifted for the join attempt, and the finally block restores it
			// whenever the seat ends up unadmitted.
			bool removed = exclusions.Remove(seat.Device);
			if (removed) primary?.ExcludeDevices.Remove(seat.Device);
			try {
				backend.Join(index, seat.Device);
				// Admission depends on the slot actually becoming requested, not merely on Join
				// returning without an exception.
				seat.Admitted = s.Slots[index].Requested;
				seat.Error = "";
				s.Trace?.Record("lobby", "admitted", index + 1);
			}
			catch (InvalidOperationException error) { seat.Error = error.Message; s.Status = seat.Error; s.Trace?.Record("lobby", "admission deferred: " + seat.Error, index + 1); }
			finally { if (!seat.Admitted && removed && primary is not null && !primary.ExcludeDevices.Contains(seat.Device)) { primary.ExcludeDevices.Add(seat.Device); exclusions.Add(seat.Device); } }
		}
	}

	/// <summary>
	/// Guests are reported as players 2 to 8, while selected includes the primary.
	/// </summary>
	internal object Snapshot() => new
	{
		selected = Count,
		players = Enumerable.Range(1, 7).Select(i => new
		{
			player = i + 1,
			selected = Has(i),
			kind = seats[i].Kind.Value,
			device = seats[i].Device?.Name,
			admitted = seats[i].Admitted,
			error = seats[i].Error
		}).ToArray()
	};

	/// <summary>
	/// Every cleanup step runs even if an earlier one throws; errors are collected and raised
	/// together at the end.
	/// </summary>
	public void Dispose()
	{
		joinHelp.Tick(0, false);
		var errors = default(RoutineErrors);
		try { RestorePrimary(); } catch (Exception e) { errors.Add(e); }
		foreach (var seat in seats.Skip(1)) {
			var actions = seat.Actions;
			seat.Actions = null;
			try { actions?.Destroy(); } catch (Exception e) { errors.Add(e); }
		}
		errors.Throw("Lobby input cleanup failed.");
	}

	/// <summary>
	/// Answers the lobby's questions from the live game singletons and the session.
	/// </summary>
	private sealed class NativeBackend : LobbyBackend
	{
		private GameManager warmed;
		private bool loading;
		private readonly LocalSession s;

		internal NativeBackend(LocalSession s)
		{
			this.s = s;
		}

		internal override HeroActions PrimaryActions
		{
			// Once bound, the session primary's actions are used; before that, the game's input
			// handler actions, with Unity object truthiness treating destroyed objects as absent.
			get => s.Bound ? s.Primary.Actions : GameManager.UnsafeInstance is var m && m && m.inputHandler
				? m.inputHandler.inputActions : null;
		}

		internal override bool CanBind
		{
			get => GameManager.UnsafeInstance is var manager && manager && HeroController.UnsafeInstance is var hero && hero && hero.playerData != null
				&& manager.HasFinishedEnteringScene && manager.IsGameplayScene() && !manager.IsInSceneTransition
				&& manager.inputHandler && ManagerSingleton<ToolItemManager>.UnsafeInstance;
		}

		internal override System.Collections.Generic.IReadOnlyList<InControl.InputDevice> Devices
			=> InControl.InputManager.Devices;
		/// <summary>
		/// Needs window focus; the panel always allows reading, otherwise it needs gameplay when
		/// bound or a bindable, playing game.
		/// </summary>
		internal override bool MayReadStarts => UnityEngine.Application.isFocused && (s.PanelOpen || (s.Bound
			? s.GameplayAllowed : CanBind && GameManager.UnsafeInstance.GameState == GlobalEnums.GameState.PLAYING));
		internal override bool PrimaryUsingKeyboard
		{
			get => PrimaryActions is { } actions && actions.LastDeviceClass == InControl.InputDeviceClass.Keyboard;
		}
		internal override bool MayShowJoinHint => !s.PanelOpen && s.Settings.PartyHints.Value && (s.Bound
			? s.GameplayAllowed && !s.Transitions.Pending && s.Sequences?.Cinematic != true
			: CanBind && GameManager.UnsafeInstance.GameState == GlobalEnums.GameState.PLAYING
				&& !GameManager.UnsafeInstance.isPaused
				&& GameManager.UnsafeInstance.playerData is { } data && !data.isInventoryOpen);
		/// <summary>
		/// Unscaled time keeps hint timing and the reconnect delay running while the game's time
		/// scale is paused.
		/// </summary>
		internal override float InputTime => UnityEngine.Time.unscaledTime;
		internal override int InputFrame => UnityEngine.Time.frameCount;

		internal override bool CanAdmit => s.GuestEntryAllowed;

		/// <summary>
		/// Requests the hero prefab once per manager during a load; leaving the load state resets
		/// the flag, so the next load requests it again.
		/// </summary>
		internal override void Warm()
		{
			var manager = GameManager.UnsafeInstance;
			if (manager == null || manager.GameState is not (GlobalEnums.GameState.LOADING or GlobalEnums.GameState.ENTERING_LEVEL)) {
				loading = false;
				return;
			}
			if (loading && manager == warmed) return;
			manager.LoadHeroPrefab();
			warmed = manager;
			loading = true;
			s.Trace?.Record("lobby", "native hero prefab requested during load");
		}

		internal override void Bind()
		{
			s.EnsureBound();
		}
		internal override void Join(int index, InControl.InputDevice device) { s.Join(index, device); }
		internal override void Reconnect(int index, InControl.InputDevice device) { s.ReconnectController(index, device); }
	}
}
