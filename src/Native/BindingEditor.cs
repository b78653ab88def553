/*
 * Edits one slot's keyboard-and-mouse or controller bindings on a separate draft action set,
 * leaving the live bindings untouched until Apply. The constructor picks a device, builds the
 * draft and sets how listening filters and reports new bindings. Listen marks a cell, and Tick,
 * called each frame, starts listening only after a short delay and once all keys are released.
 * Each editing command stops listening first and sets Dirty; Apply commits and clears it. Dispose
 * destroys the draft.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using InControl;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

/// <summary>Edits one player's keyboard or controller bindings on a draft
/// action set until the changes are applied.</summary>
internal sealed class BindingEditor : IDisposable {
    private readonly LocalSession s;
    internal readonly int Index;
    internal readonly bool Controller;
    internal readonly HeroActions Draft;
    internal readonly PlayerAction[] Actions;
    private InputDevice selectedController;
    internal bool Dirty;
    private float armAt;
    private bool armed;
    private bool disposed;
    internal string Status = "Selecciona una casilla y pulsa una tecla, botón de ratón o mando.";
    internal int WaitingAction = -1;
    internal int WaitingCell = -1;

    internal BindingEditor(LocalSession s, int index, bool controller) {
        this.s = s;
        Index = index;
        Controller = controller;
        PlayerSlot slot = s.Slots[index];
        InputDevice current;
        // Slot 0 takes the lobby's primary device. Other slots take the slot's device once the
        // session is bound or the lobby has no entry, and the lobby entry's device otherwise.
        if (index == 0) current = s.Lobby?.PrimaryActions?.Device;
        else if (s.Bound || !(s.Lobby?.Has(index) ?? false)) current = slot.Device;
        else current = s.Lobby.Get(index).Device;

        InputDevice device = InputDevice.Null;
        // A controller editor keeps an attached current device. Otherwise it takes the first
        // attached device that no requested slot holds, that the lobby check does not flag, and
        // that is not slot 0's device unless this is slot 0. If none fits, it falls back to
        // InputDevice.Null.
        if (controller) {
            if (current != null && current.IsAttached &&
                !ReferenceEquals(current, InputDevice.Null))
                device = current;
            else
                device = PartyControllers.Devices.FirstOrDefault(d =>
                    d.IsAttached &&
                    !s.Slots.Any(x => x.Requested && ReferenceEquals(x.Device, d)) &&
                    s.Lobby?.Reserved(d, index) != true &&
                    (index == 0 || !ReferenceEquals(s.Lobby?.PrimaryActions?.Device, d)))
                    ?? InputDevice.Null;
        }

        Draft = s.Controls.Draft(index, controller, device, false);
        Actions = LocalControls.Actions(Draft);
        // Listening accepts only the kind this editor edits, allows up to two bindings per action,
        // and rejects duplicates within the set.
        Draft.ListenOptions = new BindingListenOptions {
            IncludeKeys = !controller,
            IncludeMouseButtons = !controller,
            IncludeControllers = controller,
            IncludeNonStandardControls = false,
            IncludeModifiersAsFirstClassKeys = true,
            MaxAllowedBindings = 2u,
            AllowDuplicateBindingsPerSet = false,
            RejectRedundantBindings = true
        };
        // CheckCandidate returns null to accept; any other text is shown as the status and the
        // binding is refused.
        Draft.ListenOptions.OnBindingFound = (action, binding) => {
            string problem = s.Controls.CheckCandidate(Index, Draft, action, binding, Controller);
            if (problem == null) return true;
            Status = problem;
            return false;
        };
        // A binding that was added ends the wait, so Tick will not re-arm until Listen is called
        // again.
        Draft.ListenOptions.OnBindingAdded = (_, __) => {
            Dirty = true;
            WaitingAction = WaitingCell = -1;
            armed = false;
            Status = "Asignación preparada. Pulsa Aplicar cambios para guardarla.";
        };
        Draft.ListenOptions.OnBindingRejected = (_, __, ___) => {
            Status = "Ese control ya está asignado. Elige otro.";
        };
    }

    /// <summary>
    /// Keyboard editors ignore this; the chosen device is handed to Apply once and then cleared.
    /// </summary>
    internal void SelectController(InputDevice device) {
        if (!Controller) return;
        CancelListen();
        Draft.Device = device;
        selectedController = device;
        Dirty = true;
        Status = "Asignación preparada. Pulsa Aplicar cambios para guardarla.";
    }

    internal void Listen(int action, int cell) {
        CancelListen();
        WaitingAction = action;
        WaitingCell = cell;
        // Unscaled time keeps the 0.15 s delay working while the game is paused.
        armAt = Time.unscaledTime + 0.15f;
        Status = "Suelta el botón y pulsa el nuevo control. Escape cancela.";
    }

    internal void Tick() {
        // Waiting for no key to be held keeps the press that chose the cell from being captured as
        // the new binding.
        if (WaitingAction < 0 || armed || Time.unscaledTime < armAt) return;
        if (Input.anyKey) return;
        PlayerAction action = Actions[WaitingAction];
        ReadOnlyCollection<BindingSource> bindings = action.UnfilteredBindings;
        // A cell past the existing bindings passes null, which adds a binding instead of replacing
        // one.
        action.ListenForBindingReplacing(WaitingCell < bindings.Count ? bindings[WaitingCell] : null);
        armed = true;
    }

    internal void CancelListen() {
        // Every action is stopped, not just the waiting one, so only one listen can be active.
        foreach (PlayerAction action in Actions)
            action.StopListeningForBinding();
        WaitingAction = WaitingCell = -1;
        armed = false;
    }

    internal void Clear(int action) {
        CancelListen();
        Actions[action].ClearBindings();
        Dirty = true;
        Status = "Acción vaciada. Aplica los cambios para guardar.";
    }

    internal void Defaults() {
        CancelListen();
        PlayerSlot slot = s.Slots[Index];
        // The defaults are built as a temporary action set and destroyed in finally, even if Load
        // throws.
        HeroActions defaults = s.Controls.Draft(Index, Controller, slot.Device, true);
        try {
            Draft.Load(defaults.Save());
        } finally {
            defaults.Destroy();
        }
        Dirty = true;
        Status = "Perfil base preparado; aún no se ha guardado.";
    }

    internal void CopyPrimary() {
        CancelListen();
        PlayerAction[] primary = LocalControls.Actions(s.Primary.Actions);
        for (int i = 0; i < primary.Length; i++) {
            // Action index 11 is skipped, so its draft bindings stay as they were.
            if (i == 11) continue;
            Actions[i].ClearBindings();
            foreach (BindingSource binding in primary[i].UnfilteredBindings) {
                // Only bindings of the editor's own kind are copied, each as a new binding object
                // with the same control.
                if (Controller && binding is DeviceBindingSource device) {
                    Actions[i].AddBinding(new DeviceBindingSource(device.Control));
                    continue;
                }
                if (!Controller && binding is KeyBindingSource key) {
                    Actions[i].AddBinding(new KeyBindingSource(key.Control));
                    continue;
                }
                if (!Controller && binding is MouseBindingSource mouse)
                    Actions[i].AddBinding(new MouseBindingSource(mouse.Control));
            }
        }
        Dirty = true;
        Status = "Copia preparada. Revisa los conflictos antes de aplicar.";
    }

    internal void Free() {
        CancelListen();
        s.Controls.FillFree(Index, Draft);
        Dirty = true;
        Status = "Teclas libres preparadas; revisa y aplica.";
    }

    internal void Apply() {
        CancelListen();
        // Any controller picked by SelectController is passed along and then forgotten.
        s.Controls.Apply(Index, Draft, Controller, selectedController);
        selectedController = null;
        Dirty = false;
        Status = "Controles guardados. Puedes cerrar F8 y seguir jugando.";
    }

    public void Dispose() {
        // Safe to call twice; the draft is destroyed even if stopping the listeners throws.
        if (disposed) return;
        disposed = true;
        try {
            CancelListen();
        } finally {
            Draft.Destroy();
        }
    }
}
