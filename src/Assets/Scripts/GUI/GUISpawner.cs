using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Load the GUI.
/// </summary>
public class GUISpawner : MonoBehaviour
{
	void Awake()
	{
		//Load the UI Scene additively and remove the script
		SceneManager.LoadScene("uiscene", LoadSceneMode.Additive);
		Destroy(gameObject);//self destroy
	}
}
