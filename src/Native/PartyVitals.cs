/*
 * Puts a PartyAppearance blink reveal lease behind RecoveryBlink, so callers check Current, show
 * an opacity and dispose it without touching the lease.
 */
using Cyrorix.Silksong.Diagnostics;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal abstract class RecoveryBlink : System.IDisposable
{
	internal abstract bool Current { get; }
	internal abstract void Show(float opacity);
	public abstract void Dispose();
}

internal sealed class NativeRecoveryBlink : RecoveryBlink
{
	private readonly PartyAppearance.RevealLease lease;
	private NativeRecoveryBlink(PartyAppearance.RevealLease lease) { this.lease = lease; }
	/// <summary>
	/// Returns null when BeginBlink gives no lease, so callers must check before use.
	/// </summary>
	internal static RecoveryBlink Create(LocalSession s, PlayerSlot p) { var l = s.Appearance.BeginBlink(p); return l == null ? null : new NativeRecoveryBlink(l); }
	internal override bool Current => lease.Attached;
	internal override void Show(float opacity) => lease.Show(opacity);
	public override void Dispose() => lease.Dispose();
}
