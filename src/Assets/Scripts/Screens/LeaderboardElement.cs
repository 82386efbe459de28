using System;
using PlayFab.ClientModels;
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardElement : MonoBehaviour
{
    public GameObject m_backgroundEven;
    public GameObject m_backgroundOdd;
    public Image m_raceImage;
    public Image m_medalsImage;
    public Text m_titleText;
    public Text m_rankText;
    public Text m_orderText;
    public Image m_medalsAmountImage;
    public Text m_medalsAmountText;
    public Button m_viewButton;

    private PlayerProfileTable m_playerProfileTable;

    /// <summary>
    /// Must run before onVisitButtonClicked, which reads the stored table.
    /// </summary>
    public void create(PlayerProfileTable playerProfileTable, int pos)
    {
        //this is the data we will reference when the visit button is clicked
        m_playerProfileTable = playerProfileTable;

        // The zebra background depends on the sibling index, so it is only set once the element is
        // parented.
        if (transform.parent != null)
        {
            //set the background behind this text (odd / even)
            var isOdd = transform.GetSiblingIndex() % 2 != 0;
            m_backgroundEven.SetActive(!isOdd);
            m_backgroundOdd.SetActive(isOdd);
        }

        // Converts the 0-based rank to 1-based and clamps to at least 1. For example, 0 gives 1
        // and -1 also gives 1.
        var playerRank = Math.Max(1, m_playerProfileTable.currentRank + 1);//zero based rank should be 1 based anyway

        //set the rank image to match player rank and race
        m_raceImage.sprite = Singleton<GameData>.instance.getSprite("racelogo_"+CWUtil.getRaceName(m_playerProfileTable.race).ToLower(), -1, eSpriteSize.Small);
        m_medalsImage.sprite = CWUtil.getPlayerRankSprite(m_playerProfileTable.race, (byte) playerRank, eSpriteSize.Small);

        //populate the name
        m_titleText.text = m_playerProfileTable.name;

        m_rankText.text = playerRank.ToString();

        m_orderText.text = pos.ToString();

        //set the medal amount
        m_medalsAmountText.text = (m_playerProfileTable.medals % 100000).ToString();
    }

    /// <summary>
    /// The rank and medal values use the same transforms as create, so the visited base shows the
    /// same numbers as the row.
    /// </summary>
    public void onVisitButtonClicked()
    {
        Singleton<Playfab>.instance.VisitHomebase(new GalaxyData.Opponent { 
                    opponentId = m_playerProfileTable.playerid, 
                    cached_opponentName = m_playerProfileTable.name, 
                    cached_opponentRace = m_playerProfileTable.race, 
                    cached_opponentXPLevel = (byte)Singleton <GameData>.instance.getXpLevel(m_playerProfileTable.xp), 
                    cached_opponentMedals = (ushort)(m_playerProfileTable.medals % 100000), 
                    cached_opponentRank = (sbyte)Math.Max(1, m_playerProfileTable.currentRank + 1), 
                    loot = new Loot{Iridium = -1} // just to be sure that no loot is calculated
        }, GameController.ScoutFrom.HomeBase);
    }
}
