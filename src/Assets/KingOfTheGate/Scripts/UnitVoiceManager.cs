/*
 * Plays unit voice lines as MasterAudio sound groups, throttled by one shared flag: each accepted
 * play clears it and schedules enableVoice to set it again after the minimum gap plus that play's
 * delay.
 */
using DarkTonic.MasterAudio;
using UnityEngine;

[PrefabAttribute("managers/UnitVoiceManager", true)]
public class UnitVoiceManager :  PrefabSingleton<UnitVoiceManager> {
	private bool m_isVoiceEnabled=true;
	public float m_minTimeBetweenVoices=2f;


	public void reset(){
		m_isVoiceEnabled=true;
	}

	public bool hasVoice(Unit u,string voice) {
		// Tries the plain group name first, then the same name with "/voice" appended.
		var soundType = u.typeName + voice;
		bool ret = MasterAudio.SoundGroupExists(soundType);
		if (ret)
			return true;
		soundType = soundType + "/voice";
		ret = MasterAudio.SoundGroupExists(soundType);
		if (ret)
			return true;

		return false;
	}

	private void enableVoice() {
		m_isVoiceEnabled = true;
	}


	public void playVoice(Unit u, string voice, float delay=0f) {
		// Calls made while the flag is down are dropped, not queued.
		if( !m_isVoiceEnabled || u==null)
			return;

		m_isVoiceEnabled=false;
		// With the default gap of 2 and a delay of 1, voices are blocked for 3 seconds.
		Invoke("enableVoice",m_minTimeBetweenVoices+delay);
		CWUtil.playSoundGroup(u.typeName + voice, delay, u.transform);
	}
	
	public void playVoice(string voice, float delay=0f) {
		if( !m_isVoiceEnabled || string.IsNullOrEmpty(voice))
			return;

		m_isVoiceEnabled=false;
		Invoke("enableVoice",m_minTimeBetweenVoices+delay);
		CWUtil.playSoundGroup(voice, delay, null);
	}
}
