using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Stores all the replay data
/// </summary>
[Serializable]
public class ReplayData
{
    /// <summary>
    /// A struct that stores all the data for a building
    /// </summary>
    [Serializable]
    public struct sBuildingData
    {
        /// <summary>
        /// Which building prefab is initialized in this building?
        /// </summary>
        public string PrefabName;
        /// <summary>
        /// What is the X position this building is placed in?
        /// </summary>
        public float PosX;
        /// <summary>
        /// What is the Y position this building is placed in?
        /// </summary>
        public float PosY;
        /// <summary>
        /// What is this building's level?
        /// </summary>
        public int Level;
    }
    /// <summary>
    /// List of building data
    /// </summary>
    public List<sBuildingData> m_buildingData = new List<sBuildingData>();

    /// <summary>
    /// A struct that stores troops data
    /// </summary>
    [Serializable]
    public struct sTroopData
    {
        /// <summary>
        /// The type of unit this troop is
        /// </summary>
        public string m_unitType;
        /// <summary>
        /// How many units does this troops object stand for
        /// </summary>
        public int m_unitCount;
        /// <summary>
        /// The level of the units in this troops object
        /// </summary>
        public int m_level;
    }
    /// <summary>
    /// List off all the troops
    /// </summary>
    public List<sTroopData> m_troopData = new List<sTroopData>();

    /// <summary>
    /// A list of all the game commands used in the replay
    /// </summary>
    public List<GameCommandData> m_commandData = new List<GameCommandData>();

    #region collected unit command pathdata

    /// <summary>
    /// A class storing the paths for all placed units in a single frame in game
    /// </summary>
    [Serializable]
    public class PathFrameData
    {
        /// <summary>
        /// Stores this frame's number
        /// </summary>
        public int frameCounter;

        /// <summary>
        /// Stores all the paths in this frame in game. Each path is an array of floats that are read in pairs as points. 
        /// </summary>
        public List<float[]> m_paths = new List<float[]>();

        /// <summary>
        /// Stores all the indeces of the units associated to a path.
        /// </summary>
        public List<byte> m_unitindices = new List<byte>();

        public PathFrameData(){}

        public PathFrameData(PathFrameData other)
        {
            frameCounter = other.frameCounter;
            // These are new lists, but the float[] paths inside them are the same arrays as in
            // other. Changing a path's contents affects both copies.
            m_paths = new List<float[]>(other.m_paths);
            m_unitindices = new List<byte>(other.m_unitindices);
        }

        public void AddPath(UnityEngine.Vector2[] path, int unitindex)
        {
            // Points are packed flat as x,y pairs. A 3-point path becomes 6 floats:
            // x0,y0,x1,y1,x2,y2.
            float[] floatpath = new float[2 * path.Length];
            for(int i = 0; i < path.Length; i++)
            {
                floatpath[2 * i] = path[i].x;
                floatpath[2 * i + 1] = path[i].y;
            }
            m_paths.Add(floatpath);
            // Stored as a byte, so indices above 255 wrap (for example, 256 becomes 0).
            m_unitindices.Add((byte)unitindex);
        }
    }
    /// <summary>
    /// List off all path frame objects generated.
    /// </summary>
    public List<PathFrameData> m_pathData = new List<PathFrameData>();
    #endregion

    /// <summary>
    /// What random seed was used for this battle?
    /// </summary>
    public UInt64 m_randomSeed = 1;
    /// <summary>
    /// The terrain prefab used for this battle. This could be different from the standard in the playfield since this could be battle terrain.
    /// </summary>
    public string m_terrainPrefabName = String.Empty;
    /// <summary>
    /// A list storing the FPS over time
    /// </summary>
    public List<byte> m_FPS = new List<byte>();

    /// <summary>
    /// Perform a full clear of all data in the replay
    /// </summary>
    public void Clear()
    {
        m_pathData.Clear();
        m_buildingData.Clear();
        m_troopData.Clear();
        m_commandData.Clear();
        m_FPS.Clear();
        // Matches the field's initial value, so a cleared replay looks like a newly constructed
        // one.
        m_randomSeed = 1;
        m_terrainPrefabName = String.Empty;
    }

    /// <summary>
    /// Add info about all the buildings from the playfield
    /// </summary>
    public void CollectBuildings()
    {
        // Cleared so that calling this again replaces the building list with the current playfield
        // instead of appending to it.
        m_buildingData.Clear();
        foreach (Building building in BasicSingleton<Playfield>.instance.buildings)
        {
            var buildingdata = new sBuildingData();
            buildingdata.PrefabName = building.name;

            // Unity appends "(Clone)" to the names of instantiated objects. Removing it gives back
            // the prefab name. A name that starts with "(Clone)" (index 0) is left unchanged.
            var indexOfClone = buildingdata.PrefabName.IndexOf("(Clone)");
            if (indexOfClone > 0)
            {
                buildingdata.PrefabName = buildingdata.PrefabName.Remove(indexOfClone);
            }

            buildingdata.PosX = building.transform.position.x;
            // The ground plane is X/Z, so the world z coordinate is stored as PosY.
            buildingdata.PosY = building.transform.position.z;
            buildingdata.Level = building.m_level;
            m_buildingData.Add(buildingdata);
        }
    }
    
    /// <summary>
    /// Add info about all the placed troops from the playfield
    /// </summary>
    public void CollectTroops()
    {
        // Cleared so that calling this again replaces the troop list instead of appending to it.
        m_troopData.Clear();
        // Called before nTroops and getTroop are read in the loop below.
        PrefabSingleton<Player>.instance.getBattleTroopsAndWeaponries();
        for (int i = 0; i < PrefabSingleton<Player>.instance.nTroops(); i++)
        {
            var troop = PrefabSingleton<Player>.instance.getTroop(i);
            var TroopData = new sTroopData();
            TroopData.m_unitType = troop.m_unitType;
            TroopData.m_unitCount = troop.m_unitCount;
            TroopData.m_level = troop.m_level;
            m_troopData.Add(TroopData);
        }
    }
    
    /// <summary>
    /// Add info about the terrain used currently in the playfield
    /// </summary>
    public void SetTerrain()
    {
        m_terrainPrefabName = Singleton<PlayfieldDataController>.instance.playfieldData.m_playfieldSaveLoadData.m_terrainPrefabName;
    }

    /// <summary>
    /// Add a game command into the internal list
    /// </summary>
    /// <param name="gcd"></param>
    public void AddCommand(GameCommandData gcd)
    {
        m_commandData.Add(gcd);
    }

    /// <summary>
    /// Store the deltatime and translate it into a store-able FPS. Also return the inverse FPS
    /// </summary>
    /// <param name="dt"></param>
    /// <returns></returns>
    public float AddDeltaTime(float dt)
    {
        // Whole frames per second, truncated and stored as one byte. For example, dt = 0.017 gives
        // 58.8, stored as 58. The return value is rebuilt from the stored byte (1/58 ≈ 0.01724),
        // so the caller steps by the same value that a replay read back from m_FPS would give.
        byte fps = (byte)((1.0f / dt));
        m_FPS.Add(fps);
        return (1.0f / fps);
    }


    /// <summary>
    /// Function that stores the building replay data into a binarystream
    /// </summary>
    /// <param name="writer"></param>
    private void SaveBuildings(BinaryWriter writer)
    {
        // The terrain name is stored in the building file ahead of the building count.
        // LoadBuildings reads it first.
        writer.Write(m_terrainPrefabName);

        writer.Write((UInt16)m_buildingData.Count);
        foreach(var data in m_buildingData)
        {
            // Field order here must match LoadBuildings exactly: level byte, X, Y, prefab name.
            // Only the low 8 bits of Level are kept.
            writer.Write((Byte)data.Level);
            writer.Write(data.PosX);
            writer.Write(data.PosY);
            writer.Write(data.PrefabName);
        }
    }

    /// <summary>
    /// Function that stores the units replay data into a binarystream
    /// </summary>
    /// <param name="writer"></param>
    private void SaveTroops(BinaryWriter writer)
    {
        writer.Write((UInt16)m_troopData.Count);
        foreach (var data in m_troopData)
        {
            // The unit count is cut to one byte, so only counts 0–255 round-trip. LoadTroops reads
            // count, level, then type in this order.
            writer.Write((Byte)data.m_unitCount);
            writer.Write((SByte)data.m_level);
            writer.Write(data.m_unitType);
        }
    }

    /// <summary>
    /// Function that stores the framerate data into a binarystream
    /// </summary>
    /// <param name="writer"></param>
    private void SaveFPS(BinaryWriter writer)
    {
        writer.Write((UInt16)m_FPS.Count);
        // Writes the raw bytes. LoadFPS reads back exactly the UInt16 count written just before
        // them.
        writer.Write(m_FPS.ToArray());
    }

    /// <summary>
    /// Function that stores the gamecommand replay data into a binary stream.
    /// </summary>
    /// <param name="writer"></param>
    private void SaveCommands(BinaryWriter writer)
    {
        writer.Write((UInt16)m_commandData.Count);
        foreach(var data in m_commandData)
        {
            // The frame goes before the command's own data. LoadCommands reads this UInt16 and
            // then a type byte before calling Load, so each GameCommandData.Save must begin with
            // its type byte.
            writer.Write((UInt16)data.m_frame);
            data.Save(writer);
        }
    }

    /// <summary>
    /// Function that stores the pathdata replay data into a binarystream
    /// </summary>
    /// <param name="writer"></param>
    private void SavePaths(BinaryWriter writer)
    {
        writer.Write((UInt16)m_pathData.Count);
        UnityEngine.Debug.Log("pathdata count=" + m_pathData.Count);
        for(int i = 0; i < m_pathData.Count; i++)
        {
            UnityEngine.Debug.Log("pathdata #" + i);
            UnityEngine.Debug.Log("framecounter=" + m_pathData[i].frameCounter);
            UnityEngine.Debug.Log("pathcount=" + m_pathData[i].m_paths.Count);
            // Written as UInt16, so only the low 16 bits of the frame number survive. LoadPaths
            // reads the fields in this order: frame, path count, paths, indices.
            writer.Write((UInt16)m_pathData[i].frameCounter);
            writer.Write((UInt16)m_pathData[i].m_paths.Count);
            for(int j = 0; j < m_pathData[i].m_paths.Count; j++)
            {
                UnityEngine.Debug.Log("path #" + i + " length=" + m_pathData[i].m_paths[j].Length);
                // Each path is capped at 254 floats (127 points) so its length fits the byte
                // written next. Longer paths are cut off. The cap is even, so an x value is never
                // stored without its y.
                int pathlength = Math.Min(m_pathData[i].m_paths[j].Length, 254);
                writer.Write((Byte)pathlength);
                for(int k = 0; k < pathlength; k++)
                {
                    writer.Write(m_pathData[i].m_paths[j][k]);
                }
            }
            UnityEngine.Debug.Log("unitindex count=" + m_pathData[i].m_unitindices.Count);
            // Written with no count of its own. LoadPaths reads as many index bytes as there are
            // paths in the frame, so m_unitindices must have the same length as m_paths. AddPath
            // keeps the two lists in step.
            writer.Write(m_pathData[i].m_unitindices.ToArray());
        }
    }

    /// <summary>
    /// Perform a save on all the replaydata onto the disk at the specified location + extras
    /// </summary>
    /// <param name="filename"></param>
    public void Save(string filename)
    {
        // Each section goes to its own file, named by appending a suffix to filename. Load opens
        // the same five suffixes.
        using (var writer = new BinaryWriter(File.Open(filename + "building", FileMode.Create)))
        {
            SaveBuildings(writer);
        }
        using (var writer = new BinaryWriter(File.Open(filename + "troop", FileMode.Create)))
        {
            SaveTroops(writer);
        }
        using (var writer = new BinaryWriter(File.Open(filename + "fps", FileMode.Create)))
        {
            SaveFPS(writer);
        }
        using (var writer = new BinaryWriter(File.Open(filename + "command", FileMode.Create)))
        {
            SaveCommands(writer);
        }
        using (var writer = new BinaryWriter(File.Open(filename + "path", FileMode.Create)))
        {
            SavePaths(writer);
        }
    }

    /// <summary>
    /// Perform a full load from the disk.
    /// </summary>
    /// <param name="filename"></param>
    public void Load(string filename)
    {
        // Cleared first, so lists filled by an earlier load are not appended to. FileMode.Open
        // throws if any of the five files is missing. Sections loaded before that point stay
        // filled.
        Clear();

        using (var reader = new BinaryReader(File.Open(filename + "building", FileMode.Open)))
        {
            LoadBuildings(reader);
        }
        using (var reader = new BinaryReader(File.Open(filename + "troop", FileMode.Open)))
        {
            LoadTroops(reader);
        }
        using (var reader = new BinaryReader(File.Open(filename + "fps", FileMode.Open)))
        {
            LoadFPS(reader);
        }
        using (var reader = new BinaryReader(File.Open(filename + "command", FileMode.Open)))
        {
            LoadCommands(reader);
        }
        using (var reader = new BinaryReader(File.Open(filename + "path", FileMode.Open)))
        {
            LoadPaths(reader);
        }
    }

    /// <summary>
    /// Functionalized task performed to load the buildings from a binary stream
    /// </summary>
    /// <param name="reader"></param>
    private void LoadBuildings(BinaryReader reader)
    {
        //read terrain
        m_terrainPrefabName = reader.ReadString();

        //read how many buildings have been placed
        UInt16 nbuildings = reader.ReadUInt16();
        for (int i = 0; i < nbuildings; i++)
        {
            //read all the variables of a building in a permanent variable order
            byte blevel = reader.ReadByte();
            float bX = reader.ReadSingle();
            float bY = reader.ReadSingle();
            string prefabName = reader.ReadString();

            //load them into a building data struct
            var buildingdata = new sBuildingData();
            buildingdata.Level = blevel;
            buildingdata.PosX = bX;
            buildingdata.PosY = bY;
            buildingdata.PrefabName = prefabName;

            //store struct into replaydata
            m_buildingData.Add(buildingdata);
        }
    }

    /// <summary>
    /// Functionalized task performed to load the units from a binary stream
    /// </summary>
    /// <param name="reader"></param>
    private void LoadTroops(BinaryReader reader)
    {
        //read how many sets of troops were placed
        UInt16 ntroops = reader.ReadUInt16();
        for (int i = 0; i < ntroops; i++)
        {
            //fetch all the troop data in a permanent variable order from binary
            byte bNUnit = reader.ReadByte();
            byte blevel = reader.ReadByte();
            string type = reader.ReadString();

            //load all the read data into a struct
            var trooppdata = new sTroopData();
            trooppdata.m_unitCount = bNUnit;
            trooppdata.m_unitType = type;
            trooppdata.m_level = blevel;

            //store the struct into replaydata
            m_troopData.Add(trooppdata);
        }
    }

    /// <summary>
    /// Functionalized task performed to load the framerate from a binary stream
    /// </summary>
    /// <param name="reader"></param>
    private void LoadFPS(BinaryReader reader)
    {
        //read how many framerate entries there are
        UInt16 nfps = reader.ReadUInt16();
        //read them into a permanent byte[]
        byte[] fpsarray = reader.ReadBytes(nfps);
        //parse this byte[] into a list and store this list into replay data
        m_FPS = new List<byte>(fpsarray);
    }

    /// <summary>
    /// Functionalized task performed to load the gamecommands from a binary stream. There is an empty parser used to instantiate a copy of the correct class.
    /// </summary>
    /// <param name="reader"></param>
    private void LoadCommands(BinaryReader reader)
    {
        //read how many gamecommands there are
        UInt16 ncommands = reader.ReadUInt16();
        for (int i = 0; i < ncommands; i++)
        {
            //read all variables in a permanent variable order
            UInt16 curFrame = reader.ReadUInt16();
            byte curType = reader.ReadByte();
            //parser finds the correct child class type
            GameCommandData gcd = GameCommandData.Create(curType);
            //child class loads the data from the stream
            gcd.Load(reader);
            // Set after Load, so the frame read from the stream replaces anything Load assigns to
            // m_frame.
            gcd.m_frame = curFrame;
            //store the gamecommand into replaydata
            m_commandData.Add(gcd);
        }
    }

    /// <summary>
    /// Functionalized task performed to load the pathdata from a binary stream
    /// </summary>
    /// <param name="reader"></param>
    private void LoadPaths(BinaryReader reader)
    {
        UInt16 npaths = reader.ReadUInt16();
        for (int i = 0; i < npaths; i++)
        {
            // The constructor already creates the lists. Both are replaced below with the data
            // read from the stream.
            PathFrameData pfd = new PathFrameData();

            //read framecounter and how many "paths" there are stored for each unit while in play
            UInt16 curFrame = reader.ReadUInt16();
            UInt16 nunitpaths = reader.ReadUInt16();
            pfd.frameCounter = curFrame;
            pfd.m_paths = new List<float[]>();
            
            //parse all the paths
            for (int j = 0; j < nunitpaths; j++)
            {
                //read the size of this path and all the path points
                byte unitpathsize = reader.ReadByte();
                    // unitpathsize is at most 254 when the file comes from SavePaths, so this path
                    // holds up to 127 points.
                    float[] pathdata = new float[unitpathsize];
                    //parse all the floats from binary
                    for (int x = 0; x < unitpathsize; x++)
                    {
                        pathdata[x] = reader.ReadSingle();
                    }
                    //store this path into a temp storage
                    pfd.m_paths.Add(pathdata);
            }
            //read all the unit indices belonging to the paths
            byte[] indexarray = reader.ReadBytes(nunitpaths);
            //parse this byte[] into a list and store this list into replay data
            pfd.m_unitindices = new List<byte>(indexarray);
            m_pathData.Add(pfd);
        }
    }
}
