using UnityEngine;

// A scripted effect (traces, beams) that StateFX plays: it can loop and be stretched to a length.
public class DemoFXBase : MonoBehaviour
{
    public bool m_looped = false;
    public float m_length = 1.0f;

    public bool isLooped()
    {
        return m_looped;
    }

    public void setLength(float length)
    {
        m_length = length;
    }
}
