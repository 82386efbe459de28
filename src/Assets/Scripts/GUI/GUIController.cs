/*
 * Holds one static instance that maps each screen type to its CWScreen, gathered in Awake from the
 * components on direct children; if two children share a type, the later one wins. Callers show,
 * hide and query screens by type, and a missing type gives null rather than an error. Showing the
 * homebase, map, scout or evaluate screen also shows the resources screen. hideAllScreens leaves
 * the system message screen and a running story open, and then resets the input manager. Start
 * hides the debug elements and opens system messages.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This class controls the dialogs
/// </summary>
public class GUIController : MonoBehaviour
{

	private Dictionary<ScreenType, CWScreen> m_screens = new Dictionary<ScreenType, CWScreen>();

	public List<GameObject> m_debugUIElements = new List<GameObject>();

	public static GUIController instance = null;

	void Awake()
	{
		// The first GUIController becomes the static instance, and any later one destroys its
		// GameObject.
		if (instance == null)
		{
			instance = this;
		}
		else
		{
			Destroy(gameObject);
		}
		
		// Only direct children are scanned; screens nested deeper are not registered.
		foreach(Transform item in transform)
		{
			CWScreen comp = item.GetComponent<CWScreen>();
			
			if(comp != null)
			{
				m_screens[comp.m_sceenType] = comp;
			}
		}
	}

	void Start()
	{
		foreach(GameObject _element in m_debugUIElements)
		{
			if(_element)
			{
				_element.SetActive(false);
			}
		}

		// System messages are opened at start and are skipped by hideAllScreens, so they stay
		// visible throughout.
		showScreen(ScreenType.systemMessages);
	}

	public void showScreenOnly(ScreenType screenType)
	{
		hideAllScreens();
		showScreen(screenType);
	}
	
	public CWScreen showScreen(ScreenType screenType)
	{
		CWScreen requestedScreen = getScreenByType(screenType);
		
		if(requestedScreen == null)
		{
			return null;
		}
		
		requestedScreen.show();
		
		// The resources bar goes with these screens; showing resources itself does not recurse,
		// because it is not in this list.
		if(screenType == ScreenType.homebase
		|| screenType == ScreenType.map
		|| screenType == ScreenType.scout
		|| screenType == ScreenType.evaluate)
		{
			showScreen(ScreenType.resources);
		}
		
		return requestedScreen;
	}
	
	public void hideScreen(ScreenType screenType)
	{
		CWScreen requestedScreen = getScreenByType(screenType);
		
		if(requestedScreen != null)
		{
			requestedScreen.hide();
		}
	}

	public CWScreen getScreenByType(ScreenType screenType)
	{
		CWScreen requestedScreen = null;
		
		// TryGetValue leaves the out value null for an unregistered type, so every caller has to
		// handle null.
		m_screens.TryGetValue(screenType, out requestedScreen);
		
		return requestedScreen;
	}
	
	public bool isActive(ScreenType screenType)
	{
		CWScreen requestedScreen = getScreenByType(screenType);
		return requestedScreen != null && requestedScreen.isVisible();
	}

	public void hideAllScreens()
	{
		foreach(KeyValuePair<ScreenType, CWScreen> pair in m_screens)
		{
			// System messages are never hidden here, and destroyed entries are skipped by the
			// Unity null check on pair.Value.
			if (pair.Key != ScreenType.systemMessages
			&& pair.Value)
			{
				//Story Dialog should not be closed while a story is in progress
				StoryDialog storyDialog = pair.Value as StoryDialog;
				if(pair.Key == ScreenType.story && storyDialog.isStoryInProgress())
				{
					continue;
				}

				pair.Value.hide();
			}
		}
		
		// Input is reset only after the screens are hidden.
		if(BasicSingleton<InputManager>.instance)
		{
			BasicSingleton<InputManager>.instance.reset();
		}
	}
}
