/*
 * Keeps a static map from bare file name to a path relative to the Unity data folder, plus helpers
 * to build, save, load and compare such maps. Init replaces the map with one deserialized by
 * BinaryFormatter from the "fileindex" TextAsset loaded through Resources. IndexDirectory fills
 * the map by scanning a data subfolder, and Save writes it back with BinaryFormatter under the
 * data path. The DictionaryEqual extensions compare two dictionaries by keys and values.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Runtime.Serialization.Formatters.Binary;

public static class FileIndexing {
    public static Dictionary<string, string> Files = new Dictionary<string, string>();

    public static void Init() {
        // Replaces the whole map, so any entries added before Init are discarded.
        Files = Load();
    }

    private static void IndexDirectory(string path, string pattern) {
        string[] files = Directory.GetFiles(Application.dataPath + "/" + path, pattern, SearchOption.AllDirectories);
        foreach (string file in files) {
            string f = file.Substring(file.IndexOf(path));
            f = f.Replace('\\', '/');
            int slash = f.LastIndexOf('/');
            // The key is the text after the last slash ("a.png"); Dictionary.Add throws on a
            // duplicate key, so two files with the same name anywhere under the folder stop the
            // scan.
            Files.Add(f.Substring(slash + 1), f);
        }
    }

    private static void Save() {
        string path = Application.dataPath + "/resources/fileindex.txt";

        BinaryFormatter bf = new BinaryFormatter();
        FileStream file = File.Create(path);

        bf.Serialize(file, Files);
        file.Close();
    }

    private static Dictionary<string, string> Load() {
        // The asset must exist and be a TextAsset; otherwise text is null and reading its bytes
        // throws.
        TextAsset text = Resources.Load("fileindex") as TextAsset;


        Stream s = new MemoryStream(text.bytes);
        BinaryFormatter bf = new BinaryFormatter();

        Dictionary<string, string> data = (Dictionary<string, string>)bf.Deserialize(s);
        return data;
    }


    public static bool DictionaryEqual<TKey, TValue>(
    this IDictionary<TKey, TValue> first,
    IDictionary<TKey, TValue> second) {
        return first.DictionaryEqual(second, null);
    }

    public static bool DictionaryEqual<TKey, TValue>(
        this IDictionary<TKey, TValue> first,
        IDictionary<TKey, TValue> second,
        IEqualityComparer<TValue> valueComparer) {
        // Reference equality covers the same instance and both being null.
        if (first == second) return true;
        if ((first == null) || (second == null)) return false;
        if (first.Count != second.Count) return false;

        // A null comparer falls back to the default equality for TValue.
        valueComparer = valueComparer ?? EqualityComparer<TValue>.Default;

        // With equal counts, finding every key of first in second with an equal value proves both
        // hold exactly the same pairs.
        foreach (KeyValuePair<TKey, TValue> kvp in first) {
            TValue secondValue;
            if (!second.TryGetValue(kvp.Key, out secondValue)) return false;
            if (!valueComparer.Equals(kvp.Value, secondValue)) return false;
        }
        return true;
    }
}
