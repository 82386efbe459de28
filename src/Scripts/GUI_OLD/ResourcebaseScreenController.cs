using UnityEngine;

public class ResourcebaseScreenController : CWScreen {
	
	public static ResourcebaseScreenController instance = null;
	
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
		Singleton<GameController>.instance.goToGalaxyMap(true);
	}
}
