/*
 * Tutorial step that asks for a player name: opening clears and focuses the field, OK or
 * Return/keypad Enter stores a non-empty name on the profile, refreshes the player panel, hides
 * the dialog and advances the story.
 */
using UnityEngine;
using UnityEngine.UI;

public class TutorialNameInputDialog : CWScreen
{
	public InputField	 	m_nameField;
	public Button			m_okButton;

	void OnEnable()
	{
		m_nameField.text = string.Empty;
		validateName();
		m_nameField.Select();
	}

	void Update()
	{
		if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
		{
			onOkButtonClicked();
		}
	}
	
	public void onFieldValidate()
	{
		validateName();
	}

	public bool validateName()
	{
        // Also enables the OK button only while the field holds text.
        return m_okButton.interactable = m_nameField.text.Length > 0;
	}

	public void onOkButtonClicked()
	{
		if(validateName()){
			Player.instance.m_playerProfile.name = m_nameField.text;
			PlayerPanel.setRefresh();
			hide ();
			StoryController.StoryControllerCallables.ManualNextStory ();
		}
	}
}
