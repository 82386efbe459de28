/*
 * Handles a language choice. A click forwards the entry to the settings screen.
 * prepareScreenAndShow stores a pending language in a static field, swaps to the confirmation
 * screen and renders its texts in that language, and languageConfirmed applies it.
 * getTermInSpecificLanguage reads a term's translation for any language without changing the
 * current one.
 */
using UnityEngine;

public class ShowLanguageConfirm : MonoBehaviour 
{
	public UnityEngine.UI.Text[ ] confirmWindowElements;
	
	/// <summary>
	/// An empty string means no language is pending; the field is static, so a confirmation
	/// instance can apply a choice stored by another instance.
	/// </summary>
	private static string newLanguage = "";

	public void onLanguageButtonClicked()
	{
		var settingsScreen = GUIController.instance.getScreenByType( ScreenType.settings ) as SettingsScreen;
		if( settingsScreen != null )
		{
			settingsScreen.onLanguageElementClicked( gameObject );
		}
	}
	
	public void prepareScreenAndShow( string newLanguage )
	{
		ShowLanguageConfirm.newLanguage = newLanguage;
		if( !I2.Loc.LocalizationManager.HasLanguage( ShowLanguageConfirm.newLanguage ) )
		{
			Debug.Log( "Language " + ShowLanguageConfirm.newLanguage + " does not exist" );
			ShowLanguageConfirm.newLanguage = "";
			return;
		}
		
		if( GUIController.instance != null )
		{
			GUIController.instance.hideScreen(ScreenType.settings);
			GUIController.instance.showScreen(ScreenType.languageConfirm); 
		}
		foreach ( UnityEngine.UI.Text text in confirmWindowElements )
		{
			if( text == null )
			{
				continue;
			}

			I2.Loc.Localize textLocalize = text.GetComponent< I2.Loc.Localize >( );
			if( textLocalize == null )
			{
				continue;
			}

			text.text = getTermInSpecificLanguage( textLocalize.Term, ShowLanguageConfirm.newLanguage );
		}
	}

	public void languageConfirmed()
	{
		if( ShowLanguageConfirm.newLanguage != "" )
		{
			I2.Loc.LocalizationManager.CurrentLanguage = ShowLanguageConfirm.newLanguage;
		}
		ShowLanguageConfirm.newLanguage = "";
	}
	
	public static string getTermInSpecificLanguage( string term, string language )
	{
		// Returns the translation from the first source that both has the language and defines the
		// term, or an empty string if no source does.
		foreach( I2.Loc.LanguageSource sourceTemp in I2.Loc.LocalizationManager.Sources )
		{
			int languageIndex = sourceTemp.GetLanguageIndex( language );
			if( languageIndex >= 0 )
			{
				I2.Loc.TermData Term = sourceTemp.GetTermData( term, false );
				if( Term != null )
				 {
					return Term.Languages[ languageIndex ];
				 }
			}
		}
		
		return ""; 
	}
}
