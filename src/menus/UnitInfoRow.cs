/*
 * Builds one row of a unit info panel by cloning the shared staticPrefab under a parent and
 * filling its label, icon, value text and "+addendum" text. The int overload turns numbers into
 * strings and then sets the current and next sliders; the string overload does the cloning and
 * text setup. staticPrefab must be assigned before any call, or no row is made and null is
 * returned. Both overloads hide the non-slider value and addendum texts and write into the
 * slider-layout texts instead.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class UnitInfoRow : MonoBehaviour
{
	const string m_termPrefix = "Home Base/Unit Info/";
	
	public Image m_image;

	public Text m_descriptionText;

	public Text	m_valueTextNonSlider;
	public Text m_addendumTextNonSlider;

    [Space(10)]
	public GameObject	m_sliderHolder;

	public Slider	   m_currentSlider;
    public Slider	  m_nextSlider;

    [Space(10)]
	public GameObject m_valuesHolderWhenSlider;
	public Text m_valueTextWhenSlider;
	public Text m_addendumTextWhenSlider;
	
    [Space(10)]
	public Color m_validColor = Color.white;
	public Color m_invalidColor = Color.red;

	public static GameObject staticPrefab    = null;
	
    public static void create(Transform parent)
    {
		// The nulls resolve to the string overload, giving a row whose label, icon, value,
		// addendum and sliders are all hidden.
		create (parent, null, null, null, null, null);
    }

    public static UnitInfoRow create(Transform parent, string descriptionTermPostfix, string spriteName, int value, int addendum = 0, int? maxValue = null, bool isValid = true, string forcedValueString = null)
	{
        // Zero becomes an empty string and so hides its text: value 12 with addendum 3 shows "12"
        // and "+3", value 0 shows nothing.
        UnitInfoRow unitInfoRow = create(parent, descriptionTermPostfix, spriteName, value == 0 ? string.Empty : value.ToString(), addendum == 0 ? string.Empty : "+" + addendum.ToString(), maxValue, isValid, forcedValueString);

        // With max 20, value 12 and addendum 3, the current slider shows 12 of 20 and the next
        // slider 15 of 20.
        if (unitInfoRow != null && maxValue != null && maxValue != 0)
        {
            unitInfoRow.m_currentSlider.maxValue = (float)(int)maxValue;
            unitInfoRow.m_currentSlider.value = value;
            unitInfoRow.m_nextSlider.maxValue = (float)(int)maxValue;
            unitInfoRow.m_nextSlider.value = value + addendum;
        }

        return unitInfoRow;
	}
	
	public static UnitInfoRow create(Transform parent, string descriptionTermPostfix, string spriteName, string value, string addendum = null, int? maxValue = null, bool isValid = true, string forcedValueString = null)
    {
		if(staticPrefab == null || parent == null)
			return null;
		
		GameObject holder    = GameObject.Instantiate(staticPrefab);
		holder.transform.SetParent(parent, false);
		
		UnitInfoRow unitInfoRow = holder.GetComponent<UnitInfoRow>();
		
		if(unitInfoRow){
			// Sliders appear only when a max is given and the prefab has both slider references.
			bool hasSliders = maxValue != null && unitInfoRow.m_currentSlider != null && unitInfoRow.m_nextSlider != null;
			
			if(unitInfoRow.m_descriptionText){
				// The label is hidden when the postfix is empty, even though the prefix alone is
				// still looked up.
				unitInfoRow.m_descriptionText.text = LocalizationManager.GetTermTranslation(m_termPrefix + descriptionTermPostfix);
                unitInfoRow.m_descriptionText.gameObject.SetActive(!string.IsNullOrEmpty(descriptionTermPostfix));
            }
			
			if(unitInfoRow.m_image){
				if(string.IsNullOrEmpty(spriteName)){
					unitInfoRow.m_image.gameObject.SetActive(false);
				}else{
					unitInfoRow.m_image.sprite = Singleton<GameData>.instance.getSprite(spriteName, -1, eSpriteSize.Small);
					unitInfoRow.m_image.gameObject.SetActive(true);
				}
			}
			
			if(unitInfoRow.m_valueTextNonSlider){
				unitInfoRow.m_valueTextNonSlider.gameObject.SetActive(false);
			}
			// A non-empty forcedValueString replaces the numeric value text.
			unitInfoRow.setValueText(unitInfoRow.m_valueTextWhenSlider, string.IsNullOrEmpty(forcedValueString) ? value : forcedValueString, isValid);
			
			if(unitInfoRow.m_addendumTextNonSlider){
				unitInfoRow.m_addendumTextNonSlider.gameObject.SetActive(false);
			}
			
			if(unitInfoRow.m_addendumTextWhenSlider){
				unitInfoRow.m_addendumTextWhenSlider.text = addendum;
                unitInfoRow.m_addendumTextWhenSlider.gameObject.SetActive(!string.IsNullOrEmpty(addendum));
			}
			
			if(unitInfoRow.m_sliderHolder){
				unitInfoRow.m_sliderHolder.gameObject.SetActive(hasSliders);
			}
			
			if (unitInfoRow.m_valuesHolderWhenSlider)
			{
				unitInfoRow.m_valuesHolderWhenSlider.gameObject.SetActive(true);
			}
		}
		
		return unitInfoRow;
	}
	
	private void setValueText(Text text, string value, bool isValid)
	{
		if(text){
            // A value such as "TERM:Speed" is translated through "Home Base/Unit Info/Speed"; a
            // bare "TERM:" is shown as it is.
            if (!string.IsNullOrEmpty(value) && value.StartsWith("TERM:") && value.Length > 5)
			{
				value = LocalizationManager.GetTermTranslation(m_termPrefix + value.Substring(5));
			}
			text.text = value;
            // An empty translation or value hides the text.
            text.gameObject.SetActive(!string.IsNullOrEmpty(value));
		}
	}
}
