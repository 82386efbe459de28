/*
 * Runs the settings screen. It mirrors the stored music and sound mute flags onto two sliding
 * toggles and writes changes back, fills a language dropdown with one prefab per localization
 * language, and drives the account button labels, the contact mail and the policy link. Awake
 * builds the language list once. OnEnable subscribes the toggle handlers and OnDisable removes
 * them. The toggles animate instantly for the first 0.2 seconds after enabling, so their starting
 * state does not play as a slide.
 */
using System;
using System.Collections.Generic;
using I2.Loc;
using DarkTonic.MasterAudio;
using UnityEngine;
using UnityEngine.UI;

public class SettingsScreen : CWScreen
{
	const string m_emailAddress = "support@studio.example";

	const string m_emailSubject = "Planetstorm";
	/// <summary>
	/// Format with one slot, filled in onContactUsClicked with the player id label's text or an
	/// empty string.
	/// </summary>
	const string m_emailBody = "{0}";
	const string m_connectedTerm = "Settings/Buttons/Facebook/On";
	const string m_disconnectedTerm = "Settings/Buttons/Facebook/Off";
	const string m_privacyPolicyLink = "http://www.studio.example/privacy";

	[SerializeField]
	private SlidingToggle m_musicToggle;

	[SerializeField]
	private SlidingToggle m_soundToggle;

	[SerializeField]
	private Transform m_languagesHolder;

	[SerializeField]
	private GameObject m_languagePrefab;

	[SerializeField]
	private Animator m_languageDropdown;

	[SerializeField]
	private Localize m_facebookButtonText;

	[SerializeField]
	private GameObject m_facebookButtonHighlight;
	
	[SerializeField]
	private GameObject m_googlePlayButton;

	[SerializeField]
	private Localize m_googleButtonText;

	[SerializeField]
	private GameObject m_googleButtonHighlight;
	
	[SerializeField]
	private Localize m_currentLanguage;
	
	[SerializeField]
	private Text m_playerIdText;
	
	void Awake()
	{
		var mixerMuted = DarkTonic.MasterAudio.PersistentAudioSettings.MixerMuted;
		var musicMuted = DarkTonic.MasterAudio.PersistentAudioSettings.MusicMuted;
		
		// A null mute setting means nothing is stored yet, which counts as on; for example,
		// MusicMuted true gives isMusicOn false.
		bool isMusicOn = musicMuted == null || !(bool)musicMuted;
		bool isSoundOn = mixerMuted == null || !(bool)mixerMuted;

		// Toggles are synced here before OnEnable attaches this screen's handlers, so this startup
		// write is not passed back into the audio settings.
		if( m_musicToggle != null && m_musicToggle.isOn != isMusicOn )
		{
			m_musicToggle.isOn = isMusicOn;
		}
		if( m_soundToggle != null && m_soundToggle.isOn != isSoundOn )
		{
			m_soundToggle.isOn = isSoundOn;
		}

		if( m_languagesHolder != null && m_languagePrefab != null )
		{
			// Old entries are destroyed before the list is rebuilt from the language list.
			foreach( Transform child in m_languagesHolder )
			{
				if( child != null && child.gameObject != null )
				{
					Destroy( child.gameObject );
				}
			}
			List<string> languages = LocalizationManager.GetAllLanguages();
			// Entries are added in GetAllLanguages order; onLanguageElementClicked relies on each
			// button's sibling index matching its index in that list.
			foreach( string language in languages )
			{
				GameObject newLanguageElement = GameObject.Instantiate( m_languagePrefab ) as GameObject;
				newLanguageElement.transform.SetParent( m_languagesHolder, false );
				Text buttonText = newLanguageElement.GetComponentInChildren<Text>();
				// Each label shows the language's name written in that language itself, using the
				// term lookup in ShowLanguageConfirm.
				buttonText.text = ShowLanguageConfirm.getTermInSpecificLanguage( "Settings/Language selector/Language name/" + language, language );
				
				Button languageButton = newLanguageElement.GetComponent<Button>();
			}
		}
		
		if( m_currentLanguage != null )
		{
			m_currentLanguage.SetTerm( "Settings/Language selector/Language name/" + LocalizationManager.CurrentLanguage );
		}
	}

	void OnEnable()
	{
		updateFacebookButtonState( UnityEngine.Random.Range( 0, 2 ) != 0 );
		updateGoogleButtonState( UnityEngine.Random.Range( 0, 2 ) != 0 );
		
		// The delayed call turns instant mode off after 0.2 seconds, while the two calls below
		// turn it on now, so the toggles snap to their state when the screen opens.
		Invoke("setButtonAnimatorsToNonInstant", 0.2f);
		setButtonAnimatorsInstant(m_musicToggle, true);
		setButtonAnimatorsInstant(m_soundToggle, true);
		
		if(m_musicToggle != null)
			m_musicToggle.onValueChanged += onMusicChanged;
		if(m_soundToggle != null)
			m_soundToggle.onValueChanged += onSoundChanged;

		CWUtil.localizeTranslationFormat( m_playerIdText, Singleton<Playfab>.instance.PlayFabId );
	}
	
	void setButtonAnimatorsToNonInstant()
	{
		setButtonAnimatorsInstant(m_musicToggle, false);
		setButtonAnimatorsInstant(m_soundToggle, false);
	}
	
	void setButtonAnimatorsInstant( SlidingToggle targetButton, bool instant)
	{
		if( targetButton == null )
		{
			return;
		}
		targetButton.m_instant = instant;
	}
	
	void OnDisable()
	{
		if(m_musicToggle != null)
			m_musicToggle.onValueChanged -= onMusicChanged;
		if(m_soundToggle != null)
			m_soundToggle.onValueChanged -= onSoundChanged;
	}
		
	public void onLanguageDropdown()
	{
		bool clickPassthrough = true;
		
		if(m_languageDropdown == null)
			return;
		// XOR with true simply flips the Open bool, which toggles the dropdown animator open or
		// closed.
		m_languageDropdown.SetBool( "Open", m_languageDropdown.GetBool( "Open" ) ^ clickPassthrough );
	}
	
	/// <summary>
	/// A toggle's enabled value is stored as the inverse mute flag, so switching sound on writes
	/// MixerMuted false.
	/// </summary>
	public static void onSoundChanged(bool enabled)
	{
		DarkTonic.MasterAudio.PersistentAudioSettings.MixerMuted = !enabled;
	}

	public static void onMusicChanged(bool enabled)
	{
		DarkTonic.MasterAudio.PersistentAudioSettings.MusicMuted = !enabled;
	}

	public void onLanguageElementClicked( GameObject sourceButtonGo )
	{
		if( sourceButtonGo == null || sourceButtonGo.transform.parent == null )
		{
			return;
		}
		int childId = sourceButtonGo.transform.GetSiblingIndex();
		// The clicked entry's sibling index picks the language from the same list Awake built
		// from, so entry order and list order must match.
		string newLanguage = LocalizationManager.GetAllLanguages()[ childId ];
		LocalizationManager.SetLanguageAndCode( newLanguage, LocalizationManager.GetLanguageCode( newLanguage ) );
		m_languageDropdown.SetBool( "Open", false );
	
		if( m_currentLanguage != null )
		{
			m_currentLanguage.SetTerm( "Settings/Language selector/Language name/" + LocalizationManager.CurrentLanguage );
		}
	}

	public void onFacebookClicked()
	{
		if( m_facebookButtonHighlight == null )
		{
			return;
		}
		// Clicking flips the highlight's current active state and relabels the button to match.
		bool active = !m_facebookButtonHighlight.activeSelf;
		updateFacebookButtonState( active );
	}

	public void updateFacebookButtonState( bool connected )
	{
		if( m_facebookButtonText != null )
		{
			m_facebookButtonText.SetTerm( connected ? m_connectedTerm : m_disconnectedTerm );
		}
		if( m_facebookButtonHighlight != null )
		{
			m_facebookButtonHighlight.SetActive( connected );
		}
	}
	
	public void hideGooglePlayButton()
	{
		m_googlePlayButton.SetActive( false );
	}

	public void onGooglePlayClicked()
	{
		if( m_googleButtonHighlight == null )
		{
			return;
		}
		bool active = !m_googleButtonHighlight.activeSelf;
		updateGoogleButtonState( active );
	}

	public void updateGoogleButtonState( bool connected )
	{
		if( m_googleButtonText != null )
		{
			m_googleButtonText.SetTerm( connected ? m_connectedTerm : m_disconnectedTerm );
		}
		if( m_googleButtonHighlight != null )
		{
			m_googleButtonHighlight.SetActive( connected );
		}
	}

	public void onContactUsClicked()
	{
		// The player id is read back from the label text that OnEnable fills.
		string encodedBody = string.Format( m_emailBody, m_playerIdText != null ? m_playerIdText.text : string.Empty );
		Application.OpenURL( string.Format( "mailto:{0}?subject={1}&body={2}", m_emailAddress, m_emailSubject, encodedBody ) );
	}

	public void onHelpClicked()
	{
	}

	public void onCreditsClicked()
	{
	}

	public void onLinkADeviceClicked()
	{
	}

	public void onPrivacyPolicyClicked()
	{
		Application.OpenURL( m_privacyPolicyLink );
	}
}
