/*
 * Makes this object's Unit the battle controller's hero while enabled, and on disable clears that
 * hero only if it is still this Unit.
 */
using UnityEngine;

public class Hero : MonoBehaviour  {
	
	public GameObject m_specialAbilityPrefab;

	void OnEnable () {
		Unit currentUnit = GetComponent<Unit> ();
		if ( currentUnit != null ) {
			BasicSingleton<BattleController>.instance.m_hero = currentUnit;
		}
	}

	void OnDisable () {
		Unit currentUnit = GetComponent<Unit> ();
		if ( BasicSingleton<BattleController>.instance.m_hero == currentUnit ) {
			BasicSingleton<BattleController>.instance.m_hero = null;
		}
	}
	
}
