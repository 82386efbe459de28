/*
 * Builds the quanta store list when the screen wakes. It clears the holder, then adds an optional
 * leading prefab, one QuantaStoreElement per pack from the game data's amounts and ids, and an
 * optional trailing prefab. Packs after the first receive the first pack's product so they can
 * show a discount. A static list records a screen to show again when the store is disabled, which
 * happens only with m_returnToLastOpenedWindows set. Enabling the screen scrolls its list back to
 * the start.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Purchasing;
using UnityEngine.UI;

public class QuantaStoreScreen : CWScreen 
{
	public Transform m_elementHolder;
	public GameObject m_elementPrefab;

    public GameObject m_PreElementsPrefab;
    public GameObject m_PostElementsPrefab;

    [Tooltip("Should be disabled on release")]
    public bool m_returnToLastOpenedWindows =false;

    /// <summary>
    /// Static so callers can fill it through setScreenNameToReShow before the store opens. It holds
    /// at most one entry.
    /// </summary>
    static List<ScreenType> m_screensToReShowAfterQuanta = new List<ScreenType>();


    void Awake () 
	{
		this.create();
	}

	public void create ()
	{
		if(this.m_elementPrefab == null || this.m_elementHolder == null)
		{
			return;
		}
		
		//clean
		for(int i=0;i<this.m_elementHolder.childCount;++i)
		{
			Transform child = this.m_elementHolder.GetChild(i);
			
			if(child.gameObject != null)
			{
				// Destroy is deferred to the end of the frame, so childCount stays the same while
				// this loop runs.
				Destroy(child.gameObject);
			}
		}
		
		//build
		List<int> amounts = GameData.instance.getQuantaPackAmounts();
		// Indexed alongside amounts, so it needs at least as many entries as amounts.
		List<string> storeId = GameData.instance.getQuantaPackIDs();

        if (this.m_PreElementsPrefab)
        {
            GameObject go = Instantiate(this.m_PreElementsPrefab) as GameObject;
            go.transform.SetParent(this.m_elementHolder, false);   
        }

        Product firstProduct = null;
        for (int i = 0;i<amounts.Count;++i)
		{
		    GameObject go = Instantiate(this.m_elementPrefab) as GameObject;
            go.transform.SetParent(this.m_elementHolder, false);
			
			QuantaStoreElement element = go.GetComponent<QuantaStoreElement>();
			if(element == null)
			{
				return;
			}
			
			// The first element gets a null firstProduct and so shows no discount. The product for
			// storeId[0] is looked up after it and passed to every later pack.
			element.create(i+1,amounts[i],storeId[i], amounts[0], firstProduct);
            if (firstProduct == null)
            {
                firstProduct = IAPController.instance.GetProductByID(storeId[0]);
            }
		}

        if (this.m_PostElementsPrefab)
        {
            GameObject go = Instantiate(this.m_PostElementsPrefab) as GameObject;
            go.transform.SetParent(this.m_elementHolder, false);
        }
    }

    public void OnDisable()
    {
        if (m_returnToLastOpenedWindows)
        {
            foreach (var screenToShow in m_screensToReShowAfterQuanta)
            {
                GUIController.instance.showScreen(screenToShow);
            }
        }
        // Cleared on every disable, so an old entry can't reopen a screen on a later close.
        m_screensToReShowAfterQuanta.Clear();
    }

    void OnEnable()
    {
        StartCoroutine(resetPosition());
    }

    IEnumerator resetPosition()
    {
        // Runs two passes one frame apart. A pass that finds no ScrollRect skips its yield.
        for (int workaroundBeforeUnity5_4_0 = 2; workaroundBeforeUnity5_4_0 > 0; workaroundBeforeUnity5_4_0--)
        {
            ScrollRect sc = this.GetComponentInChildren<ScrollRect>();
            if (sc == null)
            {
                continue;
            }

            if (sc.horizontal)
            {
                sc.horizontalNormalizedPosition = 0;
            }

            if (sc.vertical)
            {
                sc.verticalNormalizedPosition = 1;
            }


            // workaround according to https://stackoverflow.com/questions/35892338/how-to-scroll-to-top-of-scroll-rect
            sc.velocity = new Vector2(0.00001f, 0.00001f);

            yield return new WaitForEndOfFrame();
        }
    }

    public static void setScreenNameToReShow(ScreenType? screenNameToReShow)
    {

        m_screensToReShowAfterQuanta.Clear();

        if (screenNameToReShow.HasValue)
        {
            m_screensToReShowAfterQuanta.Add(screenNameToReShow.Value);
        }
    }

    public void onCancelButton()
    {
        // Cleared before hiding so OnDisable has nothing to reopen.
        m_screensToReShowAfterQuanta.Clear();
        this.hide();
    }
}
