using UnityEngine;

// Camera shake: an offset and a rotation that fade out over the shake's duration; the camera adds them to its pose.
public class Shaker : MonoBehaviour
{
	public enum PresetType
	{
		Explosion
	}

	// per preset: position amount, rotation amount (degrees), seconds
	static readonly Vector3[] kPresets = { new Vector3(0.3f, 1.0f, 0.5f) };

	float m_positionAmount;
	float m_rotationAmount;
	float m_duration;
	float m_timeLeft;

	public Vector3 shakedPosition { get; private set; }
	public Vector3 shakedRotation { get; private set; }

	// additive: adds to the shake still running instead of replacing it
	public void startShake(PresetType preset, bool additive)
	{
		Vector3 p = kPresets[(int)preset];
		float keep = additive && m_timeLeft > 0 ? 1.0f : 0.0f;
		startShake(p.x + keep * m_positionAmount, p.y + keep * m_rotationAmount, Mathf.Max(p.z, keep * m_timeLeft));
	}

	public void startShake(float positionAmount, float rotationAmount, float duration)
	{
		m_positionAmount = positionAmount;
		m_rotationAmount = rotationAmount;
		m_duration = m_timeLeft = duration;
	}

	void Update()
	{
		m_timeLeft = Mathf.Max(0.0f, m_timeLeft - Time.deltaTime);
		float strength = m_duration > 0 ? m_timeLeft / m_duration : 0.0f;
		if (strength <= 0)
		{
			shakedPosition = shakedRotation = Vector3.zero;
			return;
		}
		shakedPosition = randomVector() * (m_positionAmount * strength);
		shakedRotation = randomVector() * (m_rotationAmount * strength);
	}

	static Vector3 randomVector()
	{
		return new Vector3(Random.Range(-1.0f, 1.0f), Random.Range(-1.0f, 1.0f), Random.Range(-1.0f, 1.0f));
	}
}
