/*
 * On enable, shows the active planet's loot in per-resource panels. An iridium value of -1 means
 * no reward: every child is hidden and nothing else is set. Otherwise the children are shown, and
 * each resource panel appears only for a non-zero amount. The medals panel stays hidden, and all
 * three amounts are written as text.
 */
using UnityEngine;
using UnityEngine.UI;

public class VictoryRewardController : MonoBehaviour
{
    public GameObject iridiumPanel;
    public Text iridiumAmount;

    public GameObject uraniumPanel;
    public Text uraniumAmount;

    public GameObject carbonPanel;
    public Text carbonAmount;

    public GameObject medalsPanel;
    public Text medalsAmount;

    void Awake()
    {
    }

    void OnEnable()
    {
        var planet = Singleton<GameController>.instance.activePlanet;
        if (planet != null)
        {
            var loot = planet.GetPlanetLoot();
            
            // Iridium of -1 is the marker for a planet with no victory reward.
            bool noReward = loot.Iridium == -1;

            foreach (Transform child in transform)
            {
                if (child && child.gameObject)
                {
                    child.gameObject.SetActive(!noReward);
                }
            }

            if (noReward)
                return;//done already.

            var carbon = loot.Carbon;
            var uranium = loot.Uranium;
            var iridium = loot.Iridium;

            // Zero-amount panels are hidden, but their text is still written below.
            iridiumPanel.SetActive(iridium != 0);
            uraniumPanel.SetActive(uranium != 0);
            carbonPanel.SetActive(carbon != 0);
            medalsPanel.SetActive(false);

            iridiumAmount.text = iridium.ToString();
            uraniumAmount.text = uranium.ToString();
            carbonAmount.text = carbon.ToString();
      }
    }
}
