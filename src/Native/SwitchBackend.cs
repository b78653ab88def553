/*
 * Defines the operations a switch implementation supplies, with targets, sources and contacts
 * passed as plain objects. Subclasses must give liveness, ownership, rejection, player access,
 * press and release. By default everything is enabled, there are no existing contacts, nothing
 * counts as separated, and Disable just releases.
 */
using System;
using System.Collections.Generic;
using Obj = System.Object;

namespace Cyrorix.Silksong.Native
{
    // Abstract switch operations.
    internal abstract class SwitchBackend
    {
        internal abstract bool Alive(Obj target);
        internal abstract bool ContactAlive(Obj contact);
        internal virtual bool Enabled(Obj target) => true;
        internal abstract PlayerSlot Owner(Obj source);
        internal abstract bool Rejected(Obj source);
        internal abstract Obj Player(Obj target);
        internal abstract void Player(Obj target, Obj source);
        internal abstract void Press(Obj target, Obj source);
        internal abstract void Release(Obj target);
        internal virtual IEnumerable<(Obj Target, Obj Contact)> Existing(Obj target)
            => Array.Empty<(Obj Target, Obj Contact)>();
        // Proven physical separation only.
        internal virtual bool DefinitelySeparated(Obj target, Obj contact) => false;
        internal virtual void Disable(Obj target) => Release(target);
    }
}
