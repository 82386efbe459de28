using UnityEngine;

// The highlight drawn around a selected or targeted building; lives on its own child object of the building.
public class BuildingHighlight : MonoBehaviour
{
	public bool m_highlighted = false;
	public bool m_looped = false;

	public static BuildingHighlight create(GameObject building)
	{
		BuildingHighlight highlight = building.GetComponentInChildren<BuildingHighlight>();
		if (highlight == null)
		{
			GameObject go = new GameObject("BuildingHighlight");
			go.transform.SetParent(building.transform, false);
			highlight = go.AddComponent<BuildingHighlight>();
		}
		return highlight;
	}

	public void highlightLooped()
	{
		m_highlighted = true;
		m_looped = true;
	}

	public void Revert()
	{
		m_highlighted = false;
		m_looped = false;
	}
}
