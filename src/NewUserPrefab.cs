/*
 * Inspector-set settings for account creation: the home scene for each race, starting resources,
 * the initial extra-medal pool and an optional fixed player id.
 */
using UnityEngine;
using System;

[PrefabAttribute("managers/CWNewUser", true, "Controllers")]
[Serializable]
public class NewUserPrefab : PrefabSingleton<NewUserPrefab> 
{
    public UnityEngine.Object TerranScene;
    public UnityEngine.Object AlterianScene;
    public int StartingIridium;
    public int StartingCarbon;
    public int StartingQuanta;

    public static readonly float ExtraMedalGainlowestChance = 0.05f; // lowest %
    public static readonly float ExtraMedalGainHighestChance = 0.5f; // highest %
    public static readonly int ExtraMedalGainInitialPoolSize = 200; // medals

    /// <summary>
    /// Any value above zero makes setup use this id instead of allocating one.
    /// </summary>
    public UInt32 forceUserId = 0;
}
