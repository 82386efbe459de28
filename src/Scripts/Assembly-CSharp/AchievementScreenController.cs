/*
 * Rebuilds the achievement list each time the screen is enabled. It destroys the layout group's
 * current children and creates one element for each achievement index from 0 to 19. The elements
 * are sorted with AchievementElement.compare, parented in that order, and framed by an optional
 * header and footer. A coroutine then resets the scroll view.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class AchievementScreenController : CWScreen
{
	public Transform m_LayoutGroup;

	public GameObject m_ElementPrefab;

	public GameObject m_PreElementsPrefab;

	public GameObject m_PostElementsPrefab;

	public void Clear()
	{
		while (m_LayoutGroup.childCount != 0)
		{
			Transform child = m_LayoutGroup.GetChild(0);
			// Destroy only takes effect at frame end, so unparenting first is what brings
			// childCount down and lets the loop finish.
			child.SetParent(null);
			if ((bool)child.gameObject)
			{
				Object.Destroy(child.gameObject);
			}
		}
	}

	public void OnEnable()
	{
		Clear();
		List<AchievementElement> list = new List<AchievementElement>();
		for (int i = 0; i < 20; i++)
		{
			GameObject obj = Object.Instantiate(m_ElementPrefab);
			AchievementElement component = obj.GetComponent<AchievementElement>();
			component.m_Achievement = (eAchievements)i;
			component.UpdateElement();
			list.Add(component);
		}
		// Sorting before parenting makes the sibling order, and so the display order, follow
		// compare.
		list.Sort(AchievementElement.compare);
		foreach (AchievementElement item in list)
		{
			item.transform.SetParent(m_LayoutGroup, false);
		}
		if ((bool)m_PreElementsPrefab)
		{
			GameObject preElements = Object.Instantiate(m_PreElementsPrefab);
			preElements.transform.SetParent(m_LayoutGroup, false);
			// This moves the header above the sorted elements, while the footer is appended last.
			preElements.transform.SetAsFirstSibling();
		}
		if ((bool)m_PostElementsPrefab)
		{
			GameObject postElements = Object.Instantiate(m_PostElementsPrefab);
			postElements.transform.SetParent(m_LayoutGroup, false);
		}
		StartCoroutine(resetPosition());
	}

	private IEnumerator resetPosition()
	{
		int workaroundBeforeUnity5_4_0 = 2;
		// The scroll view is reset on two passes, with an end-of-frame wait after each; when no
		// ScrollRect is found, continue skips the wait.
		while (workaroundBeforeUnity5_4_0-- > 0)
		{
			ScrollRect scrollRect = GetComponentInChildren<ScrollRect>();
			if (scrollRect == null)
			{
				continue;
			}
			if (scrollRect.horizontal)
			{
				scrollRect.horizontalNormalizedPosition = 0f;
			}
			if (scrollRect.vertical)
			{
				scrollRect.verticalNormalizedPosition = 1f;
			}
			scrollRect.velocity = new Vector2(1E-05f, 1E-05f);
			yield return new WaitForEndOfFrame();
		}
	}
}
