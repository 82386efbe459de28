using DarkTonic.MasterAudio;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

/**
 * Helpers shared by the game's scripts: sounds, prefab class names, races and ranks, localized texts, animators.
 */
public static class CWUtil {

	const string kDisplayNameTermPrefix = "Names/";
	const string kRankingNameTermPrefix = "Rankings/";
	const string kRankSpritePrefix = "rank_";
	const string kCloneSuffix = "(Clone)";

	// null when there is no such sound group
	public static PlaySoundResult playSoundGroup(string soundGroup, float delay = 0f, Transform follow = null) {
		if (!MasterAudio.SoundGroupExists(soundGroup)) {
			return null;
		}
		if (follow != null) {
			return MasterAudio.PlaySound3DFollowTransform(soundGroup, follow, 1f, null, delay);
		}
		return MasterAudio.PlaySound(soundGroup, 1f, null, delay);
	}

	public static string getDisplayName(string typeName) {
		string translation = LocalizationManager.GetTermTranslation(kDisplayNameTermPrefix + typeName);
		return string.IsNullOrEmpty(translation) ? typeName : translation;
	}

	// "T_Barracks_3" and "T_Barracks_3(Clone)" -> "T_Barracks"
	public static string getPrefabBaseClassName(string prefabName) {
		string name = withoutClone(prefabName);
		int level = levelSeparator(name);
		return level < 0 ? name : name.Substring(0, level);
	}

	// "T_Barracks_3" -> 3; 0 when the name has no level
	public static int getPrefabLevel(string prefabName) {
		string name = withoutClone(prefabName);
		int level = levelSeparator(name);
		return level < 0 ? 0 : int.Parse(name.Substring(level + 1));
	}

	public static bool prefabclassHasLevel(string prefabName) {
		return levelSeparator(withoutClone(prefabName)) >= 0;
	}

	public static string getRaceName(int race) {
		return ((Player.eRaceType)race).ToString();
	}

	public static string getRankingName(int rank) {
		return LocalizationManager.GetTermTranslation(kRankingNameTermPrefix + rank);
	}

	// sprites "rank_<race>_<rank>", e.g. "rank_terran_3"
	public static Sprite getPlayerRankSprite(byte race, byte rank, eSpriteSize size = eSpriteSize.Small) {
		return Singleton<GameData>.instance.getSprite(kRankSpritePrefix + getRaceName(race).ToLower(), rank, size);
	}

	// the UI shows its texts in capitals
	public static void changeCaseIfNeeded(this Text text) {
		if (!string.IsNullOrEmpty(text.text)) {
			text.text = text.text.ToUpperInvariant();
		}
	}

	// the translation of the text's term, formatted with args
	public static void localizeTranslationFormat(this Text text, params object[] args) {
		text.text = string.Format(LocalizationManager.GetTermTranslation(termOf(text)), args);
	}

	// the translation of the text's term formatted with args, e.g. "Units/{0}/Name"
	public static void localizeTermFormat(Text text, params object[] args) {
		text.text = LocalizationManager.GetTermTranslation(string.Format(termOf(text), args));
	}

	public static void localizeWithPostfix(Text text) {
		text.text = LocalizationManager.GetTermTranslation(termOf(text));
	}

	// false when there is no animator to play them
	public static bool setResetAnimationTriggersIfExist(Animator animator, string[] setTriggers, string[] resetTriggers) {
		if (animator == null) {
			return false;
		}
		foreach (string trigger in resetTriggers) {
			animator.ResetTrigger(trigger);
		}
		foreach (string trigger in setTriggers) {
			animator.SetTrigger(trigger);
		}
		return true;
	}

	public static void resetAnimatorTriggers(Animator animator) {
		foreach (AnimatorControllerParameter parameter in animator.parameters) {
			if (parameter.type == AnimatorControllerParameterType.Trigger) {
				animator.ResetTrigger(parameter.name);
			}
		}
	}

	public static void swap<T>(ref T a, ref T b) {
		T temp = a;
		a = b;
		b = temp;
	}

	// the term of the text's Localize component; a text without one holds its term itself
	static string termOf(Text text) {
		Localize localize = text.GetComponent<Localize>();
		return localize != null ? localize.Term : text.text;
	}

	static string withoutClone(string prefabName) {
		int clone = prefabName.IndexOf(kCloneSuffix);
		return clone < 0 ? prefabName : prefabName.Substring(0, clone);
	}

	// index of the '_' before a trailing level number, or -1
	static int levelSeparator(string name) {
		int separator = name.LastIndexOf('_');
		if (separator < 0 || separator == name.Length - 1) {
			return -1;
		}
		for (int i = separator + 1; i < name.Length; i++) {
			if (!char.IsDigit(name[i])) {
				return -1;
			}
		}
		return separator;
	}
}
