/*
 * Data tests that check the shipped sheets and catalog through the game's loaders. They cover
 * factory-made buildings and units whose HP comes from the sheets at their level, building ids
 * that are MurMurHash3 hashes which map back to names, and decimal sheet values that parse the
 * same under a culture that writes decimals with a comma.
 */
using System.Globalization;
using UnityEngine;
using Xunit;

// The shipped sheets, catalog and placeholder prefabs, read by the game's own loaders.
public class DataTests : GameTest
{
    [Fact]
    public void FactoryCreatesBuildingsAndUnitsInitialisedFromTheSheets()
    {
        boot();
        frames(20);
        planetScene();

        // The cannon is created at level 2, so its HP must match the sheet's level 2 row.
        Building cannon = Singleton<CWFactory>.instance.create("T_Cannon", 2).GetComponent<Building>();
        Assert.Equal(2, cannon.m_level);
        Assert.Equal(Singleton<GameData>.instance.getParamFloat("T_Cannon", "HP", 2, 0), cannon.m_maxHP);
        Assert.True(cannon.m_maxHP > 0);

        Unit marine = Singleton<CWFactory>.instance.create("T_Space_marine_unit", 1).GetComponent<Unit>();
        Assert.True(marine.m_maxHP > 0);
        Assert.Equal(Singleton<GameData>.instance.getParamFloat("T_Space_marine_unit", "HP", 1, 0), marine.m_maxHP);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void BuildingIdsAreStableHashesOfTheirNames()
    {
        // initialize alone is enough to fill the id table; no boot is needed.
        Singleton<CWFactory>.instance.initialize();
        int id = Singleton<CWFactory>.instance.getBuildingPrefabID("T_Cannon_2");

        Assert.Equal(MurMurHash3.Hash("T_Cannon_2"), id);
        Assert.Equal("T_Cannon_2", Singleton<CWFactory>.instance.getBuildingPrefabName(id));
    }

    [Fact]
    public void DecimalSheetValuesReadTheSameOnADeviceWithACommaDecimalSeparator()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma. The finally block restores the culture so later
        // tests parse as before.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            boot();
            frames(20);

            Assert.Equal(161, Singleton<EconomyController>.instance.hoursToQuanta(16));
            // 1.05 must parse from the sheet as one point zero five even while de-DE is the
            // current culture.
            Assert.Equal(1.05f, Singleton<GameData>.instance.m_Rankings[1].ResourceMultiplier);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
