/*
 * Fills a build tab's layout group with one BuildElement per prefab base class for each enabled
 * category, then sorts them and updates a count badge. buildList first calls clear, which empties
 * the layout group but keeps or creates the pre- and post-content objects. It then asks CWFactory
 * for prefab classes of the resource type tied to each category and instantiates elements for the
 * classes that pass the filter. Finally getNumAvailableElements re-sorts the elements under the
 * layout group, pins the extra content to both ends and writes the available count to
 * m_elementsNotification.
 */
using UnityEngine;
using System.Collections.Generic;

public class BuildTab : MonoBehaviour {
	public eBuildCategory[]	m_categories;
	public Transform		m_layoutGroup;
	public GameObject		m_elementPrefab;
	public GameObject		m_preContentPrefab;
	public GameObject		m_postContentPrefab;
	public ButtonNotification m_elementsNotification;
	public BuildScreen 		m_owner;
	
	private Animator 						m_animator;
	/// <summary>
	/// Holds only elements whose create succeeded; it is emptied by clear and reordered by
	/// getNumAvailableElements.
	/// </summary>
	private List<BuildElement> 				m_elements = new List<BuildElement>( );
	
	private void Awake( ){
		m_animator	= GetComponent<Animator>( );
	}
	
	public void buildList( ){
		clear( );
		if( m_elementPrefab == null ) return;
		
		List<string> prefabsToAdd = new List<string>( );
		if (m_categories == null)
			return;
		
		foreach( var cat in m_categories ){
			// A null m_owner lets every listed category through; otherwise the owner decides per
			// category.
			if( m_owner == null || m_owner.isCategoryEnabled( cat ) ){
				var filterByUserData = true;
				var allPrefabsWithClasses =  new List <string>();
				string resType = null;
				// Maps each category to a CWFactory resource type; Economy and Support both read
				// "Buildings" and are told apart by the user-data filter below, and a category
				// with no case leaves resType null and adds nothing.
				switch( cat ){
				case eBuildCategory.Defense:		resType = "Turrets"; 		break;
				case eBuildCategory.Economy: 		resType = "Buildings"; 	break;
				case eBuildCategory.Infantry: 
				case eBuildCategory.Mechanized:		
				case eBuildCategory.Hero:			resType = "Units"; 		break;
				case eBuildCategory.Mine:			resType = "Mines"; 		break;
				case eBuildCategory.Weaponry:		filterByUserData = false;	resType = "Weaponries";	break;
				case eBuildCategory.Support:		resType = "Buildings"; 	break;
				}
				if (resType != null)
					allPrefabsWithClasses = Singleton<CWFactory>.instance.getPrefabClassesByType(resType);
				// Collects base class names, so several prefab variants of one base class produce
				// a single element.
				var usedClasses  = new HashSet<string>();
				foreach( var prefabWithClass in allPrefabsWithClasses ){
					if (filterByUserData)
					{
						var assetElem = Singleton<CWFactory>.instance.getAssetElem(prefabWithClass);
						if (assetElem == null)
							continue;
						var prefabBaseClass = CWUtil.getPrefabBaseClassName(prefabWithClass);
						if (usedClasses.Contains(prefabBaseClass))
							continue;
						// Keeps a prefab only when its user data divided by 100 equals the
						// category's integer value, e.g. user data 305 matches the category whose
						// value is 3; -1 marks prefabs with no category.
						if ( assetElem.m_userData != -1 && assetElem.m_userData / 100 == (int)cat)
						{
							usedClasses.Add(prefabBaseClass);
						}
					}
					else
					{
						// Weaponry skips the user-data check and adds every prefab class of its
						// type.
						usedClasses.Add(CWUtil.getPrefabBaseClassName(prefabWithClass));
					}
				}
				prefabsToAdd.AddRange(usedClasses);
			}
		}
		GameObject go = null;
		foreach( var prefab in prefabsToAdd ){
			// One instance is reused until an element's create succeeds, so failed entries do not
			// leave extra objects; a leftover unused instance is destroyed after the loop.
			if( go == null ) go = (GameObject)Instantiate( m_elementPrefab );
			var element = go.GetComponent<BuildElement>( ); if( element == null ) return;
			element.m_owner = m_owner;
			if( element.create( prefab ) ){ m_elements.Add( element ); go = null; }
		}
		if( go != null ) Destroy( go );
		
		getNumAvailableElements(false);
	}
	
	public void hide( ){
		if( m_animator ) m_animator.SetTrigger( "hide" );
		else gameObject.SetActive( false );
	}
	
	public void show( ){
		if( m_animator ) m_animator.SetTrigger( "show" );
		else gameObject.SetActive( true );
	}
	
	public void clear( ){
		if( m_layoutGroup == null ) return;
		m_elements.Clear();
		var preContent  = false;
		var postContent = false;
		for( int i=0; i < m_layoutGroup.childCount; ++i ){
			var obj = m_layoutGroup.GetChild( i ).gameObject;
			// These two fields point at the live instances after the first clear, so later calls
			// recognize them and leave them in place.
			if( obj == m_preContentPrefab ){ preContent = true; continue; }
			if( obj == m_postContentPrefab ){ postContent = true; continue; }
			Destroy( obj );
		}
		if( !preContent && m_preContentPrefab != null ){
			// The field is overwritten with the new instance, so later comparisons and sibling
			// moves work on the object placed in the layout group.
			m_preContentPrefab = (GameObject)Instantiate( m_preContentPrefab );
			m_preContentPrefab.transform.SetParent( m_layoutGroup, false );
		}
		if( !postContent && m_postContentPrefab != null ){
			m_postContentPrefab = (GameObject)Instantiate( m_postContentPrefab );
			m_postContentPrefab.transform.SetParent( m_layoutGroup, false );
		}
	}

	public bool hasCategory( eBuildCategory requiredCategory ) {
		foreach( eBuildCategory elem in m_categories ) {
			if( elem == requiredCategory ) {
				return true;
			}
		}
		return false;
	}
	
	public int getNumAllElements( ){
		return m_elements.Count;
	}
	
	/// <summary>
	/// Counts elements whose isAvailable is true, optionally recalculating each first, and also
	/// reorders them on screen as a side effect.
	/// </summary>
	public int getNumAvailableElements(bool recalculate){
		int num = 0;
		foreach (var elem in m_elements) {
			if( elem == null) continue;
			if( recalculate ) elem.recalculate();
			if( elem.isAvailable() ) ++num;
		}
		// Detaching and then re-adding each element in sorted order works because SetParent
		// appends the child as the last sibling, so the hierarchy order ends up matching the
		// sorted list.
		for( int i=0; i < m_elements.Count; ++i ){
			m_elements[i].transform.SetParent( null, false );
		}
		if (m_owner.isCategoryTroop())
		{
			m_elements.Sort( BuildElement.troopCompare);
		}
		else
		{
			m_elements.Sort( BuildElement.compare );
		}
		for( int i=0; i < m_elements.Count; ++i ){
			m_elements[i].transform.SetParent( m_layoutGroup, false );
		}
		// The sorted elements were appended after the extra content, so it is moved back to the
		// first and last positions.
		if( m_preContentPrefab ) m_preContentPrefab.transform.SetAsFirstSibling( );
		if( m_postContentPrefab ) m_postContentPrefab.transform.SetAsLastSibling( ); 
		if ( m_elementsNotification ) m_elementsNotification.setValue( num );
		return num;
	}
}
