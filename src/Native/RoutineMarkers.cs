/*
 * Marker interfaces of the routines the session starts itself: a coroutine start that finds one
 * of these runs it as it is, without wrapping it again.
 */
namespace Cyrorix.Silksong.Native;

/// <summary>A travel or gate routine owned by the party's transport.</summary>
internal interface ITransportRoutine { }

/// <summary>A native death routine already guarded by PartyDeath.</summary>
internal interface INativeDeathRoutine { }
