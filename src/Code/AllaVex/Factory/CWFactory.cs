/*
 * Keeps a catalog that maps each prefab's class name, the last segment of its path under
 * Resources/Prefabs, to an AssetElem holding its relative path, an optional user-data number, a
 * MurMurHash3 of the name and a lazily loaded prefab. initialize fills the catalog from the
 * resource_catalog text asset. appendToCatalog adds entries by scanning prefab files on disk, and
 * writeCatalog saves entries in the line format readCatalog parses. Lookups go by class name (with
 * a "_1" or "_level" suffix as fallback), by hash, or by top-level folder. create instantiates the
 * resolved prefab and hands it a level of at least 1.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using UnityEngine;


public class CWFactory : Singleton<CWFactory>
{
    /// <summary>
    /// One catalog entry; m_className and m_hash are filled only by readCatalog, so entries added
    /// by appendToCatalog leave them at their defaults.
    /// </summary>
    public class AssetElem
    {
        public string m_assetPath;
        public string m_className;

        /// <summary>
        /// Stays -1 unless appendToCatalog reads it from the prefab's Killable or a catalog line
        /// supplies a second field.
        /// </summary>
        public int m_userData = -1;


        public int m_hash;
        public GameObject m_go;

        /// <summary>
        /// Returns the text before the first '/' of the asset path, so "Mines/Drill" gives "Mines";
        /// a path without '/' makes Substring throw.
        /// </summary>
        public string getClassType()
        {
            return m_assetPath.Substring(0, m_assetPath.IndexOf("/"));
        }
    }
    Dictionary<string, AssetElem> m_prefabCatalog = new Dictionary<string, AssetElem>();

    //prefabs paths without resource(s)/Prefabs/
    public Dictionary<string, AssetElem> catalog { get { return m_prefabCatalog; } }

    
    /// <summary>
    /// Recursively scans Resources/Prefabs/&lt;path&gt; for .prefab files, adds one entry per file
    /// and returns how many were found. Dictionary.Add throws on a class name already in the
    /// catalog, so scanning the same folder twice needs reset in between.
    /// </summary>
    public int appendToCatalog(string path, bool fillUserData)
    {
        List<string> newFiles = new List<string>();

        findAllFiles(Application.dataPath + "/resources/Prefabs/" + path, ref newFiles);

        foreach (string f in newFiles)
        {
            AssetElem elem = new AssetElem();
            // f starts with "Prefabs" plus a separator, so cutting 8 characters leaves the path
            // relative to the Prefabs folder, still with the platform separator.
            elem.m_assetPath = f.Substring("Prefabs/".Length);
            elem.m_go = null;

            int prefabNameStartPos = f.LastIndexOf(Path.DirectorySeparatorChar) + 1;

            string className = f.Substring(prefabNameStartPos, f.Length - prefabNameStartPos);

            if (fillUserData)
            {
                // Resources.Load expects '/' separators, so backslashes from a Windows path are
                // replaced before loading.
                var loaderPrefab = Resources.Load<GameObject>(f.Replace('\\','/'));
                if (loaderPrefab)
                {
                    var ko = loaderPrefab.GetComponent<Killable>();

                    if(ko)
                    {
                        //assign user data in format: category * 100 + building
                        elem.m_userData = (int)ko.m_buildCategory * 100;
                        // A Building with category 3 and special type 2 gives 302; other Killables
                        // keep only category * 100.
                        if (ko is Building)
                            elem.m_userData += (int)(ko as Building).m_specialBuildingType;
                    }
                }
            }

            m_prefabCatalog.Add(className, elem);
        }

        return newFiles.Count;
    }

    public void reset()
    {
        m_prefabCatalog.Clear();
    }

    /// <summary>
    /// Clearing first lets initialize run again, since readCatalog uses Add and would throw on
    /// class names already present.
    /// </summary>
    public void initialize()
    {
        reset();

        readCatalog();
    }

    void writeCatalog()
    {
        string catalog = string.Empty;

        foreach (var keyval in m_prefabCatalog)
        {
            // Each line is "assetPath|userData", split on '|' by readCatalog.
            catalog += string.Format("{0}|{1}\n", keyval.Value.m_assetPath, keyval.Value.m_userData.ToString());
        }

        // Separators become '/' so readCatalog and Resources.Load can use the stored paths on any
        // platform.
        catalog = catalog.Replace('\\', '/');

        System.IO.File.WriteAllText(Application.dataPath + "/resources/resource_catalog.txt", catalog);
    }

    void readCatalog()
    {
        // Loads the text written by writeCatalog; the asset must exist, since its text is read
        // with no null check.
        TextAsset catalog = (TextAsset)Resources.Load("resource_catalog", typeof(TextAsset));

        var newlines = catalog.text.Split('\n');
        foreach (var newline in newlines)
        {
            // Skips empty lines, including the one after the final newline.
            if (newline.Length > 1)
            {
                var elems = newline.Split('|');
                var wholePath = elems[0];
                // Searching the whole line gives the same index as searching wholePath when the
                // field after '|' is an integer as writeCatalog writes it; lines with no '/' are
                // skipped.
                var indexPos = newline.LastIndexOf("/");
                if (indexPos != -1)
                {
                    indexPos += 1;
                    var className = wholePath.Substring(indexPos, wholePath.Length - indexPos);
                    AssetElem file = new AssetElem();
                    file.m_go = null;
                    file.m_assetPath = wholePath;
                    file.m_className = className;
                    file.m_hash = MurMurHash3.Hash(className);

                    if (elems.Length > 1)
                    {
                        // A field that does not parse sets m_userData to 0 instead of keeping -1.
                        int.TryParse(elems[1], out file.m_userData);
                    }

                    // A class name appearing twice in the file makes Add throw.
                    m_prefabCatalog.Add(className, file);
                }
            }
        }
    }

    void findAllFiles(string path, ref List<string> filenames)
    {
        findAllFilesInDir(new DirectoryInfo(path), ref filenames);
    }

    void findAllFilesInDir(DirectoryInfo di, ref List<string> filenames)
    {
        var atuals = di.GetFiles("*.prefab");

        foreach (var a in atuals)
        {
            // Strips the 7-character ".prefab" extension and rebuilds the full path with the
            // platform separator.
            string name = di.FullName + Path.DirectorySeparatorChar + a.Name.Substring(0, a.Name.Length - 7);
            // Keeps the path from the first separator-prefixed "Prefabs" segment onward, so the
            // name starts with "Prefabs".
            int startIndex = name.IndexOf(Path.DirectorySeparatorChar + "Prefabs");
            startIndex += 1;

            name = name.Substring(startIndex, name.Length - startIndex);
            filenames.Add(name);
        }

        // Subfolders are visited after this folder's files, depth-first.
        var dis = di.GetDirectories();
        foreach (var d in dis)
        {
            findAllFilesInDir(d, ref filenames);
        }
    }

    GameObject loadPrefab(string path)
    {
        return Resources.Load<GameObject>(path);
    }

    public string getPrefabByMurMurHash(int mmhash)
    {
        // Hashes every key on each call, so cost grows with catalog size; the first match's
        // relative asset path is returned.
        foreach (var cat in m_prefabCatalog.Where((cat) => (MurMurHash3.Hash(cat.Key) == mmhash)))
        {
            return cat.Value.m_assetPath;
        }

        Debug.LogErrorFormat("Trying to get prefab by murmur {0} failed!", mmhash);
        return string.Empty;
    }

    public string getPrefabNameByMurMurHash(int mmhash)
    {
        // FirstOrDefault on key/value pairs yields a default pair whose Key is null, which the
        // null checks below test.
        string prefabName = m_prefabCatalog.Where(x => MurMurHash3.Hash(x.Key) == mmhash).FirstOrDefault().Key;

        // The second pass compares against the hash of each key's base class name as returned by
        // CWUtil.getPrefabBaseClassName.
        if (prefabName == null)
            prefabName = m_prefabCatalog.Where(x => MurMurHash3.Hash(CWUtil.getPrefabBaseClassName(x.Key)) == mmhash).FirstOrDefault().Key;

        if (prefabName == null)
        {
            Debug.LogErrorFormat("Trying to get prefab name by murmur {0} failed!", mmhash);
            return string.Empty;
        }

        return prefabName;
    }

    /// <summary>
    /// gets prefab by its class name
    /// </summary>
    /// <param name="prefabClass">class Name</param>
    public GameObject getPrefab(string prefabClass, int level = -1)
    {
        if (string.IsNullOrEmpty(prefabClass))
        {
            return null;
        }

        AssetElem elem = null;

        // An exact name always wins: "Tower" with level 2 tries "Tower" then "Tower_2", and with
        // no positive level tries "Tower" then "Tower_1".
        if (level > 0)
        {
            if (!m_prefabCatalog.TryGetValue(prefabClass, out elem))
                if (!m_prefabCatalog.TryGetValue(prefabClass + "_" + level, out elem))
                    return null;
        }
        else
        {
            if (!m_prefabCatalog.TryGetValue(prefabClass, out elem))
                if (!m_prefabCatalog.TryGetValue(prefabClass + "_1", out elem))
                    return null;
        }

        // Loaded on first request and cached in the entry; a failed load leaves m_go null, so the
        // load is tried again next time.
        if (elem.m_go == null)
        {
            elem.m_go = loadPrefab("Prefabs/" + elem.m_assetPath);
        }

        return elem.m_go;
    }

        
    /// <summary>
    /// Clones the resolved prefab and, if it has a CWGameObject, calls factoryInit with the level
    /// raised to at least 1, so the default -1 becomes 1.
    /// </summary>
    public GameObject create(string prefabClass, int level = -1)
    {
        GameObject prefab = getPrefab(prefabClass, level);
        if (prefab == null)
        {
            Debug.Log("Prefab does not exists: " + prefabClass + " at level: " + level);
            return null;
        }

        GameObject go = GameObject.Instantiate(prefab);

        if (go != null)
        {
            CWGameObject cwgo = go.GetComponent<CWGameObject>();
            if (cwgo != null)
                cwgo.factoryInit(Mathf.Max(1, level));
        }

        return go;
    }

    /// <summary>
    /// gets the prefab type like :Mines, resource, etc depending on catalogued directory
    /// </summary>
    public string getPrefabType(string typeName)
    {
        AssetElem a = getAssetElem(typeName);

        return a == null ? string.Empty : a.getClassType();
    }

    /// <summary>
    /// Same name-then-"_1" fallback as getPrefab without a level, but nothing is loaded.
    /// </summary>
    public AssetElem getAssetElem(string typeName)
    {
        if (string.IsNullOrEmpty(typeName))
        {
            return null;
        }

        AssetElem a = null;
        m_prefabCatalog.TryGetValue(typeName, out a);

        if (a == null)
            m_prefabCatalog.TryGetValue(typeName + "_1", out a);

        return a;
    }

    public List<string> getPrefabClassesByType(string type)
    {
        // The trailing '/' stops "Mine" from matching paths under "Mines"; results are m_className
        // values, which readCatalog fills.
        string name = type + "/";
        return m_prefabCatalog.Values.Where(c => c.m_assetPath.StartsWith(name)).Select(c => c.m_className).ToList();
    }




    /// <summary>
    /// checks if the prefab is a mine
    /// </summary>
    public bool isMine(string typeName)
    {
        return getPrefabType(typeName) == "Mines";
    }

    /// <summary>
    /// checks if the prefab is a weaponry
    /// </summary>
    public bool isWeaponry(string typeName)
    {
        return getPrefabType(typeName) == "Weaponries";
    }

    /// <summary>
    ///  checks if the prefab is a unit
    /// </summary>
    /// <param name="typeName">prefab class name</param>
    public bool isUnit(string typeName)
    {
        return getPrefabType(typeName) == "Units";
    }

    /// <summary>
    /// checks if the prefab is an obstacle
    /// </summary>
    public bool isObstacle(string typeName)
    {
        return getPrefabType(typeName) == "Obstacles";
    }

    public List<string> getWeaponries()
    {
        return getPrefabClassesByType("Weaponries");
    }

    public string getBuildingPrefabName(int id)
    {
        // Compares against the hash stored by readCatalog; with no match the default pair's Value
        // is null and an empty string is returned.
        AssetElem buildingPrefab = m_prefabCatalog.FirstOrDefault(e => e.Value.m_hash == id).Value;

        return buildingPrefab != null ? buildingPrefab.m_className : string.Empty;
    }

    public int getBuildingPrefabID(string name)
    {
        AssetElem _buildingPrefab;

        // Exact key only, with no "_1" fallback; -1 signals a missing name.
        if (m_prefabCatalog.TryGetValue(name, out _buildingPrefab))
        {
            return _buildingPrefab.m_hash;
        }

        Debug.LogError("Prefab cannot be found for name: " + name);

        return -1;
    }

}
