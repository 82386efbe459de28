/*
 * Shows the Global and Friends leaderboards, each in its own layout group, rebuilt when the
 * player's medal count has changed since the last enable. A rebuild for a tab runs as a chain of
 * callbacks: updateTab clears the group and requests the leaderboard, onLeaderboardEntries
 * requests a user id for each entry, onUserData counts the answers down and, after the last one,
 * batch-loads PlayerProfileTable rows, and FillLeaderboard creates one LeaderboardElement per row
 * found. m_waitForTabs records which tabs are still loading, so switching tabs shows or hides the
 * single loading sign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.DynamoDBv2.DataModel;
using PlayFab.ClientModels;
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardScreenController : CWScreen
{
    public static LeaderboardScreenController instance;

    public GameObject m_loadingSignPrefab;
    private GameObject m_loadingSignGo;

    public GameObject m_elementPrefab;
    public ToggleGroup m_toggleGroup;
    public LayoutGroup m_globalGroup;
    public LayoutGroup m_friendGroup;
    public Toggle[] m_toggle;

    public enum eActiveToggle { Global, Local, Friends, None }

    /// <summary>
    /// Medal count seen at the last reload; OnEnable only reloads when the current count differs
    /// from it.
    /// </summary>
    private int m_lastMedals = -1;
    /// <summary>
    /// Number of user id answers still outstanding per tab; it is reset to the entry count by each
    /// leaderboard response.
    /// </summary>
    private readonly Dictionary<eActiveToggle, int> m_userDataRequestCounter = new Dictionary<eActiveToggle, int>();
    /// <summary>
    /// Per tab, each leaderboard entry paired with its user id, which stays 0 until onUserData
    /// fills it.
    /// </summary>
    private readonly Dictionary<eActiveToggle, List<Pair<PlayerLeaderboardEntry, UInt32>>> m_downloadedUserDatas = new Dictionary<eActiveToggle, List<Pair<PlayerLeaderboardEntry, UInt32>>>();
    private readonly List<eActiveToggle> m_waitForTabs = new List<eActiveToggle>();

    /// <summary>
    /// Mutable pair, so onUserData can set Second after the pair is already in the list.
    /// </summary>
    public class Pair<T, U>
    {
        public Pair()
        {
        }

        public Pair(T first, U second)
        {
            First = first;
            Second = second;
        }

        public T First { get; set; }
        public U Second { get; set; }
    }

    void Awake()
    {
        //make this screen available everywhere
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    void OnEnable()
    {
        if (m_lastMedals != PrefabSingleton<Player>.instance.m_playerProfile.medals)
        {
            m_lastMedals = PrefabSingleton<Player>.instance.m_playerProfile.medals;

            showLoadingIcon();
            updateTab(eActiveToggle.Global);
            updateTab(eActiveToggle.Friends);
        }
    }

    void OnDisable()
    {
        hideLoadingIcon();
    }

    public eActiveToggle getActiveToggle()
    {
        // Tabs are recognised by the toggle's GameObject name; the first switched-on toggle with a
        // known name wins, and None is returned otherwise.
        foreach (var toggle in m_toggle.Where(v => v.isOn))
        {
            switch (toggle.name)
            {
                case "Global Tab": return eActiveToggle.Global;
                case "Friends Tab": return eActiveToggle.Friends;
                case "Local Tab": return eActiveToggle.Local;
                default:
                    break;
            }
        }
        return eActiveToggle.None;
    }
    
    public void onToggle(Toggle toggle)
    {
        // The sign shows only while the newly active tab is still waiting for data.
        if (m_waitForTabs.Contains(getActiveToggle()))
        {
            showLoadingIcon();
        }
        else
        {
            hideLoadingIcon();
        }
    }

    private void updateTab(eActiveToggle tab)
    {
        var layoutGroup = getLayoutGroup(tab);
        // DestroyImmediate, as Destroy is deferred and childCount would never drop.
        while (layoutGroup.transform.childCount > 0)
        {
            Transform child = layoutGroup.transform.GetChild(0);
            if (child && child.gameObject) DestroyImmediate(child.gameObject);
        }

        if (!m_waitForTabs.Contains(tab))
        {
            m_waitForTabs.Add(tab);
        }

        switch (tab)
        {
            case eActiveToggle.Global:
                Singleton<Playfab>.instance.GetGlobalLeaderboard((ple => onLeaderboardEntries(ple, tab)));
                break;
            case eActiveToggle.Friends:
                Singleton<Playfab>.instance.GetFriendLeaderboard((ple => onLeaderboardEntries(ple, tab)));
                break;
            // Only Global and Friends are loaded; Local and None throw.
            default: 
                throw new ArgumentOutOfRangeException();
        }
    }

    private void onLeaderboardEntries(List<PlayerLeaderboardEntry> ple, eActiveToggle tab)
    {
        if (!m_userDataRequestCounter.ContainsKey(tab))
        {
            m_userDataRequestCounter.Add(tab, ple.Count);
        }
        else
        {
            m_userDataRequestCounter[tab] = ple.Count;
        }

        List<Pair<PlayerLeaderboardEntry, UInt32>> userDatas;
        if (!m_downloadedUserDatas.TryGetValue(tab, out userDatas))
        {
            userDatas = new List<Pair<PlayerLeaderboardEntry, uint>>();
            m_downloadedUserDatas.Add(tab, userDatas);
        }
        // Entries from an earlier load of this tab are discarded before the new ones are added.
        userDatas.Clear();

        if (ple.Count > 0)
        {
            foreach (var entry in ple)
            {
                userDatas.Add(new Pair<PlayerLeaderboardEntry, uint>(entry,0));
                var e = entry;
                // The captured copy e and tab tell each callback which pair to fill.
                Singleton<Playfab>.instance.GetUserId(entry.PlayFabId, ud => onUserData(ud, e.PlayFabId, tab));
            }
        }
        else
        {
            // With no entries no user id callback would ever run, so loading is finished here.
            loadingDone(tab);
        }
    }

    private void onUserData(UInt32 ud, string pfid, eActiveToggle tab)
    {
        //set the userdata to the decoded entry
        m_downloadedUserDatas[tab].Find(x => x.First.PlayFabId == pfid).Second = ud;

        // decrement counter for number of received user datas
        if (--m_userDataRequestCounter[tab] == 0)
        {
            // get Lookup information
            var userIDs = new HashSet<UInt32>();
            var batchGet = PrefabSingleton<AmazonCloud>.instance.createBatchGet<PlayerProfileTable>();
            foreach (var entry in m_downloadedUserDatas[tab])
            {
                // The HashSet keeps each user id from being added to the batch more than once.
                if (!userIDs.Contains(entry.Second))
                {
                    batchGet.AddKey(entry.Second);
                    userIDs.Add(entry.Second);
                }
            }
            BatchGet[] batches = { batchGet };
            PrefabSingleton<AmazonCloud>.instance.executeBatchGetAsync<PlayerProfileTable>(batches, result2 =>
            {
                // Loading ends whether or not the batch failed; on failure the group stays empty.
                loadingDone(tab);
                if (result2.Exception == null)
                {
                    var ppts = new Dictionary<uint, PlayerProfileTable>();
                    // Keyed by playerid, so FillLeaderboard can look rows up by the user ids in
                    // the pairs.
                    foreach (PlayerProfileTable ppt in batches[0].Results) ppts[ppt.playerid] = ppt;
                        //exceptionally populate via foreach, because null objects may be stored
                    FillLeaderboard(ppts, tab);
                }
            });
        }
    }

    private void loadingDone(eActiveToggle tab)
    {
        if (getActiveToggle() == tab)
        {
            hideLoadingIcon();
        }
        m_waitForTabs.Remove(tab);
    }
    
    private void FillLeaderboard(IDictionary<uint, PlayerProfileTable> ppts, eActiveToggle tab)
    {
        // The leaderboard's StatValue replaces the medals stored in each found profile, so the
        // list shows leaderboard values.
        foreach (var pair in m_downloadedUserDatas[tab])
        {
            //set the medals of the playable object to the medals of the leaderboard
            if (ppts.ContainsKey(pair.Second)) ppts[pair.Second].medals = pair.First.StatValue;
        }

        var layoutGroup = getLayoutGroup(tab);

        foreach (var pair in m_downloadedUserDatas[tab])
        {
            // Entries whose profile was not returned get no row.
            if (!ppts.ContainsKey(pair.Second)) continue;
            var element = (GameObject) Instantiate(m_elementPrefab);
            element.transform.SetParent(layoutGroup.transform, false);
            LeaderboardElement elementComponent = element.GetComponent<LeaderboardElement>();
            // Position is zero-based; +1 gives the displayed order, for example Position 0 shows
            // as 1.
            if (elementComponent) elementComponent.create(ppts[pair.Second], pair.First.Position+1);
        }
    }

    private LayoutGroup getLayoutGroup(eActiveToggle active)
    {
        switch (active)
        {
            case eActiveToggle.Global: return m_globalGroup;
            case eActiveToggle.Friends: return m_friendGroup;
            default:
                // Throws for Local and None, so getActiveLayoutGroup throws as well whenever one
                // of those is active.
                throw new ArgumentOutOfRangeException();
        }
    }

    private LayoutGroup getActiveLayoutGroup()
    {
        return getLayoutGroup(getActiveToggle());
    }

    private void showLoadingIcon()
    {
        // Any existing sign is destroyed first, so each call creates a fresh one.
        hideLoadingIcon();

        if (m_loadingSignGo == null)
        {
                // show loading icon on top of this list
            m_loadingSignGo = (GameObject)Instantiate(m_loadingSignPrefab);
            m_loadingSignGo.transform.SetParent(transform, false);
            RectTransform rt = m_loadingSignGo.GetComponent<RectTransform>(); //our own prefabs
            Vector2 newAnchor = rt.anchorMin; 
            Vector2 newOpposingAnchor = rt.anchorMax;
            // Both vertical anchors at 0.45 pin the sign at 45% of the screen height instead of
            // stretching it vertically.
            newAnchor.y = 0.45f; //we begin from below on the lower anchor
            newOpposingAnchor.y=0.45f;
            rt.anchorMin = newAnchor; //don't stretch it to the whole screen but to the position where the sign is
            rt.anchorMax = newOpposingAnchor;
        }
        
        Canvas ownCanvas = GetComponent<Canvas>();
        Canvas signCanvas = m_loadingSignGo.GetComponent<Canvas>();
        if (ownCanvas)
        {
            if (!signCanvas)
            {
                signCanvas = m_loadingSignGo.AddComponent<Canvas>();
            }
            // One above this screen's sorting order, so the sign draws over the list.
            signCanvas.sortingOrder = ownCanvas.sortingOrder + 1;
        }
    }

    private void hideLoadingIcon()
    {
        if (m_loadingSignGo != null)
        {
            Destroy(m_loadingSignGo);
            // Cleared right away because Destroy only takes effect at the end of the frame.
            m_loadingSignGo = null;
        }
    }
}
