/*
 * Runs the scout screen for the planet GameController marks active. prepare sets up the player
 * panel and the attack button, and caches the attack cost. onAttackButton later sends that cached
 * cost to the galaxy map, so prepare should run first.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScoutScreenController : CWScreen {
	
	public static ScoutScreenController instance = null;
	
	public Text m_attackCost;
	private EconomyData m_attackEconomy = new EconomyData();

	public PlayerPanel m_playerPanel;

	public Button m_attackButton;

	void Awake()
	{
		instance = this;
	}
	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
	
	public void onMapButton()
	{
		GUIController.instance.hideAllScreens();
		Singleton<GameController>.instance.goBackFromScout();
	}
	
	public void onAttackButton()
	{
		BasicSingleton<GalaxyMapController>.instance.attackPlanet( Singleton<GameController>.instance.activePlanet, m_attackEconomy );
	}
	
	public void prepare()
	{
		// Shown only when an active planet exists and it can be attacked.
		m_attackButton.gameObject.SetActive( Singleton<GameController>.instance.activePlanet != null && Singleton<GameController>.instance.activePlanet.canBeAttacked );
		
		if( m_playerPanel != null && Singleton<GameController>.instance.activePlanet != null )
		{
			m_playerPanel.setPlanet( Singleton<GameController>.instance.activePlanet );	
		}
		
		// Fetched again on every prepare and kept for onAttackButton.
		m_attackEconomy = Singleton<GameData>.instance.getPlanetAttackCost();
		if( m_attackCost != null )
		{
			// Only the iridium part of the cost is displayed.
			m_attackCost.text = m_attackEconomy.m_iridium.ToString();
		}
	}
}
