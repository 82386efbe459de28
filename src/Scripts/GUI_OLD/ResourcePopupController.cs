using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;

[ExecuteInEditMode]
public class ResourcePopupController : MonoBehaviour
{
	public enum PopupType
	{
		None,
		Iridium,
		Carbon,
		Uranium,
		PlayerXP,
		Rank
	}

	[Header("Common")]
	[SerializeField]
	private RectTransform popupCanvas;

	[SerializeField]
	private Animator m_canvasAnimator;
	
	[Header("Resource")]
	[SerializeField]
	private PopupType m_popupType = PopupType.None;

	[Header("Smart Popups")]
	[SerializeField]
	private UnityEngine.UI.Text[] m_textsToFill;
	
	[Header("Self-placed popups")]
	[SerializeField]
	private bool m_followConstantly;
	[SerializeField]
	private RectTransform m_rectTransformToFollow;
	
	//depending on which is placed on the screen side the popup is pulled out
	[SerializeField]
	private RectTransform[] m_followTransformSizeAware;
	
	//arrows' direction depends on screen bounds
	[SerializeField]
	private RectTransform[] m_centeredArrows;
	[SerializeField]
	private RectTransform[] m_corneredArrows;

	private eResourceType popupToResource( PopupType type )
	{
		switch( type )
		{
			case PopupType.Carbon:
				return eResourceType.Carbon;
			
			case PopupType.Iridium:
				return eResourceType.Iridium;
			
			case PopupType.Uranium:
				return eResourceType.Uranium;
			
			default:
				return eResourceType.None;
		}
	}

	public void followNew3DTransform( Transform new3DTarget, Camera camera, bool forceScreenBounds )
	{
		if( new3DTarget == null || m_rectTransformToFollow == null || camera == null )
		{
			return;
		}
		followNew3DTransform( new3DTarget.position, camera, forceScreenBounds );
	}
	
	public void followNew3DTransform( Vector3 new3DTarget, Camera camera, bool forceScreenBounds )
	{
		if( m_rectTransformToFollow == null || camera == null )
		{
			return;
		}
		Vector3 viewportPoint = camera.WorldToViewportPoint( new3DTarget );
		if( forceScreenBounds )
		{
			viewportPoint.x = Mathf.Clamp01( viewportPoint.x );
			viewportPoint.y = Mathf.Clamp01( viewportPoint.y );
		}
		m_rectTransformToFollow.anchorMin = m_rectTransformToFollow.anchorMax = new Vector2( viewportPoint.x, viewportPoint.y );
		
		followScreenSpaceTransform();
	}

	void Update()
	{
		if( m_followConstantly )
		{
			followScreenSpaceTransform();
		}
	}
	
	private void followScreenSpaceTransform()
	{
		if( m_rectTransformToFollow == null )
		{
			return;
		}
		
		//at first assume that your widget will be above the 0.5 , 0.5 point
		bool upsideDown = false;
		
		//all the statement below are applied to current object
		RectTransform trans = transform as RectTransform;
		//so position is unreliable
		Vector3 oldLocalScale = trans.localScale;
		trans.localScale = Vector3.one;
		
		foreach( var widget in m_followTransformSizeAware )
		{
			if( widget == null || widget.gameObject.activeSelf == false )
			{
				continue;
			}
			widget.pivot = new Vector2( 0.5f, 0f );
			
			//move the widget to a normal position
			widget.anchoredPosition = new Vector2( widget.anchoredPosition.x, Mathf.Abs( widget.anchoredPosition.y ) );
			
			//check if it is outside of screen bounds above screen's Y size, and move to the bottom if it is
			upsideDown |= checkScreenBounds( widget, true, false, true, false, false );
			//if you work it needs to be rotaded
			if( upsideDown )
			{
				widget.anchoredPosition = new Vector2( widget.anchoredPosition.x, -widget.anchoredPosition.y );
			}
		}
		
		foreach( var widget in m_centeredArrows )
		{
			if( widget == null || widget.gameObject.activeSelf == false )
			{
				continue;
			}
			widget.pivot = new Vector2( 0.5f, 1f );
			checkScreenBounds( widget, true, false, false, false, false );
			Vector3 currentScale = widget.localScale;
			if( upsideDown == false )
			{
				currentScale.y = -currentScale.y;
			}
			widget.localScale = currentScale;
		}
		
		foreach( var widget in m_corneredArrows )
		{
			if( widget == null || widget.gameObject.activeSelf == false )
			{
				continue;
			}
			widget.pivot = new Vector2( 0.5f, 0 );
			checkScreenBounds( widget, false, false, false, true, false ); //anchored to screen bounds, not object bounds
			
			Vector3 currentScale = widget.localScale;
			if( upsideDown )
			{
				currentScale.y = -currentScale.y;
			}
			widget.localScale = currentScale;
		}
		
		trans.localScale = oldLocalScale;
	}
	
	// Checks whether or not the transform was outside of the screen edges, moves it back in and returns true
	// if it overflowed the top of the screen and its Y pivot had to be changed, false otherwise
	private bool checkScreenBounds( RectTransform tr, bool setXAnchorMaxOnOverflow, bool setYAnchorMaxOnOverflow, bool setYPivotOnlyMaxOnOverflow, bool mirrorXOnOverflow, bool mirrorYOnOverflow )
	{
		bool needToChangeYScale = false;
		
		tr.anchorMin = m_rectTransformToFollow.anchorMin;
		Vector2 localMinAnchor = tr.anchorMin;
		tr.anchorMax = m_rectTransformToFollow.anchorMax;
		Vector2 localMaxAnchor = tr.anchorMax;
		Vector2 localPivot = tr.pivot;
		
		( transform as RectTransform ).pivot = Vector2.Lerp( localMinAnchor, localMaxAnchor, 0.5f );
		
		Canvas.ForceUpdateCanvases();
		//I assume we don't know tr's width and height
		//I assume corners will be clockwise from the bottom left, as per the spec
		Vector3[] corners = new Vector3[4];
		tr.GetWorldCorners( corners );
		
		//let's see if at least 1 corner of the object is off the edge of the screen
		bool leftOverflow = corners.Any( corner => corner.x < -0.01f );
		bool rightOverflow = corners.Any( corner => corner.x > Screen.width + 0.01f );
		bool bottomOverflow = corners.Any( corner => corner.y < -0.01f );
		bool topOverflow = corners.Any( corner => corner.y > Screen.height + 0.01f );
		
		if( setXAnchorMaxOnOverflow )
		{
			if( leftOverflow )
			{
				localMinAnchor.x = 0;
				localMaxAnchor.x = 1;
				localPivot.x = 0;
			}
			else if( rightOverflow )
			{
				localMinAnchor.x = 0;
				localMaxAnchor.x = 1;
				localPivot.x = 1;
			}
		}
		
		if( setYAnchorMaxOnOverflow || setYPivotOnlyMaxOnOverflow )
		{
			if( bottomOverflow )
			{
				if( setYAnchorMaxOnOverflow )
				{
					localMinAnchor.y = 0;
					localMaxAnchor.y = 1;
				}
				localPivot.y = 0;
			}
			else if( topOverflow )
			{
				if( setYAnchorMaxOnOverflow )
				{
					localMinAnchor.y = 0;
					localMaxAnchor.y = 1;
				}
				localPivot.y = 1;
				needToChangeYScale = true;
			}
		}
		
		tr.anchorMin = localMinAnchor;
		tr.anchorMax = localMaxAnchor;
		tr.pivot = localPivot;
			
		//we need to mirror through scale in order to not mess existing and custom anchors
		Vector3 localScaleDif = Vector3.one;
		if( mirrorXOnOverflow && rightOverflow )
		{
			localScaleDif.x = -localScaleDif.x;
		}
		if( mirrorYOnOverflow && topOverflow )
		{
			localScaleDif.y = -localScaleDif.y;
		}
		tr.localScale = localScaleDif;
		
		return needToChangeYScale;
	}
	
	public void showPopup()
	{
		if( popupCanvas != null )
		{
			popupCanvas.gameObject.SetActive( true );
		}
		if( m_canvasAnimator != null )
		{
			m_canvasAnimator.SetTrigger( "Show" );
		}
	}
	
	public bool isFollowedVisible()
	{
		return m_rectTransformToFollow.anchorMax.x > 0.01f && m_rectTransformToFollow.anchorMax.x < 0.99f
			&& m_rectTransformToFollow.anchorMax.y > 0.01f && m_rectTransformToFollow.anchorMax.y < 0.99f ;
	}
	
	public List<Vector3> getWorldCorners( bool forceUpdateCanvases )
	{
		List<Vector3> result = new List<Vector3>();
		List<RectTransform> widgets = new List<RectTransform>();
		
		if(forceUpdateCanvases)
			Canvas.ForceUpdateCanvases();

		widgets.AddRange(m_followTransformSizeAware);
		widgets.AddRange(m_centeredArrows);
		widgets.AddRange(m_corneredArrows);
		widgets = widgets.Where(x => x != null && x.gameObject.activeSelf && x.sizeDelta.x != 0 && x.sizeDelta.y != 0).ToList();
		Vector3[] corners = new Vector3[4];
		foreach(var widget in widgets)
		{
			widget.GetWorldCorners( corners );
			result.AddRange(corners);
		}
		return result;
	}
}
