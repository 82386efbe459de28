/*
 * Records and replays battle input step by step. Player actions become GameCommandData objects
 * queued in GameCommandProcessor. In Normal mode each step stamps them with the step counter,
 * stores them in replayData and applies them. Replay mode reapplies stored commands when their
 * step comes and uses recorded frame times. Both modes reseed CWRandom and reset the unit counter
 * at start, and unit paths gathered between Step and postStep are stored per step and replayed by
 * unit index.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
 
[System.Serializable]
public abstract class GameCommandData
{
    public int m_frame;
    public abstract void ApplyCommand();
    public abstract void Save(BinaryWriter writer);
    public abstract void Load(BinaryReader reader);

    /// <summary>
    /// Turns a type byte into an empty command, and unknown values give null. Load starts just past
    /// the type byte that Save writes first, so a reader reads that byte, calls Create and then
    /// Load.
    /// </summary>
    public static GameCommandData Create(int typeindex)
    {
        var mode = (GameCommand)typeindex;
        switch (mode)
        {
            case GameCommand.DeployTroop:
                return new DeployTroopCommandData();
            case GameCommand.DeployWeaponry:
                return new DeployWeaponryCommandData();
            case GameCommand.EndBattle:
                return new EndBattleCommandData();
        }

        return null;
    }
}


[System.Serializable]
public class DeployWeaponryCommandData : GameCommandData
{
    public int weaponryIdx = -1;
    public float groundPosX;
    public float groundPosY;

    public bool leftSide;
 
    public DeployWeaponryCommandData()
    {

    }
    public DeployWeaponryCommandData(int _weaponryIdx, Vector2 _groundPos, bool _leftSide)
    {
        weaponryIdx = _weaponryIdx;
        groundPosX = _groundPos.x;
        groundPosY = _groundPos.y;
        leftSide = _leftSide;
    }

    /// <summary>
    /// Layout is a type byte, an index byte, two 4-byte floats and a bool byte, 11 bytes in all.
    /// Only indices 0–255 round-trip, and the default -1 comes back as 255.
    /// </summary>
    public override void Save(BinaryWriter writer)
    {
        writer.Write((byte)GameCommand.DeployWeaponry);
        writer.Write((byte)weaponryIdx);
        writer.Write(groundPosX);
        writer.Write(groundPosY);
        writer.Write(leftSide);
     }

    public override void Load(BinaryReader reader)
    {
        weaponryIdx = reader.ReadByte();
        groundPosX = reader.ReadSingle();
        groundPosY = reader.ReadSingle();
        leftSide = reader.ReadBoolean();
     }

    public override void ApplyCommand()
    {
        BattleController.instance.deployWeaponry(weaponryIdx, new Vector2(groundPosX, groundPosY), leftSide);
        Debug.Log("Command: Deploy weaponry");
    }
}



[System.Serializable]
public class DeployTroopCommandData : GameCommandData
{
    public int troopIdx = -1;
    public float groundPosX;
    public float groundPosY;

    public DeployTroopCommandData()
    {
    }


    public DeployTroopCommandData(int _troopIdx, Vector2 _groundPos)
    {
        troopIdx = _troopIdx;
        groundPosX = _groundPos.x;
        groundPosY = _groundPos.y;
    }

    /// <summary>
    /// Same layout as weaponry but without the bool, 10 bytes.
    /// </summary>
    public override void Save(BinaryWriter writer)
    {
        writer.Write((byte)GameCommand.DeployTroop);
        writer.Write((byte)troopIdx);
        writer.Write(groundPosX);
        writer.Write(groundPosY);

    }

    public override void Load(BinaryReader reader)
    {
        troopIdx = reader.ReadByte();
        groundPosX = reader.ReadSingle();
        groundPosY = reader.ReadSingle();
    }

     public override void ApplyCommand()
    {
        // The button is disabled only when the deploy succeeds and a battle screen exists.
        if (BattleController.instance.deployTroop(troopIdx, new Vector2(groundPosX, groundPosY)))
        {
            if (BattleScreenController.instance != null)
            {
                BattleScreenController.instance.disableUnitButton(troopIdx);
            }

            Debug.Log("Command: Deploy troop");
        }
        
    }
}


[System.Serializable]

public class EndBattleCommandData : GameCommandData
{
    public EndBattleCommandData() { }

    public override void ApplyCommand()
    {
        BattleController.instance.startRetreat();
        Debug.Log("Command: End battle");
    }
    /// <summary>
    /// A single type byte, so Load has nothing to read.
    /// </summary>
    public override void Save(BinaryWriter writer)
    {
        writer.Write((byte)GameCommand.EndBattle);
    }

    public override void Load(BinaryReader reader)
    {
     }
}



public class GameCommandProcessor {


	public enum Mode
	{
		Normal,
		Replay
	}
	private int processCounter;
	List<GameCommandData> m_commandData = new List<GameCommandData>();
	public ReplayData replayData = new ReplayData();
	public ReplayData replayDataDebug = new ReplayData();
	
	ReplayData.PathFrameData m_pathFrameData = new ReplayData.PathFrameData();
	
	bool processupdate= false;
	public int PC
	{
		get { return processCounter; }
	}

	public bool isProcessing
	{
		get { return m_commandProcessingStarted; }
	}
	
	
	public void deployTroop(int troopIdx, Vector2 groundPos)
	{
 		addCommand(new DeployTroopCommandData(troopIdx, groundPos));
	}
		
	public void deployWeaponry(int weaponryIdx, Vector2 groundPos, bool leftSide)
	{
 		addCommand(new DeployWeaponryCommandData(weaponryIdx, groundPos, leftSide));
	}
	
	public void endBattle()
	{
 		addCommand(new EndBattleCommandData());
	}
	

	
	/// <summary>
	/// Commands issued before startProcessing or after endProcessing are dropped.
	/// </summary>
	public void addCommand(GameCommandData gcd )
	{
		if (!m_commandProcessingStarted) return;

		m_commandData.Add(gcd);
	}
	
	bool m_commandProcessingStarted = false;
	int replayBufferActIndex = 0;

	/// <summary>
	/// Normal mode rebuilds replayData from the current buildings, troops and terrain. Both modes
	/// seed CWRandom with 1 and zero Unit.unitcounter, so a replay sees the same random sequence
	/// and unit numbering as the recording.
	/// </summary>
	public void startProcessing()
	{
		m_commandProcessingStarted = true;
		replayBufferActIndex = 0;
		
		m_commandData.Clear();
		replayDataDebug = new ReplayData();
		processCounter = 0;
		if (Singleton<GameController>.instance.m_playMode == Mode.Normal) 
		{
			replayData.Clear();
			replayData.CollectBuildings();
			replayData.CollectTroops();   
			replayData.SetTerrain();
			
			
			CWRandom.seed = 1;
			
		} 
		else if (Singleton<GameController>.instance.m_playMode == Mode.Replay) 
		{
			CWRandom.seed = 1;
			
		}
		Unit.unitcounter = 0;
	}

	public void endProcessing()
	{
		Debug.Log("Random counter:" + CWRandom.counter + "   Seed:" + CWRandom.seed);
		m_commandProcessingStarted = false;
		if (Singleton<GameController>.instance.m_playMode == Mode.Normal)
		{
			// Only a Normal session writes the replay file.
			SaveReplay();
		}
		
	}
	
    /// <summary>
    /// Uses the paths tagged with processCounter - 1, so it belongs after Step. Each path is a flat
    /// x,y float list, and halving the length drops a trailing odd value.
    /// </summary>
    public void ReplayProcessPathCallbacks()
	{
		ReplayData.PathFrameData pf =  GetActReplayPathData();
		if (pf != null)
		{
			for (int i = 0; i <pf.m_unitindices.Count; ++i)
			{
				byte unitindex =  pf.m_unitindices[i];
				Vector2 [] path = new Vector2[pf.m_paths[i].Length / 2];
				for (int j = 0; j < path.Length; ++j)
				{
					path[j].x = pf.m_paths[i][2 * j];
					path[j].y = pf.m_paths[i][2 * j + 1];
				}
				
				Unit un = BattleController.instance.Units[unitindex];
				Vehicle v =   un.GetComponent<Vehicle>();
				v.setPath(path, true);
				
			} 
			
		}
	}
	
	
	

	
	public void AddPath(Vector2[] path, int unitindex)
	{ 
		m_pathFrameData.AddPath(path, unitindex);
	}
	public ReplayData.PathFrameData GetActReplayPathData()
	{
		foreach (ReplayData.PathFrameData pfd in replayData.m_pathData)
		{
			if (pfd.frameCounter == (processCounter- 1))
			{
				return pfd;
			}
		}
		
		return null;
	}

	/// <summary>
	/// Clearing first makes the AddPath calls during this step collect only this step's paths,
	/// which postStep then stores.
	/// </summary>
	public void Step()
	{
		m_pathFrameData.m_paths.Clear();
		m_pathFrameData.m_unitindices.Clear();
		
		UpdateProcessing();
	}
	
	public void postStep()
	{


		if (m_pathFrameData.m_paths != null && m_pathFrameData.m_paths.Count > 0)
		{

			// UpdateProcessing has already incremented the counter, so minus one tags the step
			// just run.
			m_pathFrameData.frameCounter = processCounter - 1 ;
			replayData.m_pathData.Add(new ReplayData.PathFrameData(m_pathFrameData));
		}
	}
	
	public void RealDeploy()
	{	
	}


	

	public void onProjectileStarted(string projectilename, float posx, float posy, float posz, float dirx, float diry, float dirz)
	{
		
	}
	
	public void onHit(string name, int unitindex, float damage, float posx, float posy, float hitposx, float hitposy)
	{
	}
	
	
	public void onProjectileUpdate()
	{

	}
	
	
	public void UpdateProcessing()
	{
		if (processCounter == 0)
			Debug.Log("CWRandom.counter:" + CWRandom.counter);


		processupdate = true;
		switch (Singleton<GameController>.instance.m_playMode)
		{
			
		case Mode.Normal:
					if (m_commandProcessingStarted) 
					{
						// The frame time passes through replayData, and commands queued since the
						// last step are applied with this step's number.
						GameController.deltaTime = replayData.AddDeltaTime(GameController.deltaTime);
						processCommands();
						
					}
					break;
		
		case Mode.Replay:

						// Replay uses 1 / recorded FPS per step, so 50 gives 0.02 s. Past the end
						// of the recording it falls back to the real frame time.
						GameController.deltaTime = Time.deltaTime;
						if (m_commandProcessingStarted) 
						{
							if (processCounter < replayData.m_FPS.Count)
							GameController.deltaTime =  1.0f / replayData.m_FPS[processCounter];
							Replay();
							
						}
						break;
		}
		// The counter advances after the step, so the commands above carry the value from before
		// the increment.
		processCounter++;
		processupdate = false;
	}
	

	public void processCommands()
	{

		if (!m_commandProcessingStarted) return;

		foreach (GameCommandData gcd in m_commandData)
		{
			if (Singleton<GameController>.instance.m_playMode == Mode.Normal) 
			{
				// Stamping and recording before applying ties each recorded command to the step it
				// ran in.
				gcd.m_frame = processCounter;
				replayData.AddCommand(gcd);
			}
			gcd.ApplyCommand();
		}
		m_commandData.Clear();
	}
	

	
	void Replay()
	{
		// The index persists across steps. The loop applies each due command and stops at the
		// first later one, so stored commands must be in ascending step order.
		while (replayBufferActIndex < replayData.m_commandData.Count)
		{

			if (processCounter < replayData.m_commandData[replayBufferActIndex].m_frame)
				return;
			
			replayData.m_commandData[replayBufferActIndex].ApplyCommand();

			Debug.Log("Command Replay frame:" + processCounter);
			replayBufferActIndex++;
		}
	}
	
	void SaveReplay()
	{
		string filename = Application.persistentDataPath + "/replay.dat";
		replayData.Save(filename);
    }

	public void LoadReplay()
	{

		string filename = Application.persistentDataPath + "/replay.dat";

		replayData.Load(filename);
        
		BasicSingleton<Playfield>.instance.cleanUp(true);
		
		// An empty name means no terrain. Without a PlayfieldPrefab object the parent is null,
		// which leaves the terrain at scene root.
		if (replayData.m_terrainPrefabName.Length > 0)
		{
			GameObject playfieldPrefabObject = GameObject.Find("PlayfieldPrefab");
			Transform playfieldPrefabTransform = null;
			if (playfieldPrefabObject != null) playfieldPrefabTransform = playfieldPrefabObject.GetComponent<Transform>();
			GameObject obj = Singleton<CWFactory>.instance.create(replayData.m_terrainPrefabName, -1);
			if (obj != null) 
			{
				obj.transform.SetParent(playfieldPrefabTransform);
			}
		}
		
		for (int i = 0; i < replayData.m_buildingData.Count; ++i)
		{
			ReplayData.sBuildingData bd = replayData.m_buildingData[i];
			string prefabname = bd.PrefabName;
			// Cuts the name from the first "(Clone)" that Unity adds to instantiated objects. A
			// name that starts with it is kept.
			int ci = prefabname.IndexOf("(Clone)");
			if (ci > 0)
			{
				prefabname = prefabname.Remove(ci);
			}
			
			GameObject obj = Singleton<CWFactory>.instance.create(prefabname, bd.Level);
			if (obj == null) continue;
			Vector2 pos = Playfield.getAlignedBuildingPos(obj.GetComponent<Building>(), new Vector2(bd.PosX, bd.PosY));
			// The recorded 2D position, after getAlignedBuildingPos, maps to x and z with y = 0.
			obj.transform.position = new Vector3(pos.x, 0, pos.y);
			obj.transform.SetParent(BasicSingleton<Playfield>.instance.m_buildingsRootTransform);
		}
		
		PrefabSingleton<Player>.instance.clearTroops();
		for (int i = 0; i < replayData.m_troopData.Count; ++i)
		{
			ReplayData.sTroopData td = replayData.m_troopData[i];
			PrefabSingleton<Player>.instance.addTroop( td.m_unitType,  td.m_unitCount, td.m_level);
		}	
		BasicSingleton<Playfield>.instance.invalidate();
		BasicSingleton<PlayfieldCameraController>.instance.reset();

	}
	
}
