/*
 * Rebuilds the list of the player's battle troops under unitsContainer, with one unitPrefab row
 * showing icon and count per troop, or a single placeholder when there are none. It rebuilds on
 * every enable and whenever an offline upgrade finishes. That listener is added in Awake and
 * removed in OnDestroy, so it also fires while the object is disabled.
 */
using UnityEngine;

public class AttackingUnits : MonoBehaviour
{
	public Transform unitsContainer;

	public GameObject unitPrefab;

	public GameObject unitsNotAvailablePrefab;

	private void Awake()
	{
		MessageDispatcher.addListener(OfflineUpgradeTimer.onFinishedMessageType, onOfflineUpgradeFinished);
	}

	private void OnDestroy()
	{
		MessageDispatcher.removeListener(OfflineUpgradeTimer.onFinishedMessageType, onOfflineUpgradeFinished);
	}

	public void OnEnable()
	{
		populate();
	}

	public void onOfflineUpgradeFinished(IMessage msg)
	{
		populate();
	}

	public void populate()
	{
		// Old rows are destroyed first so repeated calls do not stack rows.
		foreach (Transform item in unitsContainer)
		{
			Object.Destroy(item.gameObject);
		}
		PrefabSingleton<Player>.instance.getBattleTroopsAndWeaponries();
		// With zero troops, one unitsNotAvailablePrefab replaces the rows.
		if (PrefabSingleton<Player>.instance.nTroops() == 0)
		{
			GameObject gameObject = Object.Instantiate(unitsNotAvailablePrefab);
			gameObject.transform.SetParent(unitsContainer, false);
			return;
		}
		for (int i = 0; i < PrefabSingleton<Player>.instance.nTroops(); i++)
		{
			Troop troop = PrefabSingleton<Player>.instance.getTroop(i);
			GameObject obj = Object.Instantiate(unitPrefab);
			obj.transform.SetParent(unitsContainer, false);
			obj.name = "Attacking Unit " + obj.transform.GetSiblingIndex() + " " + troop.m_unitType;
			AttackingUnitElement component = obj.GetComponent<AttackingUnitElement>();
			component.m_unitIcon.sprite = Singleton<GameData>.instance.getSprite(troop.m_unitType, 1, eSpriteSize.Small);
			component.m_amountText.text = troop.m_unitCount.ToString();
		}
	}
}
