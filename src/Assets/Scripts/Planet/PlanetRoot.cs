/*
 * Looks up the PlayfieldRoot child once in Awake and caches its Buildings, Units and
 * PlayfieldPrefab children for read-only access by other code.
 */
using UnityEngine;

public class PlanetRoot : CWScene<PlanetRoot>
{
	private Transform			m_buildingsNode		= null;
	private Transform			m_unitsNode			= null;
	private Transform			m_playfieldNode		= null;
	public Transform			buildingsNode {get {return m_buildingsNode;}}
	public Transform			unitsNode {get {return m_unitsNode;}}
	public Transform			playfieldNode {get {return m_playfieldNode;}}

	public override void Awake()
	{
		base.Awake();
		// PlayfieldRoot must exist directly under this object, or the child lookups below
		// dereference null and throw.
		m_rootNode = transform.FindChild("PlayfieldRoot");
		m_buildingsNode = m_rootNode.FindChild("Buildings");
		m_unitsNode = m_rootNode.FindChild("Units");
		m_playfieldNode = m_rootNode.FindChild("PlayfieldPrefab");
	}
}
