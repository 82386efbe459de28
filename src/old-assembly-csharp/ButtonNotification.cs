using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Write to me from code like this:
///	ButtonNotification blah
///	blah.setValue(99);
/// </summary>
public class ButtonNotification : MonoBehaviour {
	public GameObject m_notificationBubble;
	public Text m_numberText;
	int m_value = 99;
	// Use this for initialization
	void Awake () {
		setValue(m_value);
	}
	
	public void setValue( int value ){
		m_value = value;
		if( m_notificationBubble ) m_notificationBubble.SetActive( value > 0 );
		if( m_numberText ) m_numberText.text = value.ToString();
	}
}
