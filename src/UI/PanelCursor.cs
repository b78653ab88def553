/*
 * Keeps the mouse cursor visible and unlocked while a panel is open. It does this by adding a
 * Harmony prefix to the game's private cursor toggle, and it can also block the current input
 * module's Process so native menus ignore input. Open saves the cursor state and installs the
 * prefixes, and Close removes them and restores that state. A static owner field lets only one
 * instance hold the cursor, and both prefixes read it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Cyrorix.Silksong.UI {
    // While the panel is open, every native request to hide or lock the cursor
    // is rejected, and the active input module can be blocked from native UI.
    internal sealed class PanelCursor : IDisposable {
        /// <summary>
        /// Harmony id for both patches. The Unpatch calls pass it so they remove only this owner's
        /// prefixes, not other patches on the same methods.
        /// </summary>
        internal const string HookOwner = "io.github.example-dev.silksonglocal8.f8-cursor";
        static PanelCursor current;
        private readonly MethodInfo target, prefix;
        private bool captured, modal, installed;
        private MethodInfo inputTarget;
        private Type moduleType;
        private bool previousVisible;
        private CursorLockMode previousLock;
        private readonly Harmony harmony = new Harmony(HookOwner);
        internal PanelCursor() {
            // Resolved eagerly, so a missing or changed game method fails at construction, before
            // anything is patched.
            target = typeof(InputHandler).GetMethod("SetCursorEnabled", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(bool) }, null)
                ?? throw new MissingMethodException("InputHandler.SetCursorEnabled(bool)");
            if(target.ReturnType != typeof(void)) throw new MissingMethodException("Unexpected InputHandler cursor contract.");
            prefix = typeof(PanelCursor).GetMethod(nameof(BeforeNativeCursor), BindingFlags.Static | BindingFlags.NonPublic);
        }
        internal void Open(bool blocksNativeUi = true) {
            if(captured) { Refresh(blocksNativeUi); KeepAvailable(); return; }
            if(current != null && !ReferenceEquals(current, this)) throw new InvalidOperationException("Another Cyrorix panel owns the cursor.");
            if(installed || inputTarget != null) Close();                // Discard remains of an interrupted open.
            // The cursor state is saved before patching so that Close can restore it.
            previousVisible = Cursor.visible; previousLock = Cursor.lockState; captured = true; modal = blocksNativeUi; current = this;
            try {
                installed = true;
                harmony.Patch(target, prefix: new HarmonyMethod(prefix) { priority = Priority.Last });
                Refresh(blocksNativeUi); KeepAvailable();
            } catch(Exception e) {
                // If cleanup also fails, both exceptions are thrown together so the first cause is
                // kept.
                try { Close(); } catch(Exception cleanup) { throw new AggregateException(e, cleanup); }
                throw;
            }
        }
        internal void KeepAvailable() {
            // Does nothing while the application lacks focus, so the cursor is not forced visible
            // while another window is in front.
            if(!captured || !Application.isFocused) return;
            // Empty-area drags may move Cursor.visible privately before EventSystem's
            // Process call. Keep the lock open, but undo that hidden state immediately.
            if(Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if(!Cursor.visible) Cursor.visible = true;
        }
        internal void Refresh(bool blocksNativeUi) {
            modal = blocksNativeUi;
            if(captured && modal) SyncNativeInput();
        }
        // Patches the active input module's Process implementation so native
        // controls receive no events while the panel is modal.
        private void SyncNativeInput() {
            var es = EventSystem.current; var module = es ? es.currentInputModule : null;
            Type type = module ? module.GetType() : null;
            // Caching the module type means reflection and patching run once per module type, not
            // on every call. Close clears the cache so the next Open patches again.
            if(type == null || type == moduleType) return;
            MethodInfo method = type.GetMethod("Process", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if(method != inputTarget) {
                if(inputTarget != null) { harmony.Unpatch(inputTarget, HarmonyPatchType.Prefix, HookOwner); inputTarget = null; }
                // Methods without a body, such as abstract ones, cannot be patched and are
                // skipped. moduleType is still recorded so the check is not repeated.
                if(method?.GetMethodBody() != null) {
                    inputTarget = method;
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(PanelCursor).GetMethod(nameof(BeforeNativeUI), BindingFlags.Static | BindingFlags.NonPublic)));
                }
            }
            moduleType = type;
        }
        private static bool BeforeNativeCursor() {
            var own = current; if(own == null || !own.captured) return true;
            own.KeepAvailable(); return false;
        }
        /// <summary>
        /// Returning false makes Harmony skip Process. After Refresh(false) the patch stays
        /// installed but lets input through.
        /// </summary>
        private static bool BeforeNativeUI() { return current == null || !current.captured || !current.modal; }
        internal void Close() {
            bool wasCaptured = captured;
            // Cleared first so both prefixes stop blocking even if an Unpatch below throws.
            captured = false; moduleType = null;
            if(ReferenceEquals(current, this)) current = null;
            try {
                try {
                    if(inputTarget != null) { harmony.Unpatch(inputTarget, HarmonyPatchType.Prefix, HookOwner); inputTarget = null; }
                } finally { if(installed) { harmony.Unpatch(target, HarmonyPatchType.Prefix, HookOwner); installed = false; } }
            } finally { if(wasCaptured) {
                // Restored only when this call ends a capture, so a repeated Close or Dispose does
                // not overwrite the cursor. The nested finally blocks let each later step run even
                // if an earlier one throws.
                try { Cursor.lockState = previousLock; } finally { Cursor.visible = previousVisible; }
            }}
        }
        public void Dispose() { Close(); }
    }
}
