/*
 * Defines the records behind offline events and planet layouts, together with the helpers that
 * move them to and from DynamoDB. Each EventBase subclass writes a type byte, a timestamp and then
 * its own fields. OfflineEventTools.ReadEvent reads that type byte back and builds the matching
 * class, and UploadEvent and ClampEventCount change the player's binary set in the "events" table.
 * PlanetData packs its header fields and a building sub-stream into one gzip blob. Setting
 * planetLevel posts PLANET_CACHE_SAVE, which PlanetController (once init has registered it)
 * handles by updating the galaxy level cache that GalaxyDataUtility.getPlanetLevel falls back on.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DataModel;
using Amazon.DynamoDBv2.Model;
using Amazon.Lambda;
using Amazon.Lambda.Model;
using Meta.Numerics.Statistics;

/// <summary>
/// Row of the "events" table for one player: the events binary set, the procd timestamp and twenty
/// optional binary attributes inf1 to inf20.
/// </summary>
[DynamoDBTable("events")]
public class OfflineEventQueue : ICloneable, IAmazonFunctions
{
	public OfflineEventQueue()
	{
		this.events = new List<MemoryStream>();
	}
	[DynamoDBProperty]
	public uint playerid { get; set; }
	[DynamoDBProperty]
	public List<MemoryStream> events { get; set; }
	[DynamoDBProperty]
	public uint procd { get; set; }

	[DynamoDBProperty]
	public MemoryStream inf1 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf2 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf3 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf4 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf5 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf6 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf7 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf8 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf9 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf10 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf11 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf12 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf13 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf14 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf15 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf16 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf17 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf18 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf19 { get; set; }
	[DynamoDBProperty]
	public MemoryStream inf20 { get; set; }

	public void PreSave()
	{
	}
	public void PostLoad()
	{
	}

	/// <summary>
	/// The events list is a new list, but it holds the same MemoryStream objects as the original.
	/// Each non-null inf stream gets its whole contents copied into a fresh stream, and a null one
	/// stays null in the copy.
	/// </summary>
	public virtual object Clone()
	{
		OfflineEventQueue copy = new OfflineEventQueue
		{
			playerid = this.playerid,
			events = ((this.events == null) ? null : new List<MemoryStream>(this.events)),
			procd = this.procd
		};
		copy.inf1 = new MemoryStream();
		if (this.inf1 != null) this.inf1.WriteTo(copy.inf1); else copy.inf1 = null;
		copy.inf2 = new MemoryStream();
		if (this.inf2 != null) this.inf2.WriteTo(copy.inf2); else copy.inf2 = null;
		copy.inf3 = new MemoryStream();
		if (this.inf3 != null) this.inf3.WriteTo(copy.inf3); else copy.inf3 = null;
		copy.inf4 = new MemoryStream();
		if (this.inf4 != null) this.inf4.WriteTo(copy.inf4); else copy.inf4 = null;
		copy.inf5 = new MemoryStream();
		if (this.inf5 != null) this.inf5.WriteTo(copy.inf5); else copy.inf5 = null;
		copy.inf6 = new MemoryStream();
		if (this.inf6 != null) this.inf6.WriteTo(copy.inf6); else copy.inf6 = null;
		copy.inf7 = new MemoryStream();
		if (this.inf7 != null) this.inf7.WriteTo(copy.inf7); else copy.inf7 = null;
		copy.inf8 = new MemoryStream();
		if (this.inf8 != null) this.inf8.WriteTo(copy.inf8); else copy.inf8 = null;
		copy.inf9 = new MemoryStream();
		if (this.inf9 != null) this.inf9.WriteTo(copy.inf9); else copy.inf9 = null;
		copy.inf10 = new MemoryStream();
		if (this.inf10 != null) this.inf10.WriteTo(copy.inf10); else copy.inf10 = null;
		copy.inf11 = new MemoryStream();
		if (this.inf11 != null) this.inf11.WriteTo(copy.inf11); else copy.inf11 = null;
		copy.inf12 = new MemoryStream();
		if (this.inf12 != null) this.inf12.WriteTo(copy.inf12); else copy.inf12 = null;
		copy.inf13 = new MemoryStream();
		if (this.inf13 != null) this.inf13.WriteTo(copy.inf13); else copy.inf13 = null;
		copy.inf14 = new MemoryStream();
		if (this.inf14 != null) this.inf14.WriteTo(copy.inf14); else copy.inf14 = null;
		copy.inf15 = new MemoryStream();
		if (this.inf15 != null) this.inf15.WriteTo(copy.inf15); else copy.inf15 = null;
		copy.inf16 = new MemoryStream();
		if (this.inf16 != null) this.inf16.WriteTo(copy.inf16); else copy.inf16 = null;
		copy.inf17 = new MemoryStream();
		if (this.inf17 != null) this.inf17.WriteTo(copy.inf17); else copy.inf17 = null;
		copy.inf18 = new MemoryStream();
		if (this.inf18 != null) this.inf18.WriteTo(copy.inf18); else copy.inf18 = null;
		copy.inf19 = new MemoryStream();
		if (this.inf19 != null) this.inf19.WriteTo(copy.inf19); else copy.inf19 = null;
		copy.inf20 = new MemoryStream();
		if (this.inf20 != null) this.inf20.WriteTo(copy.inf20); else copy.inf20 = null;
		return copy;
	}
}

/// <summary>
/// Encodes, decodes and uploads offline events stored as binary set members in the "events" table.
/// </summary>
public static class OfflineEventTools
{
	/// <summary>
	/// Maps the leading type byte to the class to build. A new event type needs an entry here and a
	/// public parameterless constructor, or ReadEvent cannot create it.
	/// </summary>
	private static readonly Dictionary<eOfflineEventTypes, Type> dFactory=new Dictionary<eOfflineEventTypes, Type>()
	{
		{eOfflineEventTypes.NoEvent,				typeof(NullEvent)},
		{eOfflineEventTypes.HomebaseAttacked,		typeof(HomebaseAttacked)},
		{eOfflineEventTypes.ResourcebaseAttacked,	typeof(ResourceBaseAttacked)},
		{eOfflineEventTypes.HomebaseScouted,		typeof(HomebaseScouted)},
		{eOfflineEventTypes.AttackedInfoUpload,		typeof(AttackedInfoUpload)},
		{eOfflineEventTypes.ColonyLost,				typeof(ColonyLost)}
	};

	/// <summary>
	/// Reads from the stream's current position. The type byte is consumed here, before deserialize
	/// runs, which is why the subclasses' deserialize methods start at the timestamp.
	/// </summary>
	public static EventBase ReadEvent(MemoryStream ms)
	{
		try
		{
			BinaryReader br=new BinaryReader(ms);
			eOfflineEventTypes et=(eOfflineEventTypes)br.ReadByte();
			// A type byte with no entry in dFactory throws KeyNotFoundException, which the catch
			// turns into null, as it does for a stream cut short.
			Type ty=dFactory[et];
			EventBase rc=Activator.CreateInstance(ty) as EventBase;
			rc.deserialize(br);
			return rc;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// SortedList orders entries by key, so removing index 0 each time drops the lowest keys first.
	/// Example: with keys 10, 20, 30 and a count of 2, only the event under key 10 goes, and its
	/// stream is sent for deletion from the current player's set.
	/// </summary>
	public static void ClampEventCount(SortedList<uint,EventBase> evList,int count)
	{
		if (evList.Count>count)
		{
			List<MemoryStream> dumpList=new List<MemoryStream>();

			UpdateItemRequest cmd = new UpdateItemRequest {
				TableName = "events",
				Key = new Dictionary<string, AttributeValue> { { "playerid", new AttributeValue { N = Player.m_playerid.ToString() } } },
				ExpressionAttributeValues = new Dictionary<string, AttributeValue> {
					{":vs", new AttributeValue { BS = dumpList }}},
				UpdateExpression = "DELETE events :vs"
			};

			while(evList.Count>count)
			{
				dumpList.Add(evList.First().Value.memStream);

				evList.RemoveAt(0);
			}

			// Called with no callback, so the outcome of the DELETE is not reported back to this
			// code.
			PrefabSingleton<AmazonCloud>.instance.updateItem(cmd, null);
		}
	}

	/// <summary>
	/// With setCmd the events attribute is replaced by a set holding only this event; otherwise the
	/// event is added to the existing set under DynamoDB ADD semantics.
	/// </summary>
	public static void UploadEvent(uint playerid,EventBase ev, Amazon.Runtime.AmazonServiceCallback<Amazon.DynamoDBv2.Model.UpdateItemRequest, Amazon.DynamoDBv2.Model.UpdateItemResponse> cb=null,bool setCmd=false)
	{
		MemoryStream ms=new MemoryStream();
		BinaryWriter bw=new BinaryWriter(ms);
		ev.serialize(bw);

		UpdateItemRequest cmd = new UpdateItemRequest {
			TableName = "events",
			Key = new Dictionary<string, AttributeValue> { { "playerid", new AttributeValue { N = playerid.ToString() } } },
			ExpressionAttributeValues = new Dictionary<string, AttributeValue> {
				{":myval", new AttributeValue { BS = new List<MemoryStream> { ms } }}},
			UpdateExpression = setCmd ? "SET events = :myval" : "ADD events :myval"
			};
		PrefabSingleton<AmazonCloud>.instance.updateItem(cmd, cb);
	}

	/// <summary>
	/// Records the given timestamp as procd for the current player.
	/// </summary>
	public static void UploadProcessed(uint timestamp)
	{
		UpdateItemRequest cmd = new UpdateItemRequest {
			TableName = "events",
			Key = new Dictionary<string, AttributeValue> { { "playerid", new AttributeValue { N = Player.m_playerid.ToString() } } },
			ExpressionAttributeValues = new Dictionary<string, AttributeValue> {
				{":myval", new AttributeValue { N = timestamp.ToString() }}},
			UpdateExpression = "SET procd = :myval"
		};
		PrefabSingleton<AmazonCloud>.instance.updateItem(cmd, null);
	}
}

/// <summary>
/// Base of all offline events. Subclasses call base.serialize and base.deserialize first, so the
/// type byte and timestamp always lead the record and each subclass's fields follow in the same
/// order on both sides.
/// </summary>
public abstract class EventBase
{
	public eOfflineEventTypes offlineEventType;
	public uint timestamp;
	public MemoryStream memStream;
	/// <summary>
	/// Defaults to -1 until a slot is assigned.
	/// </summary>
	public int slotId=-1;
	protected EventBase() {}

	public virtual void process()
	{
		PSLog.Log(
			PSLog.FileFlag.Game,
			PSLog.Level.Normal,
			"Processing offline event of type {0}",
			offlineEventType.ToString());
	}

	public virtual void alreadyProcessed(Dictionary<int,EventBase> deb) {}
	
	public virtual void deserialize(BinaryReader br)
	{
		timestamp=br.ReadUInt32();
	}

	public virtual void serialize(BinaryWriter bw)
	{
		bw.Write((byte)offlineEventType);
		bw.Write(timestamp);
	}

	/// <summary>
	/// Hands the event to the player object, which does the uploading.
	/// </summary>
	public void Upload()
	{
		Player.instance.UploadEventInfo(this);
	}
}

public class NullEvent:EventBase
{
	public NullEvent()
	{
		offlineEventType=eOfflineEventTypes.NoEvent;
	}
}

/// <summary>
/// One unit line of an attack, 9 bytes when serialized: Int32 type, two UInt16 counts and a byte
/// level.
/// </summary>
public class UnitsDeployedAndCasualties
{
	public UnitsDeployedAndCasualties()
	{
	}

	public int UnitType;
	public ushort UnitDeployed;
	public ushort UnitDied;
	public byte UnitLevel;

	public void deserialize(BinaryReader br)
	{
		UnitType=br.ReadInt32();
		UnitDeployed=br.ReadUInt16();
		UnitDied=br.ReadUInt16();
		UnitLevel=br.ReadByte();
	}

	public void serialize(BinaryWriter bw)
	{
		bw.Write(UnitType);
		bw.Write(UnitDeployed);
		bw.Write(UnitDied);
		bw.Write(UnitLevel);
	}
}

/// <summary>
/// Follow-up record for an attack, written as a byte flag plus the three loot amounts. deserialize
/// reads each amount as Int32, so the writes must also be 4 bytes each.
/// </summary>
public class AttackedInfoUpload:EventBase
{
	public byte rewardCollected;
	public Loot loot;
	public AttackedInfoUpload():base()
	{
		offlineEventType=eOfflineEventTypes.AttackedInfoUpload;
		loot=new Loot();
	}

	public override void serialize(BinaryWriter bw)
	{
		base.serialize(bw);
		bw.Write(rewardCollected);
		bw.Write(loot.Carbon);
		bw.Write(loot.Iridium);
		bw.Write(loot.Uranium);
	}

	public override void deserialize(BinaryReader br)
	{
		base.deserialize(br);
		rewardCollected=br.ReadByte();
		loot=new Loot {Carbon=br.ReadInt32(),Iridium=br.ReadInt32(),Uranium=br.ReadInt32()};
	}
}
/// <summary>
/// attackInfo is not part of the serialized form. It starts as an empty AttackedInfoUpload, and
/// alreadyProcessed or process fill it in.
/// </summary>
public class HomebaseAttacked:EventBase
{
	public uint opponentID;
	public bool attackerWon;
	public byte opponentLevel;
	public byte opponentRace;
	public string opponentName;
	public byte opponentRank;
    public List<UnitsDeployedAndCasualties> attackerunits;
	public byte reward;
	public ushort opponentMedals;
	public AttackedInfoUpload attackInfo;

	public HomebaseAttacked():base()
	{
		offlineEventType=eOfflineEventTypes.HomebaseAttacked;
		attackerunits=new List<UnitsDeployedAndCasualties>();
		attackInfo=new AttackedInfoUpload();
	}

	public override void serialize(BinaryWriter bw)
	{
		base.serialize(bw);
		bw.Write(opponentID);
		bw.Write(attackerWon);
		bw.Write(opponentLevel);
		bw.Write(opponentRace);
		bw.Write(opponentName);
		bw.Write(opponentRank);
		// The unit count is stored as a single byte, and deserialize reads one byte back for the
		// loop bound, so the two sides must stay matched.
		bw.Write((byte)attackerunits.Count);
		foreach(UnitsDeployedAndCasualties udc in attackerunits)
		{
			udc.serialize(bw);
		}
		bw.Write(reward);
		bw.Write(opponentMedals);
	}
	public override void deserialize(BinaryReader br)
	{
		base.deserialize(br);
		opponentID=br.ReadUInt32();
		attackerWon=br.ReadBoolean();
		opponentLevel=br.ReadByte();
		opponentRace=br.ReadByte();
		opponentName=br.ReadString();
		opponentRank=br.ReadByte();
		byte count=br.ReadByte();
		for(int i=0;i<count;i++)
		{
			UnitsDeployedAndCasualties u=new UnitsDeployedAndCasualties();
			u.deserialize(br);
			attackerunits.Add(u);
		}
		reward=br.ReadByte();
		opponentMedals=br.ReadUInt16();
	}

	/// <summary>
	/// Notifies the player first, then gives the attack info this event's timestamp, which is the
	/// key alreadyProcessed matches on, and uploads it.
	/// </summary>
	public override void process()
	{
		base.process();
		Player.instance.OnAttacked(this);
		attackInfo.timestamp=timestamp;
		attackInfo.Upload();
	}

	/// <summary>
	/// Takes the first entry in deb that is non-null and has the same timestamp as this event, and
	/// uses it as the attack info.
	/// </summary>
	public override void alreadyProcessed(Dictionary<int,EventBase> deb)
	{
		foreach(KeyValuePair<int,EventBase> kvp in deb.Where(eb=>eb.Value!=null && eb.Value.timestamp==timestamp))
		{
			attackInfo=kvp.Value as AttackedInfoUpload;
			break;
		}
	}
	/// <summary>
	/// Marks the reward as taken and uploads the attack info again.
	/// </summary>
	public void RewardCollected()
	{
		attackInfo.rewardCollected=1;
		attackInfo.Upload();
	}
}

/// <summary>
/// Same wire layout as HomebaseAttacked with an Int16 planet ID appended. process runs the whole
/// base flow, including the attack-info upload, before the resource-base callback.
/// </summary>
public class ResourceBaseAttacked:HomebaseAttacked
{
	public short planetID;
    public ResourceBaseAttacked():base()
	{
		offlineEventType=eOfflineEventTypes.ResourcebaseAttacked;
	}
	public override void serialize(BinaryWriter bw)
	{
		base.serialize(bw);
		bw.Write(planetID);
	}
	public override void deserialize(BinaryReader br)
	{
		base.deserialize(br);
		planetID=br.ReadInt16();
	}
	public override void process()
	{
		base.process();
		Player.instance.OnResourcebaseAttacked(this);
	}
}

public class ColonyLost:EventBase
{
	public short planetID;
	/// <summary>
	/// Starts as an empty string because BinaryWriter.Write(string) throws on null.
	/// </summary>
	public string playerName=string.Empty;

	public ColonyLost():base()
	{
		offlineEventType=eOfflineEventTypes.ColonyLost;
	}
	public override void serialize(BinaryWriter bw)
	{
		base.serialize(bw);
		bw.Write(planetID);
		bw.Write(playerName);
	}
	public override void deserialize(BinaryReader br)
	{
		base.deserialize(br);
		planetID=br.ReadInt16();
		playerName=br.ReadString();
	}
	public override void process()
	{
		base.process();
	}
}

/// <summary>
/// Carries only the opponent ID after the common header, and process uses the base logging.
/// </summary>
public class HomebaseScouted:EventBase
{
	public uint opponentID;

	public HomebaseScouted():base()
	{
		offlineEventType=eOfflineEventTypes.HomebaseScouted;
	}
	public override void serialize(BinaryWriter bw)
	{
		base.serialize(bw);
		bw.Write(opponentID);
	}
	public override void deserialize(BinaryReader br)
	{
		base.deserialize(br);
		opponentID=br.ReadUInt32();
	}
}
//	For use with PlanetData
public class BuildingData
{
	public BuildingData()
	{
	}

	public uint buildingId { get; set; }
	public byte level { get; set; }
	public short xpos { get; set; }
	public short ypos { get; set; }
	/// <summary>
	/// Written to the building stream only when nonzero; see the buildings setter.
	/// </summary>
	public uint resourceCollectedAt { get; set; }
}

public class NatureData
{
	public NatureData()
	{
	}

	[DynamoDBProperty]
	public uint buildingId { get; set; }
	[DynamoDBProperty]
	public short xpos { get; set; }
	[DynamoDBProperty]
	public short ypos { get; set; }
	[DynamoDBProperty]
	public byte level { get; set; }
};
/// <summary>
/// One planet layout per player and planet ID (hash and range key). Only ver and the compressed
/// data blob are stored; the fields marked DynamoDBIgnore live inside that blob.
/// </summary>
[DynamoDBTable("planet")]
public class PlanetData : ICloneable, IAmazonFunctions
{
	public const string PLANET_CACHE_SAVE = "PLANET_CACHE_SAVE";
	public PlanetData()
	{
		// Assigning an empty list runs the buildings setter, so buildingStream is never null on a
		// new instance.
		this.currentlyBuilding = -1;
		this.buildings = new List<BuildingData>();
	}

	public void PreSave()
	{
	}
	public void PostLoad()
	{
	}

	public virtual object Clone()
	{
		MemoryStream xstr = new MemoryStream();
		this.data.WriteTo(xstr);
		// ver is assigned after data, so while data is being set the copy's ver is still 0 and the
		// setter decodes the blob. If ver were assigned first and were nonzero, the copy would
		// keep the empty layout from its constructor.
		PlanetData copy = new PlanetData
		{
			playerId = this.playerId,
			planetId = this.planetId,
			data = xstr,
			ver = this.ver
		};
		return copy;
	}

	[DynamoDBHashKey]
	public uint playerId { get; set; }
	[DynamoDBRangeKey]
	public short planetId { get; set; }
	[DynamoDBProperty]
	public ushort ver { get; set; }
	[DynamoDBProperty]
	public MemoryStream data
	{
		get
		{
			// Header layout, 14 bytes: sbyte level, UInt32 layout ID, byte counter, Int16
			// currentlyBuilding, UInt32 upgradeStarted and a UInt16 length, followed by the
			// building bytes. The setter reads the same fields in the same order.
			MemoryStream ms = new MemoryStream();
			buildingStream.Position = 0;
			BinaryWriter bw = new BinaryWriter(ms);
			bw.Write(_planetLevel);
			bw.Write(buildingLayoutId);
			bw.Write(resourceBaseCounter);
			bw.Write(currentlyBuilding);
			bw.Write(upgradeStarted);
			// The length is a UInt16, so the building stream must stay under 65536 bytes to
			// round-trip.
			bw.Write((ushort)buildingStream.Length);
			bw.Write(buildingStream.ToArray(), 0, (int)buildingStream.Length);
			bw.Flush();
			ms.Position = 0;
			return new MemoryStream(Ionic.Zlib.GZipStream.CompressBuffer(ms.GetBuffer()));
		}
		set
		{
	//reset buildings from planetdata
			if(this.ver==0)
			{
				// Runs only while ver is 0; for any other ver the assigned value is ignored and
				// the current fields are kept.
				value.Position=0;
				byte[] x=Ionic.Zlib.GZipStream.UncompressBuffer(value.ToArray());
				MemoryStream ws=new MemoryStream(x);
				BinaryReader br=new BinaryReader(ws);
				_planetLevel=br.ReadSByte();
				buildingLayoutId=br.ReadUInt32();
				resourceBaseCounter=br.ReadByte();
				currentlyBuilding=br.ReadInt16();
				upgradeStarted=br.ReadUInt32();
				ushort bufferLength=br.ReadUInt16();
				this.buildingStream=new MemoryStream(br.ReadBytes(bufferLength));
				// Dropping the cached list makes the next buildings read decode the newly loaded
				// stream.
				__savedBuildingList=null;
			}
		}
	}
	[DynamoDBIgnore]
	public uint buildingLayoutId { get; set; }
	[DynamoDBIgnore]
	public byte resourceBaseCounter { get; set; }
	[DynamoDBIgnore]
	public sbyte planetLevel
	{
		get
		{
			return _planetLevel;
		}
		set
		{
			_planetLevel = value;
			// Each change queues a cache update for this planet ID on the next update;
			// onUpdateCache handles it.
			MessageDispatcher.sendMessage(this, PLANET_CACHE_SAVE, planetId, EnumMessageDelay.kNextUpdate);
		}
	}
	[DynamoDBIgnore]
	public List<BuildingData> buildings
	{
		// Decodes the stream once and then returns the cached list. Edits to the returned list
		// only reach buildingStream, and so data, when a list is assigned back through the setter.
		get
		{
			List<BuildingData> retval;
			if(this.buildingStream==null)
			{
				retval=null;
			}
			else
			{
				if(this.__savedBuildingList!=null)
				{
					retval=this.__savedBuildingList;
				}
				else
				{
					// Each building is 9 bytes after an Int16 count, followed by a UInt16 count of
					// (UInt16 index, UInt32 time) pairs. Example: three buildings where building 1
					// was collected at 500 gives 2 + 27 + 2 + 6 = 37 bytes, with the single pair
					// (1, 500).
					List<BuildingData> result=new List<BuildingData>();
					this.buildingStream.Seek(0L,SeekOrigin.Begin);
					BinaryReader br=new BinaryReader(this.buildingStream);
					short nBuildings=br.ReadInt16();
					for(int i=0;i<(int)nBuildings;i++)
					{
						BuildingData bd=new BuildingData();
						bd.buildingId=br.ReadUInt32();
						bd.xpos=br.ReadInt16();
						bd.ypos=br.ReadInt16();
						bd.level=br.ReadByte();
						result.Add(bd);
					}
					ushort nCollected=br.ReadUInt16();
					for(int j=0;j<(int)nCollected;j++)
					{
						ushort bdRef=br.ReadUInt16();
						// The index refers to a position in the list just decoded, so it must be
						// smaller than nBuildings.
						result[(int)bdRef].resourceCollectedAt=br.ReadUInt32();
					}
					this.__savedBuildingList=result;
					retval=result;
				}
			}
			return retval;
		}
		set
		{
			// The cache is cleared rather than set to value, so the next read decodes a fresh list
			// from the new stream.
			__savedBuildingList=null;
			this.buildingStream=new MemoryStream();
			BinaryWriter bw=new BinaryWriter(this.buildingStream);
			Dictionary<ushort,uint> extras=new Dictionary<ushort, uint>();
			bw.Write((short)value.Count);
			for(int i=0;i<value.Count;i++)
			{
				BuildingData bd=value[i];
				bw.Write(bd.buildingId);
				bw.Write(bd.xpos);
				bw.Write(bd.ypos);
				bw.Write(bd.level);
				// Zero means never collected, so only nonzero times take up space as index and
				// time pairs.
				if(bd.resourceCollectedAt!=0)
				{
					extras[(ushort)i]=bd.resourceCollectedAt;
				}
			}
			bw.Write((ushort)extras.Count);
			foreach(KeyValuePair<ushort,uint> kvp in extras)
			{
				bw.Write(kvp.Key);
				bw.Write(kvp.Value);
			}
		}
	}

	[DynamoDBIgnore]
	private sbyte _planetLevel;
	[DynamoDBIgnore]
	public short currentlyBuilding;
	[DynamoDBIgnore]
	public uint upgradeStarted;
	[DynamoDBIgnore]
	public MemoryStream buildingStream;
	[DynamoDBIgnore]
	public string _npcTerrainName;
	[DynamoDBIgnore]
	private List<BuildingData> __savedBuildingList;
};

public static class GalaxyDataUtility
{
	public enum eGetPlanetLevelOptions
	{
		CAN_USE_CACHED_DATA,
		NEED_ACTUAL_DATA
	};
	public static bool isExplored(short areaIndex)
	{
		return Player.instance.IsAreaDiscovered(areaIndex);
	}

	public static GalaxyData.Opponent GetOpponent(short planetId)
	{
		return Player.instance.galaxyData == null ? null : Player.instance.galaxyData.enemyPlanets.Find(delegate(GalaxyData.Opponent x)
		{
			return x.planetId == planetId;
		});
	}

	/// <summary>
	/// Prefers the planet's loaded data. Otherwise it uses the galaxy level cache, but only when
	/// the options allow cached data. -1 means no level is known.
	/// </summary>
	public static short getPlanetLevel(Planet planet, GalaxyDataUtility.eGetPlanetLevelOptions options)
	{
		short result;
		if (planet.data != null)
		{
			result = planet.data.planetLevel;
		}
		else
		{
			if (Player.instance.galaxyData != null && options == GalaxyDataUtility.eGetPlanetLevelOptions.CAN_USE_CACHED_DATA)
			{
				GalaxyData.LevelCache levelCache = Player.instance.galaxyData.planetLevelCache.Find(delegate(GalaxyData.LevelCache x)
				{
					return x.planetId == planet.planetid;
				});
				if (levelCache != null)
				{
					result = levelCache.level;
					return result;
				}
			}
			result = -1;
		}
		return result;
	}
}
/// <summary>
/// Holds the planet array and the homebase found in it, and keeps the galaxy level cache in step
/// with level changes on planet data.
/// </summary>
public class PlanetController : Singleton<PlanetController>
{

	private Planet[] m_Planets;
	private Planet m_Homebase;
	public Planet Homebase
	{
		get
		{
			return this.m_Homebase;
		}
	}

	public Planet[] Planets
	{
		get
		{
			return this.m_Planets;
		}
		set
		{
			this.m_Planets = value;
			// Each assignment reruns init, which registers the cache listener and searches the new
			// array for the homebase again.
			this.init();
		}
	}
	public override void OnApplicationQuit()
	{
	}
	/// <summary>
	/// m.data carries the planet ID posted by PlanetData.planetLevel. The profile is saved only
	/// when an entry is added or its level actually changes.
	/// </summary>
	public void onUpdateCache(IMessage m)
	{
		short pid = (short)m.data;
		PlanetData d = getPlanet(pid).data;
		GalaxyData g = Player.instance.galaxyData;
        if (g!=null && d!=null)
		{
			GalaxyData.LevelCache f = g.planetLevelCache.Find(delegate(GalaxyData.LevelCache x)
			{
				return x.planetId == pid;
			});
			if (f == null)
			{
				g.planetLevelCache.Add(new GalaxyData.LevelCache
				{
					planetId = pid,
					level = d.planetLevel
				});
				GameController.instance.SavePlayerData(GameController.SaveFlags.Profile,false);
			}
			else if (f.level != d.planetLevel)
			{
				f.level = d.planetLevel;
				GameController.instance.SavePlayerData(GameController.SaveFlags.Profile,false);
			}
		}
	}

	private void init()
	{
		MessageDispatcher.addListener(PlanetData.PLANET_CACHE_SAVE, onUpdateCache);
		this.m_Homebase = Array.Find<Planet>(this.Planets, (Planet x) => x.isHomeBase());
	}

	/// <summary>
	/// Array.Find returns null when no planet has the ID.
	/// </summary>
	public Planet getPlanet(short planetId)
	{
		return Array.Find<Planet>(this.Planets, (Planet x) => x.planetid == planetId);
	}

	public Planet getPlanet(string planetName)
	{
		Planet planet = Array.Find<Planet>(this.Planets, (Planet x) => x.planetName == planetName);
		return planet;
	}
}
