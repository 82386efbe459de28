using UnityEngine;

// A troop set up by hand (debug demo troops, tutorial battles) instead of loaded from the player's landing pads.
[System.Serializable]
public class DemoTroop
{
    public GameObject m_unitPrefab;
    public int m_forcedUnitCount;
    public int m_level = 1;
    public int m_emulatedLandingPadLevel = 1;
    public StoryController.AutoDeployParams m_autoDeployTutorial;
}
