/*
 * Builds a journal list of offline combat events under a UI holder and switches between an attack
 * view and a defense view using two highlight images. filterElements sets which highlight is
 * enabled and calls UpdateList. UpdateList clears the holder, picks the event set from the Player
 * singleton and hands it to PopulateList. PopulateList walks the events newest first, adding a row
 * for each base attack or colony loss and, in the defense view, a per-day summary row. Static
 * helpers keep a read timestamp in PlayerPrefs, and setPlanetPopupTarget sizes a rect to the
 * galaxy map's popup height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class JournalScreenController : CWScreen
{
    /// <summary>
    /// Set by the first Awake. Any later instance destroys its own GameObject, so this keeps
    /// pointing at the first one.
    /// </summary>
    public static JournalScreenController instance = null;

    public Transform m_eventsHolder;
    public GameObject m_journalPrefab;
    public GameObject m_journalDayOverviewPrefab;
    public Image m_attacksHighlight;
    public Image m_defensesHighlight;
    public RectTransform m_planetTargetRect;
    public Transform m_planetTargetPosition;

    /// <summary>
    /// Per-day tallies, each keyed by opponent ID with a count per opponent. m_firstTimestampOfDay
    /// holds the day's date at midnight, and zero ticks means no event has been seen yet.
    /// </summary>
    public class DayStats
    {
        public DateTime m_firstTimestampOfDay = new DateTime(0);
        public Dictionary<UInt32, int> m_scouts = new Dictionary<uint, int>();    //ok, not scouting enemies...only defense for "Scouting your own Homebase"
        public Dictionary<UInt32, int> m_raids = new Dictionary<uint, int>();
        public Dictionary<UInt32, int> m_attacks = new Dictionary<uint, int>();

        /// <summary>
        /// Seeds a missing key with 0 before incrementing, so the first call for opponent 7 stores
        /// 1 and a second call stores 2.
        /// </summary>
        public void increase(Dictionary<UInt32, int> container, UInt32 key)
        {
            if (!container.ContainsKey(key))
            {
                container[key] = 0;
            }
            container[key]++;
        }
    }

    private void Awake()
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
        UpdateList();
        // Switches to the defense view, which rebuilds the list again with that view.
        filterElements(false);
    }

    public void UpdateList()
    {
        // Without both prefabs the old rows are left in place.
        if (m_journalPrefab == null || m_journalDayOverviewPrefab == null) return;

        //first delete the old list
        while (m_eventsHolder.childCount > 0)
        {
            Transform element = m_eventsHolder.GetChild(0);
            // DestroyImmediate drops childCount right away. Destroy is deferred to the end of the
            // frame, so with it this while loop would never end.
            if (element && element.gameObject) DestroyImmediate(element.gameObject);
        }

        //populate this list with our attacks or defenses (start with newest)
        SortedList<uint, EventBase> offlineEvents;
        // The highlights' enabled flags double as the view state. The attack view builds a fresh
        // list of base attacks keyed by timestamp, and an event with an equal timestamp overwrites
        // the earlier one.
        if (m_attacksHighlight.enabled)
        {
            offlineEvents = new SortedList<uint, EventBase>();
            foreach (var ei in PrefabSingleton<Player>.instance.m_EventInfos.Where(ei => ei.Value != null && (ei.Value.offlineEventType == eOfflineEventTypes.HomebaseAttacked || ei.Value.offlineEventType == eOfflineEventTypes.ResourcebaseAttacked)))
            {
                offlineEvents[ei.Value.timestamp] = ei.Value;
            }
        }
        else
        {
            //just take the event list as it it
            offlineEvents = PrefabSingleton<Player>.instance.m_offlineEvents;

            //maybe there are new colony losts run in the cloud meanwhile
            foreach (var ei in PrefabSingleton<Player>.instance.m_EventInfos.Where(ei => ei.Value != null && ei.Value.offlineEventType == eOfflineEventTypes.ColonyLost))
            {
                offlineEvents[ei.Value.timestamp] = ei.Value;
            }
        }

        PopulateList(offlineEvents);
    }

    //for Debugging only
    private static void FakeOfflineEvents(out SortedList<uint, EventBase> offlineEvents)
    {
        offlineEvents = new SortedList<uint, EventBase>();
        for (int i = 0; i < 20; ++i)
        {
            var names = Enum.GetNames(typeof(eOfflineEventTypes));
            // Only three enum names match a case below, so a roll on any other name adds no event
            // in that pass.
            var eventType = names[UnityEngine.Random.Range(0, names.Length)];
            // Random time within the last 30 days, 24 hours and 60 minutes.
            var random = DateTime.UtcNow.Subtract(new TimeSpan(
                                                      UnityEngine.Random.Range(0, 30),
                                                      UnityEngine.Random.Range(0, 24),
                                                      UnityEngine.Random.Range(0, 60),
                                                      0));
            var timestamp = TimeUtil.ConvertDateTimeToUnix(random);
            var opponentid = (uint)(UnityEngine.Random.Range(500, 530));
            var playerWon = UnityEngine.Random.Range(0, 2) != 0;
            var planetid = Singleton<PlanetController>.instance.Planets[UnityEngine.Random.Range(0, Singleton<PlanetController>.instance.Planets.Length)].planetid;
            var attackerunits = new List<UnitsDeployedAndCasualties>();
            for (int j = 0; j < UnityEngine.Random.Range(0, 8); ++j)
            {
                attackerunits.Add(new UnitsDeployedAndCasualties
                    {
                        UnitDeployed = (ushort)UnityEngine.Random.Range(0, 10),
                        UnitDied = (ushort)UnityEngine.Random.Range(0, 6),
                        UnitLevel = (byte)UnityEngine.Random.Range(1, 10),
                        UnitType = MurMurHash3.Hash(PrefabSingleton<Player>.instance.m_troopsInLandingPads[UnityEngine.Random.Range(0, PrefabSingleton<Player>.instance.m_troopsInLandingPads.Count)].m_unitType)
                    });
            }
            switch (eventType)
            {
                case "HomebaseAttacked":
                    {
                        var od = new HomebaseAttacked { attackerWon = playerWon, opponentID = opponentid, timestamp = timestamp, attackerunits = attackerunits };
                        offlineEvents.Add(od.timestamp, od);
                    }
                    break;
                case "ResourcebaseAttacked":
                    {
                        var od = new ResourceBaseAttacked { planetID = planetid, attackerWon = playerWon, opponentID = opponentid, timestamp = timestamp, attackerunits = attackerunits };
                        offlineEvents.Add(od.timestamp, od);
                    }
                    break;
                case "HomebaseScouted":
                    {
                        var od = new HomebaseScouted { timestamp = timestamp, opponentID = opponentid };
                        offlineEvents.Add(od.timestamp, od);
                    }
                    break;
            }
        }
    }

    private void PopulateList(SortedList<uint, EventBase> offlineEvents)
    {
        var dayStats = new DayStats();
        // SortedList keeps keys ascending, so Reverse yields the newest timestamp first.
        foreach (var kv in offlineEvents.Reverse())
        {
            var currentEvent = kv.Value;

            // Only .Date is compared below, so events at 23:00 and at 01:00 the next day count
            // toward different days.
            var timestamp = TimeUtil.ConvertUnixToDateTime(currentEvent.timestamp);

            //new day => update dayStats overview + reset dayStats
            if (dayStats.m_firstTimestampOfDay.Ticks == 0L) //first day (initial state)
            {
                dayStats.m_firstTimestampOfDay = timestamp.Date;
            }
            else if (dayStats.m_firstTimestampOfDay != timestamp.Date && m_defensesHighlight.enabled) //new day
            {
                addDayOverview(dayStats);

                dayStats = new DayStats { m_firstTimestampOfDay = timestamp.Date };
            }

            //accumulate stats
            switch (currentEvent.offlineEventType)
            {
                case eOfflineEventTypes.HomebaseAttacked:
                case eOfflineEventTypes.ResourcebaseAttacked:
                case eOfflineEventTypes.ColonyLost:
                    var je = (GameObject)Instantiate(m_journalPrefab);
                    je.transform.SetParent(m_eventsHolder, false);
                    JournalElement journalElement = je.GetComponent<JournalElement>();
                    // A row whose prefab lacks JournalElement stays in the holder but is neither
                    // filled nor counted.
                    if (journalElement)
                    {
                        journalElement.create(currentEvent);

                        // The cast is null for ResourceBaseAttacked and ColonyLost, and only
                        // HomebaseAttacked is tallied. If the attacker won, the opponent goes into
                        // m_raids, otherwise into m_attacks.
                        var attacker = currentEvent as HomebaseAttacked;
                        var playerWon = attacker == null || attacker.attackerWon;
                        if (currentEvent.offlineEventType == eOfflineEventTypes.HomebaseAttacked)
                        {
                            dayStats.increase(playerWon ? dayStats.m_raids : dayStats.m_attacks, attacker != null ? attacker.opponentID : 0);
                        }
                    }
                    break;

                case eOfflineEventTypes.HomebaseScouted:
                    //ok, we call it an attack
                    var scouter = currentEvent as HomebaseScouted;
                    // Scouts are tallied but get no row of their own. The attack view filters them
                    // out, so they only count in the defense view.
                    dayStats.increase(dayStats.m_scouts, scouter.opponentID);
                    break;
                default:
                    // should never happen
                    Debug.LogWarningFormat("This event has no meaning.");
                    break;
            }
        }

        //last (oldest) day => add its dayStats overview too
        if (dayStats.m_firstTimestampOfDay.Ticks != 0L && m_defensesHighlight.enabled)
        {
            addDayOverview(dayStats);
        }
    }

    /// <summary>
    /// Appended after that day's rows, so each summary sits below the entries it counts.
    /// </summary>
    private void addDayOverview(DayStats dayStats)
    {
        var journalDayOverview = (GameObject)Instantiate(m_journalDayOverviewPrefab);
        journalDayOverview.transform.SetParent(m_eventsHolder, false);
        JournalDayElement journalDayElement = journalDayOverview.GetComponent<JournalDayElement>();
        if (journalDayElement) journalDayElement.create(dayStats);
    }

    /// <summary>
    /// Exactly one highlight is enabled afterwards, as long as both images are assigned.
    /// </summary>
    public void filterElements(bool attacksButton)
    {
        //a defense button is defined by switching off the attack button, or vice versa
        if (m_defensesHighlight)
        {
            m_defensesHighlight.enabled = !attacksButton;
        }
        if (m_attacksHighlight)
        {
            m_attacksHighlight.enabled = attacksButton;
        }

        UpdateList();
    }

    public static long getReadTimestampTicks()
    {
        // The value is stored as a string of UTC ticks because PlayerPrefs has no long setter. If
        // it was never set, this returns 0.
        if (PlayerPrefs.HasKey("Journal timestamp"))
        {
            return long.Parse(PlayerPrefs.GetString("Journal timestamp", "0"));
        }
        return 0L;
    }

    public static void setReadTimestampToNow()
    {
        PlayerPrefs.SetString("Journal timestamp", DateTime.UtcNow.Ticks.ToString());
    }

    public Vector3 setPlanetPopupTarget()
    {
        Vector3 result = Vector3.zero;
        float newTargetHeight = BasicSingleton<GalaxyMapController>.instance.getPlanetPopupHeight();
        Canvas canvas = GetComponent<Canvas>();

        // If any condition fails, the rect is left alone and Vector3.zero is returned.
        if (m_planetTargetRect != null && m_planetTargetPosition != null && newTargetHeight > 0.0f && canvas != null && canvas.transform is RectTransform)
        {
            Vector2 newTargetSize = m_planetTargetRect.sizeDelta;
            // Converts the popup's pixel height into canvas units. For example, 270 px on a 1080
            // px screen with a canvas 1920 units tall gives 270 / 1080 × 1920 = 480.
            newTargetSize.y = newTargetHeight / Screen.height * (canvas.transform as RectTransform).sizeDelta.y;
            m_planetTargetRect.sizeDelta = newTargetSize;
            result = m_planetTargetPosition.position;
        }
        return result;
    }
}
