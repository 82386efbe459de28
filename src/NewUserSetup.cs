/*
 * Creates a new player account through a chain of asynchronous cloud saves: a player id from an
 * atomic counter or a forced one, then the login record, the home planet, the profile and an event
 * upload. Each step stores its successor in NextFunc before starting its save, and the shared
 * SaveResult handler runs that successor on success. A failed id request, or a failed save
 * reported through SaveResult, ends the chain with callback(false), while SaveFinished reports
 * true. SetupNewUser starts the chain, and callback must be assigned before it is called.
 */
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using System.Collections.Generic;

public class NewUserSetup 
{
    public string username;
    public string passwd;
    public string email;
    public uint playerid;
    public uint race;

    public delegate void newUserReady(bool success);
    public newUserReady callback;
    private delegate void nextFunction();

    /// <summary>
    /// The step to run once the current save succeeds; each step overwrites it, so one instance can
    /// drive only one chain at a time.
    /// </summary>
    private nextFunction NextFunc;
    public PlanetData Homebase;

    /// <summary>
    /// On success it advances to whichever step was stored last; on failure it stops the chain.
    /// </summary>
    private void SaveResult(AmazonDynamoDBResult result)
    {
        if(result.Exception == null)
        {
            UnityEngine.Debug.Log("NewUser: " + NextFunc);
            NextFunc();
        }
        else
        {
            callback(false);
        }
    }

    public void SaveFinished()
    {
        callback(true);
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "SetupNewUser all save finished");
    }

    public void SaveEventQueue()
    {
        NextFunc = new nextFunction(SaveFinished);

        NullEvent nullEvent = new NullEvent();
        // The callback advances to SaveFinished without reading Result, so this step always leads
        // to a reported success.
        OfflineEventTools.UploadEvent(Player.m_playerid, nullEvent, (AmazonServiceResult<UpdateItemRequest, UpdateItemResponse> Result) => 
        {
            NextFunc();
        }, true);
    }

    public void SavePlayerProfileTable()
    {
        NextFunc = new nextFunction(SaveEventQueue);

        MyPlayerProfileTable mpft;
        mpft = new MyPlayerProfileTable
        {
            playerid = Player.m_playerid,
            name = username,
            race = (byte)race,
            carbon         = NewUserPrefab.instance.StartingCarbon,
            iridium        = NewUserPrefab.instance.StartingIridium,
            quanta         = NewUserPrefab.instance.StartingQuanta,
            iridiumLastCollected = TimeUtil.UtcNowInUnix(),
            carbonLastCollected = TimeUtil.UtcNowInUnix(),
            uraniumLastCollected = TimeUtil.UtcNowInUnix(),
            lastInvasion = 0,
            dailyRewardLastCollected = Player.instance.getTodaysDailyRewardUnixTime(),
            currentRank = 0,
            tutorialState = StoryController.instance.InTutorialHack == StoryController.eTutorialStates.NotInTutorial ? (byte)2 : (byte)0,
            extraMedalPool = NewUserPrefab.ExtraMedalGainInitialPoolSize,
            galaxyData = new GalaxyData(),
            homebase = Homebase
        };

        // The local profile is replaced before the save completes, so it holds these values even
        // if the save then fails.
        Player.instance.m_playerProfile = new PlayerProfileData();
        Player.instance.m_playerProfile.SetPlayerProfileTable(mpft);
        
        AmazonCloud.instance.saveAsync<MyPlayerProfileTable>(mpft, SaveResult);
    }

    public void SaveHomebase()
    {
        NextFunc = new nextFunction(SavePlayerProfileTable);
        // In the tutorial, a fixed planet layout is saved instead of the race's home scene.
        if (StoryController.instance.InTutorialHack != StoryController.eTutorialStates.NotInTutorial)
        {
            Homebase = Matchmaking.SavePlanetFromTxtToAWS(playerid, 0, "900_a1_01_jt", 0, 0, SaveResult);
        }
        else
        {
            // Race 1 gets the Terran scene and any other value gets the Alterian one.
            Homebase = Matchmaking.SavePlanetFromTxtToAWS(playerid, (short)0, race == 1 ? NewUserPrefab.instance .TerranScene.name : NewUserPrefab.instance.AlterianScene.name, 0, 0, SaveResult);
        }
    }

    public void SavePlayerTable()
    {
        NextFunc = new nextFunction(SaveHomebase);

        PlayerTable pt = new PlayerTable
        {
            username = username,
            email = email,
            password = passwd,
            playerid = playerid
        };

        AmazonCloud.instance.saveAsync<PlayerTable>(pt, SaveResult);        
    }
   
    public void OnPlayerID(AmazonServiceResult<UpdateItemRequest, UpdateItemResponse> asc)
    {
        if (asc.Exception == null)
        {
            // Because the request asks for UPDATED_NEW, Attributes holds the incremented ID, and
            // its numeric string becomes the new id.
            Player.m_playerid = uint.Parse(asc.Response.Attributes["ID"].N);
            playerid = Player.m_playerid;
            SavePlayerTable();
        }
        else
        {
            callback(false);
        }
    }

    public void GetPlayerID()
    {
        // ADD increments the counter atomically on the single NextID item, so concurrent sign-ups
        // get distinct ids; for example, a stored 41 becomes 42 and 42 is returned.
        UpdateItemRequest request = new UpdateItemRequest
        {
            TableName = "NextPlayerID",
            Key = new Dictionary<string, AttributeValue>() 
            { 
                { "NextID", new AttributeValue { S = "NextID" } }
            },
            ExpressionAttributeValues = new Dictionary<string, AttributeValue>() 
            {
                { ":myval", new AttributeValue {N = "1"} }
            },
            UpdateExpression = "ADD ID :myval",
            ReturnValues = "UPDATED_NEW"
        };

        AmazonCloud.instance.updateItem(request, OnPlayerID);
    }

    public void SetupNewUser()
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "SetupNewUser started");
        Playfab.instance.ForceNewUser = true;

        // A forced id skips the counter entirely, while zero means a new id is requested.
        if(NewUserPrefab.instance.forceUserId > 0)
        {
            Player.m_playerid = NewUserPrefab.instance.forceUserId;
            playerid = Player.m_playerid;
            SavePlayerTable();
        }
        else
        {
            GetPlayerID();
        }
    }
}
