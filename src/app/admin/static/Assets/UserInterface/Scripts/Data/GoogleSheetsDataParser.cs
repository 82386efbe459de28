/*
 * Converts sheet rows into game configuration structures, where each row is a LitJson object keyed
 * by column header. Each static method handles one sheet: it either fills a collection the caller
 * passes in or builds a new array or dictionary and returns it through an out parameter. A numeric
 * cell that fails TryParse becomes zero, because TryParse writes its default on failure. Per-level
 * data lives in columns named Level1, Level2 and so on, read up to GOOGLESHEETS_MAX_LEVELS.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using LitJson;

public class GoogleSheetsDataParser : GameDataParser
{
  /// <summary>
  /// Caps three things: the LevelN columns read, the rows in the first part of the loot sheet, and
  /// the achievement rows parsed.
  /// </summary>
  public const int GOOGLESHEETS_MAX_LEVELS = 20;

  /// <summary>
  /// Groups rows into sections. A row whose Type is "*" opens a section named by its Name cell, and
  /// each later row with a Name becomes a stat whose values are its Level cells in order. A section
  /// already in nestedDict is reused, so stats from earlier calls survive and only same-named stats
  /// are replaced. Returns true only if at least one header row was seen. Example: rows {Type:*,
  /// Name:Tank} and {Name:HP, Level1:100, Level2:150} give nestedDict["Tank"]["HP"] = [100, 150].
  /// </summary>
  public static bool parseUnitOrBuilding(JsonData[] json, Dictionary<string, Dictionary<string, List<SheetElement>>> nestedDict)
  {
    bool isNew = false;
    if (json == null || nestedDict == null)
    {
      return isNew;
    }
    Dictionary<string, List<SheetElement>> lowestList = new Dictionary<string, List<SheetElement>>();
    List<SheetElement> subList = new List<SheetElement>();

    string nestKey = string.Empty;
    string elementName = string.Empty;
    string SubListBaseName = "Level";
    for (var i = 0; i < json.Length; i++)
    {
      var type = string.Empty;

      if (json[i].Keys.Contains("Type"))
      {
        type = json[i]["Type"].ToString().ToLower();
      }
      if (type == "*")
      {
        // Stores the section being filled before switching to the new one. Stat rows that come
        // before the first header fill the initial dictionary, which is then dropped here because
        // nestKey is still empty.
        if (nestKey.Length > 0)
        {
          nestedDict[nestKey] = lowestList;
        }

        nestKey = json[i]["Name"].ToString(); // unit type is the name in google sheet
        // retrieve the existing stats or create a new one
        if (!string.IsNullOrEmpty(nestKey) && nestedDict.ContainsKey(nestKey))
        {
          lowestList = nestedDict[nestKey];
        }
        else
        {
          lowestList = new Dictionary<string, List<SheetElement>>();
        }
      }
      else if (json[i].Keys.Contains("Name"))
      {
        elementName = json[i]["Name"].ToString(); // unit stat name is the name in google sheet
        // overwrite the existing stat or create a new one
        if (lowestList.ContainsKey(elementName))
        {
          Debug.LogWarningFormat("GoogleSheetsData: Duplicate parameter {0}.{1}, will override", nestKey, elementName);
        }
        subList = new List<SheetElement>();
        // Missing level columns are skipped, not padded. A row with only Level1 and Level3 yields
        // two elements, so list positions then differ from level numbers.
        for (var j = 1; j <= GOOGLESHEETS_MAX_LEVELS; j++)
        {
          var sliceKey = SubListBaseName + j.ToString();
          if (json[i].Keys.Contains(sliceKey))
          {
            subList.Add(new SheetElement(json[i][sliceKey].ToString()));
          }
        }
        // A stat row with no level cells stores nothing, so an existing stat of that name keeps
        // its old values despite the duplicate warning.
        if (subList.Count != 0)
        {
          lowestList[elementName] = subList;
        }
      }
    }
    // The last section has no following header to trigger the store inside the loop, so it is
    // stored here.
    if (nestKey.Length > 0)
    {
      nestedDict[nestKey] = lowestList;
      isNew = true;
    }

    return isNew;
  }

  /// <summary>
  /// Maps each XPLevel to its minimum XP. Rows lacking either column, or failing to parse, are
  /// skipped. AttackCostIridium is optional and otherwise keeps the row's default. A later row with
  /// the same level replaces an earlier one, and the sorted dictionary keeps levels in key order.
  /// </summary>
  public static void parseXpLevels(JsonData[] json, SortedDictionary<int, XpLevelRow> result)
  {
    if (json == null || result == null)
    {
      return;
    }
    float xp;
    int xpLevel;
    for (int i = 0; i < json.Length; i++)
    {
      if (json[i].Keys.Contains("XP") && 
          json[i].Keys.Contains("XPLevel") &&
          float.TryParse(json[i]["XP"].ToString(), out xp) &&
          Int32.TryParse(json[i]["XPLevel"].ToString(), out xpLevel))
      {
        XpLevelRow row = new XpLevelRow();
        // Cells may hold fractional values; for example "1499.6" becomes 1500.
        row.m_minimumXp = Mathf.RoundToInt(xp);
        float attackCostIridium;
        if (json[i].Keys.Contains("AttackCostIridium") &&
          float.TryParse(json[i]["AttackCostIridium"].ToString(), out attackCostIridium))
        {
          row.m_attackCostIridium = Mathf.RoundToInt(attackCostIridium);
        }
        result[xpLevel] = row;
      }
    }
  }

  /// <summary>
  /// Builds one entry per row at the same index. A missing column throws, because the indexer is
  /// used without checking Keys, while an unparseable cell gives 0.
  /// </summary>
  public static void parseColonies(JsonData[] json, out GameData.ColonyInfo[] result)
  {
    result = null;
    if (json == null)
    {
      return;
    }
    result = new GameData.ColonyInfo[json.Length];
    int temp;
    for (var i = 0; i < json.Length; i++)
    {
      Int32.TryParse(json[i]["FreedPlanets"].ToString(), out temp);
      result[i].FreedPlanets = (uint)temp;
      Int32.TryParse(json[i]["ShipCapacity"].ToString(), out temp);
      result[i].ShipCapacity = (uint)temp;
      Int32.TryParse(json[i]["ProductionPerHour"].ToString(), out temp);
      result[i].ProductionPerHour = (uint)temp;
    }
  }

  /// <summary>
  /// Rows 0 to 19 fill MaxLoot with iridium, carbon and uranium in columns 0, 1 and 2. Rows from
  /// index 20 onward fill Percentages at index i - 20, so row 22 writes Percentages[2, *].
  /// </summary>
  public static void parseLoot(JsonData[] json, out GameData.LootInfo result)
  {
    result = null;
    if (json == null)
    {
      return;
    }
    result = new GameData.LootInfo();

    // With 24 rows, MaxLoot gets 22 rows, of which only indices 0 to 19 are written here.
    result.MaxLoot = new float[(json.Length - 2), 3]; // preliminary resize, leaving wiggle room for the data extension in future level plans

    for (var i = 0; i < json.Length; i++)
    {
      if (i < GOOGLESHEETS_MAX_LEVELS) // first part in sheet
      {
        float.TryParse(json[i]["Max Iridium loot"].ToString(), out result.MaxLoot[i, 0]); // iridium
        float.TryParse(json[i]["Max Carbon loot"].ToString(), out result.MaxLoot[i, 1]); // carbon
        float.TryParse(json[i]["Max Uranium loot"].ToString(), out result.MaxLoot[i, 2]); // uranium
      }
      else // second part in sheet
      {
        // Invariant culture with AllowThousands means "1,000.5" reads as 1000.5 whatever the
        // device locale, unlike the first part, which parses with the current culture.
        float.TryParse(json[i]["Max Iridium loot"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result.Percentages[(i - GOOGLESHEETS_MAX_LEVELS), 0]);
        float.TryParse(json[i]["Max Carbon loot"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result.Percentages[(i - GOOGLESHEETS_MAX_LEVELS), 1]);
        float.TryParse(json[i]["Max Uranium loot"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result.Percentages[(i - GOOGLESHEETS_MAX_LEVELS), 2]);
      }
    }
  }

  /// <summary>
  /// Requires a TYPE column. DIALOG is split on '|' into the completion dialog lines.
  /// ENABLE_BUTTONS holds comma-separated entries of the form path:prefab. FLAGS is a
  /// comma-separated list.
  /// </summary>
  public static void parseStoryline(JsonData[] json, out GameData.StoryInfo[] result)
  {
    result = null;
    if (json == null)
    {
      return;
    }
    result = new GameData.StoryInfo[json.Length];
    for (var i = 0; i < json.Length; i++)
    {
      var dialogWhenCompletedList = json[i].Keys.Contains("DIALOG") ? 
        new List<string>(json[i]["DIALOG"].ToString().Split('|')) : null;
      // Splitting an empty cell yields one empty string, which is turned into null so that "no
      // dialog" is always represented as null.
      if (dialogWhenCompletedList != null && dialogWhenCompletedList.Count == 1 && string.IsNullOrEmpty(dialogWhenCompletedList[0]))
      {
        dialogWhenCompletedList = null;
      }
      result[i] = new GameData.StoryInfo()
      {
        DialogWhenCompleted = (dialogWhenCompletedList == null) ? null : dialogWhenCompletedList.ToArray(),
        StoryType = json[i]["TYPE"].ToString()
      };
      var enabledObjsSplit = json[i].Keys.Contains("ENABLE_BUTTONS") ? json[i]["ENABLE_BUTTONS"].ToString().Split(',') : null;
      if (enabledObjsSplit != null)
      {
        // Example: "Base/Build:Arrow,Menu" gives two entries: objName [Base, Build] with
        // highlightPrefab Arrow, and objName [Menu] with a null prefab.
        foreach(var split in enabledObjsSplit.Select(e=>e.Split(':')))
        {
          result[i].EnabledButtons.Add(new GameData.StoryInfo.EnabledObjs()
          {
             objName = split[0].Split('/'),
             highlightPrefab = split.Length > 1 ? split[1] : null
          });
        }
      }
      if (json[i].Keys.Contains("FLAGS"))
      {
        result[i].Flags = json[i]["FLAGS"].ToString().Split(',');
      }
    }
  }

  /// <summary>
  /// Parses the same way as the colony sheet, one entry per row. ResMultiplier is read with
  /// invariant culture, so its decimal point does not depend on the device locale.
  /// </summary>
  public static void parseRankings(JsonData[] json, out GameData.RankingInfo[] result)
  {
    result = null;
    if (json == null)
    {
      return;
    }
    result = new GameData.RankingInfo[json.Length];
    int temp;
    for (var i = 0; i < json.Length; i++)
    {
      Int32.TryParse(json[i]["Demotion"].ToString(), out temp);
      result[i].Demotion = (uint)temp;
      Int32.TryParse(json[i]["Medals"].ToString(), out temp);
      result[i].Medals = (uint)temp;
      Int32.TryParse(json[i]["PlayerLevel"].ToString(), out temp);
      result[i].PlayerLevel = (uint)temp;
      Int32.TryParse(json[i]["Reward"].ToString(), out temp);
      result[i].Reward = (uint)temp;
      float.TryParse(json[i]["ResMultiplier"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result[i].ResourceMultiplier);
    }
  }

  /// <summary>
  /// Keys each level by its MAP# cell. A later row with the same map id replaces an earlier one,
  /// and a row whose MAP# does not parse lands at key 0.
  /// </summary>
  public static void parseLevels(JsonData[] json, out Dictionary<int, GameData.LevelInfo> result)
  {
    result = null;
    if (json == null)
    {
      return;
    }

    result = new Dictionary<int, GameData.LevelInfo>();
    foreach (JsonData row in json)
    {
      GameData.LevelInfo info = new GameData.LevelInfo();
      Int32.TryParse(row["MAP#"].ToString(), out info.MapId);
      Int32.TryParse(row["Command center Level"].ToString(), out info.CCLevel);
      if (row.Keys.Contains("FAM LEVEL"))
      {
        Int32.TryParse(row["FAM LEVEL"].ToString(), out info.FamLevel);
      }
      if (row.Keys.Contains("FAMILY"))
      {
        info.Family = row["FAMILY"].ToString();
      }
      Int32.TryParse(row["Command center Level"].ToString(), out info.CCLevel);
      Int32.TryParse(row["Map rating"].ToString(), out info.Rating);
      var racestr = row["RACE"].ToString();
      // An empty RACE cell leaves Race at the struct's default. A name is matched
      // case-insensitively against Player.eRaceType and stored as its integer, and a name that
      // fails to parse stores -1.
      if (!string.IsNullOrEmpty(racestr))
      {
        try
        {
          // Enum.Parse also accepts numeric text, so a cell such as "2" yields 2 even without a
          // matching name.
          info.Race = (int)Enum.Parse(typeof(Player.eRaceType), racestr, true);
        }
        catch
        {
          info.Race = -1;
        }
      }
      result[info.MapId] = info;
    }
    //hard-coded default home/tutorial levels until we support more homes
    result[901] = new GameData.LevelInfo { MapId = 901, CCLevel = 1, FamLevel = 1, Race = 1, Family = "A", Rating = 1 };
    result[902] = new GameData.LevelInfo { MapId = 902, CCLevel = 1, FamLevel = 1, Race = 0, Family = "A", Rating = 1 };
  }

  /// <summary>
  /// Builds one entry per row at the same index, reading average resource amounts for each CC
  /// Level. A missing column throws, while an unparseable cell gives 0.
  /// </summary>
  public static void parseNpcLoot(JsonData[] json, out GameData.NPCLoot[] result)
  {
    result = null;
    if (json == null)
    {
      return;
    }
    result = new GameData.NPCLoot[json.Length];
    for (var i = 0; i < json.Length; i++)
    {
      Int32.TryParse(json[i]["CC Level"].ToString(), out result[i].CCLevel);
      Int32.TryParse(json[i]["Average Iridium"].ToString(), out result[i].Iridium);
      Int32.TryParse(json[i]["Average Carbon"].ToString(), out result[i].Carbon);
      Int32.TryParse(json[i]["Average Uranium"].ToString(), out result[i].Uranium);
    }
  }

  /// <summary>
  /// Unlike the other out-parameter parsers, returns an empty dictionary rather than null on null
  /// input. Entries are keyed by radar level, and later rows with the same level win.
  /// </summary>
  public static void parseInvasion(JsonData[] json, out Dictionary<int, GameData.InvasionInfo> result)
  {
    result = new Dictionary<int, GameData.InvasionInfo>();
    if (json == null)
    {
      return;
    }
    
    foreach (JsonData row in json)
    {
      GameData.InvasionInfo info = new GameData.InvasionInfo();
      Int32.TryParse(row["Radar Level"].ToString(), out info.RadarLevel);
      Int32.TryParse(row["Invasion Cap"].ToString(), out info.InvasionCap);
      result[info.RadarLevel] = info;
    }
  }

  /// <summary>
  /// Writes into the caller's array at the row index, for at most 20 rows. A row missing any
  /// required column is skipped and leaves its slot unchanged. The Id cell must name an
  /// eAchievements member with exact case; otherwise Enum.Parse throws and parsing stops.
  /// </summary>
  public static void parseAchievements(JsonData[] json, ref AchievementSettings[] target)
  {
    if (json == null)
    {
      return;
    }
    for (int i = 0; i < json.Length && i < GOOGLESHEETS_MAX_LEVELS; i++)
    {
      var j = json[i];
      if (!j.Keys.Contains("Id")
          || !j.Keys.Contains("Parameter Level 1")
          || !j.Keys.Contains("Parameter Level 2")
          || !j.Keys.Contains("Parameter Level 3")
          || !j.Keys.Contains("Quanta Reward Level 1")
          || !j.Keys.Contains("Quanta Reward Level 2")
          || !j.Keys.Contains("Quanta Reward Level 3")
        )
      {
        continue;
      }
      eAchievements id = (eAchievements)Enum.Parse(typeof(eAchievements), j["Id"].ToString()); // use the unique sheet id
      int value = 0;
      int reward = 0;
      string attackerUnitType = string.Empty;
      // Only indices 0 to 2 are filled below, each from that level's parameter, optional unit id
      // and reward.
      AchievementLevel[] levels = new AchievementLevel[AchievementController.MAX_ACHIEVEMENT_LEVEL];

      Int32.TryParse(j["Parameter Level 1"].ToString(), out value); // Level 1
      attackerUnitType = j.Keys.Contains("Parameter Level 1 ID") ? j["Parameter Level 1 ID"].ToString() : null;
      Int32.TryParse(j["Quanta Reward Level 1"].ToString(), out reward);
      // These two achievements get the defeat-opponent level type, which also receives the 1-based
      // level number.
      if (id == eAchievements.WarHammer || id == eAchievements.BlazeOfGlory)
      {
        levels[0] = new DefeatOpponentAchievementLevel(1, value, reward, attackerUnitType);
      }
      else
      {
        levels[0] = new AchievementLevel(value, reward, attackerUnitType);
      }

      Int32.TryParse(j["Parameter Level 2"].ToString(), out value); // Level 2
      attackerUnitType = j.Keys.Contains("Parameter Level 2 ID") ? j["Parameter Level 2 ID"].ToString() : null;
      Int32.TryParse(j["Quanta Reward Level 2"].ToString(), out reward);
      if (id == eAchievements.WarHammer || id == eAchievements.BlazeOfGlory)
      {
        levels[1] = new DefeatOpponentAchievementLevel(2, value, reward, attackerUnitType);
      }
      else
      {
        levels[1] = new AchievementLevel(value, reward, attackerUnitType);
      }

      Int32.TryParse(j["Parameter Level 3"].ToString(), out value); // Level 3
      attackerUnitType = j.Keys.Contains("Parameter Level 3 ID") ? j["Parameter Level 3 ID"].ToString() : null;
      Int32.TryParse(j["Quanta Reward Level 3"].ToString(), out reward);
      if (id == eAchievements.WarHammer || id == eAchievements.BlazeOfGlory)
      {
        levels[2] = new DefeatOpponentAchievementLevel(3, value, reward, attackerUnitType);
      }
      else
      {
        levels[2] = new AchievementLevel(value, reward, attackerUnitType);
      }

      target[i] = new AchievementSettings(id, levels);
    }
  }

  /// <summary>
  /// Stores each Key cell's raw Value text wrapped in a SheetElement. Rows lacking either column
  /// are skipped, and later duplicate keys replace earlier ones.
  /// </summary>
  public static void parseEconomy(JsonData[] json, Dictionary<string, SheetElement> result)
  {
    if (json == null || result == null)
    {
      return;
    }
    for (var i = 0; i < json.Length; i++)
    {
      if (json[i].Keys.Contains("Key") && json[i].Keys.Contains("Value"))
      {
        result[json[i]["Key"].ToString()] = new SheetElement(json[i]["Value"].ToString());
      }
    }
  }

  /// <summary>
  /// Maps each named row to its Level1 to Level20 amounts as integers. Rows with no level columns
  /// are not stored.
  /// </summary>
  public static void parseHqAmounts(JsonData[] json, Dictionary<string, List<int>> result)
  {
    if (json == null || result == null)
    {
      return;
    }

    for (var i = 0; i < json.Length; i++)
    {
      if (!json[i].Keys.Contains("Name")) continue;

      List<int> list = new List<int>();
      float fValue = 0.0f;
      
      int value = 0;

      for (var j = 1; j <= GOOGLESHEETS_MAX_LEVELS; j++)
      {
        var key = "Level" + j.ToString();

        if (json[i].Keys.Contains(key))
        {
          // Values are parsed as float and floored, so "2.9" gives 2 and "-0.5" gives -1. An
          // unparseable cell still adds 0 to the list.
          float.TryParse(json[i][key].ToString(), out fValue);
          value = Mathf.FloorToInt(fValue);
          list.Add(value);
        }
      }

      if(list.Count != 0)
      {
        result[json[i]["Name"].ToString()] = list;
      }

    }
  }

  /// <summary>
  /// Maps each Name to its build menu position. An order cell that fails to parse stores 0, and
  /// later rows with the same name win.
  /// </summary>
  public static void parseBuildMenuOrder(JsonData[] json, Dictionary<string, int> result)
  {
    if (json == null || result == null)
    {
      return;
    }

    for (var i = 0; i < json.Length; i++)
    {
      if (!json[i].Keys.Contains("Name") || !json[i].Keys.Contains("Build menu order")) continue;

      int value = 0;
      int.TryParse(json[i]["Build menu order"].ToString(), out value);
      result[json[i]["Name"].ToString()] = value;
    }
  }
}
