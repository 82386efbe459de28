// Stand-in for Unity's UnityEngine.PlayerPrefs (stubs/UnityEngine/Core): kept in PlayerPrefs.json under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (var pair in JObject.Parse(File.ReadAllText(FilePath)))
                        s_values[pair.Key] = pair.Value.Type == JTokenType.Integer ? (object)(int)pair.Value
                                           : pair.Value.Type == JTokenType.Float ? (object)(float)pair.Value : (string)pair.Value;
                return s_values;
            }
        }

        static T Get<T>(string key, T defaultValue) { return Values.TryGetValue(key, out var value) && value is T found ? found : defaultValue; }
        /// <summary>
        /// Each change is written to the file at once, while Unity keeps changes in memory until
        /// PlayerPrefs.Save or a normal quit.
        /// </summary>
        static void Set(string key, object value) { Values[key] = value; Write(); }

        public static int GetInt(string key, int defaultValue = 0) { return Get(key, defaultValue); }
        public static float GetFloat(string key, float defaultValue = 0f) { return Get(key, defaultValue); }
        public static string GetString(string key, string defaultValue = "") { return Get(key, defaultValue); }
        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value); }
        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { if (Values.Remove(key)) Write(); }
        static void Write() { Directory.CreateDirectory(Application.persistentDataPath); File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented)); }

        internal static void Reset() { s_values = null; }
    }
}
