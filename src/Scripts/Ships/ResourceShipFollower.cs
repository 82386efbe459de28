/*
 * Shows a resource popup for an idle collector ship of one resource type. Each frame it projects
 * the ship's popup anchor to the screen through ResourcePopupController, and by default shows it
 * only when that anchor is off screen.
 */
using UnityEngine;

public class ResourceShipFollower : MonoBehaviour {

	[SerializeField]
	private eResourceType m_resourceType;

	[SerializeField]
	private GameObject m_graphicsHolder;

	private ResourceCollectorShip m_resourceCollectorShip = null;
	private Transform m_follow3dObject = null;
	private ResourcePopupController m_resourcePopupController;

	public bool m_showIfOffscreenOnly = true;

	// Use this for initialization
	void Awake () 
	{
		m_resourcePopupController = GetComponent<ResourcePopupController>();	
	}
	
	// Update is called once per frame
	void Update () 
	{
		if( m_follow3dObject == null )
		{
			// The ship is looked up by casting the resource type to an index; until the ship and
			// its anchor exist, the graphics stay hidden and the lookup repeats every frame.
			m_resourceCollectorShip = PrefabSingleton<HomeBaseController>.instance.m_collectorships[ (int)m_resourceType ];
			if( m_resourceCollectorShip == null || m_resourceCollectorShip.m_popupParent == null )
			{
				m_graphicsHolder.SetActive( false );
				return;
			}
			m_follow3dObject = m_resourceCollectorShip.m_popupParent.transform;
		}
		
		if( m_resourceCollectorShip.isIdle() == false )
		{
			m_graphicsHolder.SetActive( false );
			return;
		}
		
		m_graphicsHolder.SetActive( true );
		
		m_resourcePopupController.followNew3DTransform( m_follow3dObject, BasicSingleton<PlayfieldCameraController>.instance.m_camera, true );
		
		m_graphicsHolder.SetActive( m_showIfOffscreenOnly == false || ( m_resourcePopupController.isFollowedVisible() == false ) );
	}
}
