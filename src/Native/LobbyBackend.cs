/*
 * Base for a lobby input backend: subclasses must give the primary player's actions, bind and join
 * steps, and whether binding or admitting is possible now.
 */
using System.Collections.Generic;
using InControl;

namespace Cyrorix.Silksong.Native
{
    abstract class LobbyBackend
    {
        internal abstract HeroActions PrimaryActions { get; }
        internal abstract bool CanBind { get; }
        internal abstract bool CanAdmit { get; }
        internal abstract void Bind();
        internal abstract void Join(int index, InputDevice device);
        /// <summary>
        /// Optional members default to null devices, false flags, zero time and frame, and no-op
        /// warm-up and reconnect.
        /// </summary>
        internal virtual IReadOnlyList<InputDevice> Devices => null;
        internal virtual bool MayReadStarts => false;
        internal virtual bool PrimaryUsingKeyboard => false;
        internal virtual bool MayShowJoinHint => false;
        internal virtual float InputTime => 0f;
        internal virtual int InputFrame => 0;
        internal virtual void Warm() { }
        internal virtual void Reconnect(int index, InputDevice device) { }
    }
}
