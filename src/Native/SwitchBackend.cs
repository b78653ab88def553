/*
 * Defines the operations a switch implementation supplies, with targets, sources and contacts
 * passed as plain objects. Subclasses must give liveness, ownership, rejection, player access,
 * press and release. By default everything is enabled, there are no existing contacts, nothing
 * counts as separated, and Disable just releases.
 */
using System;
using System.Collections.Generic;

namespace Cyrorix.Silksong.Native
{
    // Abstract switch operations.
    internal abstract class SwitchBackend
    {
        internal abstract bool Alive(object target);
        internal abstract bool ContactAlive(object contact);
        internal virtual bool Enabled(object target) => true;
        internal abstract PlayerSlot Owner(object source);
        internal abstract bool Rejected(object source);
        internal abstract object Player(object target);
        internal abstract void Player(object target, object source);
        internal abstract void Press(object target, object source);
        internal abstract void Release(object target);
        internal virtual IEnumerable<(object Target, object Contact)> Existing(object target)
            => Array.Empty<(object Target, object Contact)>();
        // Proven physical separation only.
        internal virtual bool DefinitelySeparated(object target, object contact) => false;
        internal virtual void Disable(object target) => Release(target);
    }
}
