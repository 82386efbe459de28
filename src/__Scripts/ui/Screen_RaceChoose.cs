/*
 * Runs a tutorial screen where the player picks one of two races. Enabling the screen hides the
 * confirm dialog and clears the selection and both open descriptions. It then sizes the long
 * description texts according to how wide the screen is. A join button records a race, dims the
 * other side and fills the confirm dialog with localized text for that race. Confirming writes the
 * race to the player profile and schedules the story controller's race-chosen step, while
 * cancelling clears the selection. Animator parameters are set only in one helper, from the
 * private flags.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class RaceChooseScreen : CWScreen
{
	public	Animator		m_alterianDarkening;
	public	Animator		m_terranDarkening;
	public	Animator		m_alterianDescription;
	public	Animator		m_terranDescription;
	public	Text			m_confirmDescriptionText;
	public	Text			m_confirmButtonText;
	public	Text			m_alterianLongText;
	public	Text			m_terranLongText;
	public	Text			m_alterianReadMoreText;
	public	Text			m_terranReadMoreText;
	public	Button		m_JoinTerrans;
	public	Button		m_JoinAlterians;
	// Multilanguag text size adjust

	public	int		m_minimumTextSizeAt4_3	= 13;
	public	int		m_maximumTextSizeAt16_9	= 16;
	public	float	m_lineSpacingAt4_3		= 0.9f;
	public	float	m_lineSpacingAt16_9		= 0.8f;
	
	private	bool	m_alterianIsDark	= false;
	private	bool	m_terranIsDark		= false;
	private	bool	m_alterianIsOpen	= false;
	private	bool	m_terranIsOpen		= false;
	private	bool	m_raceChosen		= false;
	
	/// <summary>
	/// LAST stands for no selection, which leaves both races undimmed.
	/// </summary>
	private Player.eRaceType	m_selectedRace = Player.eRaceType.LAST;
	
	void Start()
	{
		// We do Read More manually, because T and P types need to be inverted.
		// B Types get switch properly, but P ones don't.
		
		m_alterianReadMoreText.text = I2.Loc.LocalizationManager.GetTermTranslation( "Tutorial/Buttons/Read more" );
		m_terranReadMoreText.text = I2.Loc.LocalizationManager.GetTermTranslation( "Tutorial/Buttons/Read more" );
	}

	/// <summary>
	/// The chosen flag is not reset here, so a confirmed choice keeps blocking the join buttons.
	/// </summary>
	void OnEnable()
	{
		if( GUIController.instance )
		{
			GUIController.instance.hideScreen( ScreenType.tutorialRaceConfirmDialog );
		}

		m_selectedRace		= Player.eRaceType.LAST;
		m_alterianIsOpen	= false;
		m_terranIsOpen		= false;

		updateAnimators();

		// Forces the layout to update so the rect size read below reflects the current screen.
		Canvas.ForceUpdateCanvases();

		var canvasScaler = GetComponent<CanvasScaler>();
		var rect = transform as RectTransform;
		if (canvasScaler && rect)
		{
			var scalerSize = canvasScaler.referenceResolution;
			var aspectAt4_3 = scalerSize.x / scalerSize.y;

			var screenSize = rect.sizeDelta;
			var currentScreenAspect = screenSize.x / screenSize.y;
			var aspectAt16_9 = 16f / 9f;

			// The reference resolution's aspect is the low end and 16:9 the high end, so a 4:3
			// reference on a 4:3 screen gives a = 0, font 13 and spacing 0.9. A 16:9 screen gives
			// a = 1, font 16 and spacing 0.8. Clamping keeps wider or narrower screens at these
			// end values.
			var a = Mathf.InverseLerp(aspectAt4_3, aspectAt16_9, currentScreenAspect);
			a = Mathf.Clamp01(a);

			var fontSize = Mathf.Lerp(m_minimumTextSizeAt4_3, m_maximumTextSizeAt16_9, a);
			var spacing = Mathf.Lerp(m_lineSpacingAt4_3, m_lineSpacingAt16_9, a);
			if (m_alterianLongText)
			{
				m_alterianLongText.fontSize = Mathf.RoundToInt(fontSize);
				m_alterianLongText.lineSpacing = spacing;
			}
			if (m_terranLongText)
			{
				m_terranLongText.fontSize = Mathf.RoundToInt(fontSize);
				m_terranLongText.lineSpacing = spacing;
			}
		}
	}
	
	public void toggleAlterianDescription()
	{
		const bool isAlterian = true;

		// XOR with true flips the flag on each press.
		m_alterianIsOpen ^= isAlterian;

		if( m_alterianIsOpen )
		{
			m_alterianReadMoreText.text = I2.Loc.LocalizationManager.GetTermTranslation( "Tutorial/Buttons/Read less" );
		}
		else
		{
			m_alterianReadMoreText.text = I2.Loc.LocalizationManager.GetTermTranslation( "Tutorial/Buttons/Read more" );
		}
		updateAnimators();
	}

	public void toggleTerranDescription()
	{
		const bool isTerran = true;

		m_terranIsOpen ^= isTerran;
		
		if( m_terranIsOpen )
		{
			m_terranReadMoreText.text = I2.Loc.LocalizationManager.GetTermTranslation( "Tutorial/Buttons/Read less" );
		}
		else
		{
			m_terranReadMoreText.text = I2.Loc.LocalizationManager.GetTermTranslation( "Tutorial/Buttons/Read more" );
		}
		updateAnimators();
	}
	
	private void updateAnimators()
	{
		// Only the race that was not selected darkens, and with no selection neither does.
		m_alterianIsDark = m_selectedRace != Player.eRaceType.LAST && m_selectedRace != Player.eRaceType.Alterian;
		m_terranIsDark	 = m_selectedRace != Player.eRaceType.LAST && m_selectedRace != Player.eRaceType.Terran;
		
		m_alterianDarkening.SetBool( "Dark", (m_alterianIsDark)	);
		m_terranDarkening.SetBool( "Dark", (m_terranIsDark)		);
		m_alterianDescription.SetBool( "Open", (m_alterianIsOpen)		);
		m_terranDescription.SetBool( "Open", (m_terranIsOpen)		);
	}
	
	public void onJoinAlteriansButton()
	{
		m_selectedRace = Player.eRaceType.Alterian;
		onJoinRaceButton();
	}
	
	public void onJoinTerransButton()
	{
		m_selectedRace = Player.eRaceType.Terran;
		onJoinRaceButton();
	}
	
	private void onJoinRaceButton()
	{
		// After a confirmation, further join presses do nothing.
		if( m_raceChosen )
		{
			return;
		}
		
		updateAnimators();

		if( m_selectedRace == Player.eRaceType.LAST )
		{
			onRaceCanceledButton();
		}
		
		GUIController.instance.showScreen( ScreenType.tutorialRaceConfirmDialog );

		// The race enum's name is the argument formatted into the localized dialog text and button
		// label.
		CWUtil.localizeTranslationFormat( m_confirmDescriptionText, m_selectedRace.ToString() );
		CWUtil.localizeTermFormat( m_confirmButtonText, m_selectedRace.ToString() );
		CWUtil.changeCaseIfNeeded(m_confirmButtonText);
	}
	
	public void onRaceConfirmedButton()
	{
		if( m_JoinTerrans != null )
		{
			m_JoinTerrans.enabled = false;
		}
		if( m_JoinAlterians != null )
		{
			m_JoinAlterians.enabled = false;
		}
		
		// Set before leaving so that any later join press is ignored.
		m_raceChosen = true;

		GUIController.instance.hideScreen( ScreenType.tutorialRaceConfirmDialog );

		if( PrefabSingleton<Player>.instance.m_playerProfile != null )
		{
			// The profile stores the race as a byte cast from the enum.
			PrefabSingleton<Player>.instance.m_playerProfile.race = (byte)m_selectedRace;
		}

		// The story controller's callback goes through the scheduler with zero delay rather than
		// being called directly.
		Singleton<Scheduler>.instance.DelayAction(
			Singleton<StoryController>.instance.onRaceChosen,
			0
		);
	}

	public void onRaceCanceledButton()
	{
		// Resetting to LAST undims both races once the animators update.
		m_selectedRace = Player.eRaceType.LAST;
		updateAnimators();
		GUIController.instance.hideScreen( ScreenType.tutorialRaceConfirmDialog );
	}
}
