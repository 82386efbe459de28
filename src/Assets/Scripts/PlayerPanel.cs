/*
 * Fills a player info panel (name, level, XP bar, medals and rank icon) from the planet passed to
 * setPlanet. It uses the planet's opponent data when there is one and the local player's profile
 * otherwise. Every panel adds itself to a shared static set, so setRefresh can flag them all, and
 * each flagged panel redraws once on its next Update. Any UI reference left unassigned is skipped.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class PlayerPanel : MonoBehaviour 
{
    public Text m_nameText;
    public Image m_xpPercent;
    public Text m_xpText;
    public Text m_medalsText;

    public Image m_rankingSprite;
	public GameObject m_medalsHolder;

    private Planet m_planet;
    private bool m_refresh = false;


    /// <summary>
    /// Shared by all panels. Entries are added in Awake and read only by setRefresh.
    /// </summary>
    private static HashSet<PlayerPanel> m_instances = new HashSet<PlayerPanel>();

    private void Awake()
    {
        PlayerPanel.m_instances.Add(this);
        // Returns at once while no planet has been set.
        this.refresh();
    }

	void Update () 
	{
		if(this.m_refresh)
		{
            this.m_refresh = false;
            this.refresh();
        }
	}

    public static void setRefresh()
    {
        foreach (PlayerPanel p in PlayerPanel.m_instances)
        {
            p.m_refresh = true;
        }
    }


    public void setPlanet(Planet planet)
    {
        this.m_planet = planet;
        // Clears any pending flag because the redraw happens right here, so Update won't repeat
        // it.
        this.m_refresh = false;
        this.refresh();
    }

    private void refresh()
    {
        if (this.m_planet == null)
        {
            return;
        }

        GalaxyData.Opponent o = this.m_planet.GetOpponent();
       
        if (this.m_nameText != null)
        {
            this.m_nameText.text = this.m_planet.getFriendlyName(true);
		}

        if (this.m_medalsHolder)
        {
            this.m_medalsHolder.SetActive(
                this.m_planet.GetPlanetOwnerType() != ePlanetOwnerType.Scavenger);
		}

        if (this.m_xpPercent != null)
        {
            // With no opponent the bar shows half of the player's progress fraction toward the
            // next level (0.6 gives 0.3). Opponent planets show an empty bar.
            this.m_xpPercent.fillAmount = ((o==null)?
                GameData.instance.getXpLevelPercentToNext( Player.instance.m_playerProfile.xp)*0.5f:
                0f);

        }
        if (this.m_xpText != null)
        {
            int level = 0;
            // The first matching case wins. Resource bases use the planet level, and an opponent
            // with id 0 whose scavenger layout is in the level table uses that level's Rating.
            // Other opponents use their cached XP level, and a planet with no opponent uses the
            // player's own level.
            if (this.m_planet.isResourceBase())
            {
                level = GalaxyDataUtility.getPlanetLevel(this.m_planet, GalaxyDataUtility.eGetPlanetLevelOptions.CAN_USE_CACHED_DATA);
            }
            else if (o != null)
            {
                if (o.opponentId == 0 && GameData.instance.m_LevelInfos.ContainsKey((int)o.scavengerLayoutId))
                {
                    GameData.LevelInfo l = GameData.instance.m_LevelInfos[(int)o.scavengerLayoutId];
                    level = l.Rating;
                }
                else
                {
                    level = o.cached_opponentXPLevel;
                }
            }
            else
            {
                level = GameData.instance.getXpLevel(Player.instance.m_playerProfile.xp);
            }
            this.m_xpText.text = level.ToString();
        }

        if (this.m_medalsText != null)
        {
            this.m_medalsText.text = (o != null) ?
                            o.cached_opponentMedals.ToString() :
                            Player.instance.m_playerProfile.medals.ToString();
        }

        if (this.m_rankingSprite != null)
        {
            if (o != null)
            {
                this.m_rankingSprite.sprite = CWUtil.getPlayerRankSprite(
                    o.cached_opponentRace, (byte)o.cached_opponentRank,
                    eSpriteSize.Small);
            }
            else
            {
                this.m_rankingSprite.sprite = CWUtil.getPlayerRankSprite(
                    Player.instance.m_playerProfile.race, Player.instance.m_playerProfile.currentRank,
                    eSpriteSize.Small);
            }
            // Like the medals holder, the rank icon is hidden for scavenger-owned planets.
            this.m_rankingSprite.gameObject.SetActive(
                this.m_planet.GetPlanetOwnerType() != ePlanetOwnerType.Scavenger);
        }



  
    }
}
