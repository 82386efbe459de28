/*
 * Holds the UI references for one attacking unit row.
 */
using UnityEngine;
using UnityEngine.UI;

public class AttackingUnitElement : MonoBehaviour
{
	public Image m_unitIcon;

	public Text m_amountText;

	public Text m_level;

	public Text m_deployedText;
}
