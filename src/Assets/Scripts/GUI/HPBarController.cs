using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class HPBarController : MonoBehaviour 
{
	[System.Serializable]
	public class ColorRange
	{
		[Range(0, 1)]
		public float minimumPercent;
		public Color color = Color.white;
	}

	public ColorRange[] colorRanges;		
	public Image fillImage;

	public float value = 1;
	[Space(1)]
	public float maxValue = 1;

	public bool useColorRanges = true;

	public void setValue(float newValue, float newMaxValue)
	{
		maxValue = newMaxValue;

		//clamp the value
		value = Mathf.Clamp(newValue, 0, maxValue);

		//dont continue if the image we have to set the values on is not set
		if(fillImage == null)
		{
			return;
		}

		//apply color range
		if(useColorRanges)
		{
			ColorRange applicableRange = null;
			for(int rangeIndex = 0; rangeIndex < colorRanges.Length; rangeIndex++)
			{
				//is the value higher than the current range's minimum value?
				if(value >= maxValue*colorRanges[rangeIndex].minimumPercent)
				{
					//set the as the new color that can be applied
					applicableRange = colorRanges[rangeIndex];
				}
				else
				{
					//value is not higher than this range's minimum - stop searching
					break;
				}
			}
			//apply the new color in case there is a difference
			if(applicableRange != null)
			{
				fillImage.color = applicableRange.color;
			}
		}

		//fill the bar according to the new value
		if(maxValue > 0)
		{
			fillImage.fillAmount = value/maxValue;
		}
	}
}
