/*
 * Reads the active local session to report player counts, the current player, heroes and owners,
 * translating 1-based player numbers to 0-based slots.
 */
using System;
using Cyrorix.Silksong.Native;
using UnityEngine;

namespace Cyrorix.Silksong;

public static class Local8Api {
	public const int Capacity=8;
	public const string Version="0.211.0";
	/// <summary>
	/// Without a session, reports one player if a hero instance exists, otherwise zero.
	/// </summary>
	public static int PlayerCount=>LocalSession.Active?.Count??(HeroController.UnsafeInstance?1:0);
	/// <summary>
	/// Falls back to player 1 when no session or current slot exists.
	/// </summary>
	public static int CurrentPlayer=>(LocalSession.Active?.Context.Current?.Index??0)+1;

	public static bool TryGetHero(int player,out HeroController hero) {
		hero=null;
		var session=LocalSession.Active;
		if(session==null||player<1||player>Capacity)
			return false;
		var slot=session.Slots[player-1];
		// A ready slot's hero is returned only while that slot is current.
		if(!slot.Ready||!session.IsCurrent(slot))
			return false;
		hero=slot.Hero;
		return true;
	}
	public static bool TryResolve(GameObject body,out int player) {
		var slot=LocalSession.Active?.Resolve(body);
		player=slot==null?0:slot.Index+1;
		return slot!=null;
	}
	public static IDisposable EnterPlayer(int player) {
		var session=LocalSession.Active;
		// Unlike the Try methods, unavailable players throw instead of returning false.
		if(session==null||player<1||player>Capacity||!session.Slots[player-1].Ready)
			throw new InvalidOperationException("Player unavailable.");
		return session.Context.Enter(session.Slots[player-1],false);
	}
}
