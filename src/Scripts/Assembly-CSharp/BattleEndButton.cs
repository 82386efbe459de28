/*
 * Drives the end-battle button's look and clickability through State. The state field starts as
 * Invalid, which has no case, so it only changes what is recorded. A click acts only in Enabled:
 * it moves to DisabledConfirmed and then notifies PlayfieldPlayerController, so repeated clicks
 * trigger it once. Awake caches the Button and Image from this object, so setState needs Awake to
 * have run.
 */
using UnityEngine;
using UnityEngine.UI;

public class BattleEndButton : MonoBehaviour
{
	public enum State
	{
		Invalid = 0,
		Enabled = 1,
		Confirming = 2,
		DisabledConfirmed = 3
	}

	public Sprite normalSprite;

	public Sprite confirmSprite;

	public GameObject normalText;

	public GameObject confirmText;

	private State state;

	private Button button;

	private Image buttonImage;

	public void setState(State newState)
	{
		// In tutorial mode the button is hidden and the requested state is not stored.
		if (Singleton<StoryController>.instance.isInTutorialMode())
		{
			button.gameObject.SetActive(false);
			return;
		}
		button.gameObject.SetActive(true);
		// Calls with the current state reapply no visuals.
		if (newState == state)
		{
			return;
		}
		state = newState;
		switch (state)
		{
		case State.Enabled:
			button.enabled = true;
			buttonImage.sprite = normalSprite;
			normalText.SetActive(true);
			confirmText.SetActive(false);
			break;
		case State.Confirming:
			button.enabled = true;
			buttonImage.sprite = confirmSprite;
			normalText.SetActive(false);
			confirmText.SetActive(true);
			break;
		case State.DisabledConfirmed:
			button.enabled = false;
			buttonImage.sprite = normalSprite;
			normalText.SetActive(true);
			confirmText.SetActive(false);
			break;
		}
	}

	public void onEndBattleButtonClicked()
	{
		if (state == State.Enabled)
		{
			setState(State.DisabledConfirmed);
			BasicSingleton<PlayfieldPlayerController>.instance.onEndBattleClicked();
		}
	}

	private void Awake()
	{
		button = GetComponent<Button>();
		buttonImage = GetComponent<Image>();
	}
}
