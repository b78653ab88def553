/*
 * Collects exceptions from several cleanup steps. The first is kept alone, and a list is allocated
 * only when a second arrives, so Result gives that single exception or an AggregateException of
 * all of them. Throw rethrows with the original stack trace, and does nothing if none were added.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Cyrorix.Silksong.Native;

internal struct RoutineErrors
{
    private Exception first;
    private List<Exception> errors;

    internal void Add(Exception error)
    {
        if (first == null)
        {
            first = error;
            return;
        }
        errors ??= [first];
        errors.Add(error);
    }

    internal Exception Result(string message) => errors == null ?
        first :
        new AggregateException(message, errors);

    internal void Throw(string message)
    {
        var result = Result(message);
        if (result != null)
            ExceptionDispatchInfo.Capture(result).Throw();
    }

    /// <summary>
    /// Returns cleanup unchanged when there is no original error; otherwise it wraps both, original
    /// first.
    /// </summary>
    internal static Exception Join(string message, Exception original, Exception cleanup)
    {
        return original == null ? cleanup : new AggregateException(
            message, original, cleanup);
    }
}
