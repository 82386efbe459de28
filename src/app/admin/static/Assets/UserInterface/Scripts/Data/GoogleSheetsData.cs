/*
 * Reads sheet data cached as JSON text assets in Unity Resources and hands it to
 * GoogleSheetsDataParser, which fills the game's data structures. Callers pick a loadLocalSheet
 * overload by the type of their target, and most overloads parse only when the sheet type matches
 * the one they expect. Every overload reads its JSON through loadJson. parseData instead takes
 * JSON that is already loaded and fills GameData.instance.m_unitsAndBuildings.
 */
using System.Collections.Generic;
using UnityEngine;
using LitJson;
using System;

[System.Serializable]
[Prefab("managers/CWGoogleSheetsData", true, "Controllers")]
public class GoogleSheetsData : Singleton<GoogleSheetsData>
{
  /// <summary>
  /// The sheetType argument is not consulted, so the JSON is always parsed as unit and building
  /// data, and the result stays false.
  /// </summary>
  public bool parseData(GameData.eSheetsType sheetType, JsonData[] json)
  {
    var isNew = false;

    GoogleSheetsDataParser.parseUnitOrBuilding(json, GameData.instance.m_unitsAndBuildings);

    return isNew;
  }

  /// <summary>
  /// The caller owns the target and it is filled in place, so any other sheet type leaves it
  /// untouched.
  /// </summary>
  public void loadLocalSheet(GameData.eSheetsType sheetType, SortedDictionary<int, XpLevelRow> target)
  {
    if (sheetType == GameData.eSheetsType.SHEETSTYPE_XP_LEVEL)
    {
      GoogleSheetsDataParser.parseXpLevels(loadJson(sheetType), target);
    }
  }

  /// <summary>
  /// C# requires an out parameter to be assigned on every path, so a mismatched sheet type hands
  /// back null rather than an earlier value.
  /// </summary>
  public void loadLocalSheet(GameData.eSheetsType sheetType, out GameData.RankingInfo[] target)
  {
    if (sheetType == GameData.eSheetsType.SHEETSTYPE_RANKINGS)
    {
      GoogleSheetsDataParser.parseRankings(loadJson(sheetType), out target);
    }
    else
    {
      target = null;
    }
  }
  public void loadLocalSheet(GameData.eSheetsType sheetType, out Dictionary<int, GameData.LevelInfo> target)
  {
    if (sheetType == GameData.eSheetsType.SHEETSTYPE_LEVELS)
    {
      GoogleSheetsDataParser.parseLevels(loadJson(sheetType), out target);
    }
    else
    {
      target = null;
    }
  }

  public void loadLocalSheet(GameData.eSheetsType sheetType, out GameData.NPCLoot[] target)
  {
    if (sheetType == GameData.eSheetsType.SHEETSTYPE_NPCLOOT)
    {
      GoogleSheetsDataParser.parseNpcLoot(loadJson(sheetType), out target);
    }
    else
    {
      target = null;
    }
  }

  public void loadLocalSheet(GameData.eSheetsType sheetType, out Dictionary<int, GameData.InvasionInfo> target)
  {
    if (sheetType == GameData.eSheetsType.SHEETSTYPE_INVASION)
    {
      GoogleSheetsDataParser.parseInvasion(loadJson(sheetType), out target);
    }
    else
    {
      target = null;
    }
  }

  public void loadLocalSheet(GameData.eSheetsType sheetType, out GameData.StoryInfo[] target)
  {
    // Storyline and story events sheets share the StoryInfo parse, but each is read from its own
    // cache file.
    if (sheetType == GameData.eSheetsType.SHEETSTYPE_STORYLINE || sheetType == GameData.eSheetsType.SHEETSTYPE_STORYEVENTS)
    {
      GoogleSheetsDataParser.parseStoryline(loadJson(sheetType), out target);
    }
    else
    {
      target = null;
    }
  }

  public void loadLocalSheet(GameData.eSheetsType sheetType, out GameData.ColonyInfo[] target)
  {
    if (sheetType == GameData.eSheetsType.SHEETSTYPE_COLONIES)
    {
      GoogleSheetsDataParser.parseColonies(loadJson(sheetType), out target);
    }
    else
    {
      target = null;
    }
  }

  public void loadLocalSheet(GameData.eSheetsType sheetType, out GameData.LootInfo target)
  {
    if (sheetType == GameData.eSheetsType.SHEETSTYPE_LOOT)
    {
      GoogleSheetsDataParser.parseLoot(loadJson(sheetType), out target);
    }
    else
    {
      target = null;
    }
  }

  public void loadLocalSheet(GameData.eSheetsType sheetType, Dictionary<string, SheetElement> target)
  {
    if (sheetType == GameData.eSheetsType.SHEETSTYPE_ECONOMY)
    {
      GoogleSheetsDataParser.parseEconomy(loadJson(sheetType), target);
    }
  }

  public void loadLocalSheet(GameData.eSheetsType sheetType, Dictionary<string, List<int>> target)
  {
    if (sheetType == GameData.eSheetsType.SHEETSTYPE_HQ_AMOUNTS)
    {
      GoogleSheetsDataParser.parseHqAmounts(loadJson(sheetType), target);
    }
  }

  public void loadLocalSheet(GameData.eSheetsType sheetType, Dictionary<string, int> target)
  {
    if (sheetType == GameData.eSheetsType.SHEETSTYPE_HQ_AMOUNTS)
    {
      GoogleSheetsDataParser.parseBuildMenuOrder(loadJson(sheetType), target);
    }
  }

  /// <summary>
  /// No sheet type check is made, so whatever sheet is named is parsed as unit and building data.
  /// </summary>
  public void loadLocalSheet(GameData.eSheetsType sheetType, Dictionary<string, Dictionary<string, List<SheetElement>>> target)
  {
    GoogleSheetsDataParser.parseUnitOrBuilding(loadJson(sheetType), target);
  }

  /// <summary>
  /// This passes the raw rows through and is null when loadJson fails.
  /// </summary>
  public void loadLocalSheet(GameData.eSheetsType sheetType, out JsonData[] target)
  {
    target = loadJson(sheetType);
  }
  /// <summary>
  /// Through ref, the parser can read the caller's existing array or replace it.
  /// </summary>
  public void loadLocalSheet(GameData.eSheetsType sheetType, ref AchievementSettings[] target)
  {
    GoogleSheetsDataParser.parseAchievements(loadJson(sheetType), ref target);
  }

  private JsonData[] loadJson(GameData.eSheetsType sheetType)
  {
    // For example, SHEETSTYPE_LOOT maps to "SheetCache/LOOT", a Resources path with no file
    // extension.
    var SheetCachePath = "SheetCache/" + sheetType.ToString().Replace("SHEETSTYPE_", string.Empty);

    try
    {
      // A missing asset makes Resources.Load return null, so reading .text throws and control
      // lands in the catch.
      var textAsset = Resources.Load<TextAsset>(SheetCachePath);
      return JsonMapper.ToObject<JsonData[]>(textAsset.text);
    }
    catch
    {
      Debug.LogErrorFormat("GoogleSheetsData: Error parsing {0}", SheetCachePath);
    }
    return null;
  }
}
