/*
 * Drives the world-space popup of a resource collector ship. Its child canvas is bound to the
 * playfield camera, and this retries each frame until both the canvas and the camera exist. Each
 * frame the button background graphic is switched by whether the player still has storage room for
 * the ship's resource type. Clicks play a sound and are forwarded to the ship, resource effects
 * are spawned at this object, and the resource button is shown with a sprite looked up from the
 * resource type name.
 */
using UnityEngine;
using UnityEngine.UI;

using DarkTonic.MasterAudio;
public class FlyerCargoPopupController : MonoBehaviour 
{
	public Button m_buttonResource;		//< inspector
	[SerializeField] private Image m_resourceImage;
	
	[SerializeField]
	private EnabledDisabledGraphic m_enableDisableButtonBackground;
	
	private bool m_cameraSet = false;
	public ResourceCollectorShip m_resourceCollectorShip;

    private void Start()
    {
        setCamera();
    }

    public void Update()
	{
		// Start can run before the playfield camera exists, so setCamera is retried every frame
		// until a canvas and camera are both found.
		if(!m_cameraSet)
		{
			setCamera();
		}

		if(m_enableDisableButtonBackground != null && m_resourceCollectorShip)
		{
			bool isFlyingResourceNeeded = false;

			// A resource type not listed here leaves the background in its "not needed" state.
			switch(m_resourceCollectorShip.m_resourceType)
			{
				case eResourceType.Carbon:		isFlyingResourceNeeded = PrefabSingleton<Player>.instance.m_playerProfile.carbon < PrefabSingleton<Player>.instance.m_carbonMaxStorage;		break;
				case eResourceType.Iridium:		isFlyingResourceNeeded = PrefabSingleton<Player>.instance.m_playerProfile.iridium < PrefabSingleton<Player>.instance.m_iridiumMaxStorage;	break;
				case eResourceType.Uranium:		isFlyingResourceNeeded = PrefabSingleton<Player>.instance.m_playerProfile.uranium < PrefabSingleton<Player>.instance.m_uraniumMaxStorage;	break;
				// Quanta has no storage cap, so its button is always shown as needed.
				case eResourceType.Quanta:		isFlyingResourceNeeded = true;	/*no maximum*/													break;
			}

			m_enableDisableButtonBackground.changeGraphic(isFlyingResourceNeeded);
		}
	}

	private void setCamera()
	{
		Canvas canvas = GetComponentInChildren<Canvas>();
		Camera cam = BasicSingleton<PlayfieldCameraController>.instance.getCamera();

		// A missing canvas or camera clears the flag, which makes Update try again next frame.
		if(canvas != null && cam != null)
		{
			canvas.worldCamera = cam;
			m_cameraSet = true;
		}
		else
		{
			m_cameraSet = false;
		}
	}

   /** Callback of the resource button */
	public void onClickResourceButton()
	{
		MasterAudio.PlaySoundAndForget("GUI/Homebase/Resource tap");
		if (m_resourceCollectorShip)
		{
			m_resourceCollectorShip.onResourceButtonClicked();
		}
	}

	public void showResourceEffect( int resourceAmount)
	{
		if (m_resourceCollectorShip)
		{
			CollectResourceSpawner.spawnCollectResource(m_resourceCollectorShip.m_resourceType,gameObject, resourceAmount, false);
		}
    }

    public void showResourceButton(bool show)
	{
		if(m_buttonResource == null || m_resourceCollectorShip == null)
		{
			return;
		}	//don't proceed
		
		// The sprite is only replaced when showing, so hiding keeps the last sprite; the lookup
		// key is the enum name in lower case, e.g. Iridium becomes "iridium".
		if(show && m_resourceImage != null)
		{
			eResourceType rescType = m_resourceCollectorShip.m_resourceType;
			string rescName = rescType.ToString().ToLower();
			m_resourceImage.sprite = Singleton<GameData>.instance.getSprite(rescName, -1, eSpriteSize.Big);
		}
		
		m_buttonResource.gameObject.SetActive(show);
	}
}
