/*
 * Holds a navigation target while a draft is dirty. Resolve runs prepare and then the held target,
 * Stay discards it, and a later dirty request replaces it.
 */
using System;

namespace Cyrorix.Silksong.Core;

internal sealed class DraftNavigation
{
    private Action pending;

    internal bool Pending => pending != null;

    internal void Request(bool dirty, Action destination)
    {
        if (dirty) pending = destination;
        else destination();
    }

    internal void Stay() { pending = null; }
    internal void Resolve(Action prepare)
    {
        if (pending == null) return;
        prepare();
        Action destination = pending;
        pending = null;
        if (destination != null) destination();
    }
}
