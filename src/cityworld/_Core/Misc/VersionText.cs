using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;



/// <summary>
/// Displays the version of the app by reading a file called Version saved in the Resources folder. 
/// It needs to be in the Resources folder or it won't be included with the build.
/// </summary>
public class VersionText : MonoBehaviour
{
	/// <summary>
	/// On Start, get the Text component and set it to the value from the Version resource file.
	/// </summary>
	void Start()
	{
		Text textField = GetComponent<Text>();
		if (textField == null)
		{
			return;
		}

		var versionFile = Resources.Load<TextAsset>("Version");
		textField.text = versionFile != null ? versionFile.text : string.Empty;
	}
}
