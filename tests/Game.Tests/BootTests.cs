/*
 * Boot tests that start the game from its boot object and step frames until the start path
 * settles. The first test boots offline and checks that the profile is loaded and that the scenes
 * are requested in order. The second boots with the cloud for a stored id that has no profile,
 * which yields a new profile under that id. The third raises the version the server requires
 * before booting, so the boot stops in WarmingUp with the loading screen's mismatch message.
 */
using Amazon.DynamoDBv2.Model;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The start's path: boot object -> WarmingUp -> Login -> GalaxyMapLoading.
public class BootTests : GameTest
{
    [Fact]
    public void OfflineBootLoadsTheProfileAndRequestsTheScenes()
    {
        var scenes = new List<string>();
        // The handler is added before boot so it records every scene the boot loads, in order.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => scenes.Add(scene.name);
        GameController controller = boot();
        frames(20);

        Assert.Equal(GameController.StateID.GalaxyMapLoading, controller.state);
        Assert.Equal(Player.ePlayerLoadingState.LOADED, Player.LoadingState);
        Assert.Equal(1, PrefabSingleton<Player>.instance.m_xpLevel);
        Assert.Equal(new[] { "loadingscreen", "uiscene", "galaxymap_tutorial", "planet" }, scenes);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void CloudBootWithoutAStoredProfileStartsANewOne()
    {
        // Player id 7 is stored but no profile is saved for it, so the cloud boot has to create a
        // new profile under that id.
        Player.storePlayerID(7);
        GameController controller = boot(useAmazonCloud: true);
        frames(20);

        Assert.Equal(GameController.StateID.GalaxyMapLoading, controller.state);
        Assert.Equal(7u, PrefabSingleton<Player>.instance.m_playerProfile.playerid);
    }

    [Fact]
    public void ServerVersionMismatchHaltsWithTheLoadingScreenMessage()
    {
        // The server now requires the next version of the game.
        new Amazon.DynamoDBv2.AmazonDynamoDBClient(null, Amazon.RegionEndpoint.USEast1).UpdateItemAsync(new UpdateItemRequest
        {
            TableName = "NextPlayerID",
            Key = new Dictionary<string, AttributeValue> { { "NextID", new AttributeValue { S = "Version" } } },
            UpdateExpression = "ADD ID :myval",
            ExpressionAttributeValues = new Dictionary<string, AttributeValue> { { ":myval", new AttributeValue { N = "1" } } },
        }, null);
        // Two frames let the asynchronous update complete before the boot reads the version.
        frames(2);

        GameController controller = boot();
        frames(20);

        // The boot must stay in WarmingUp and show the message window. Its title is compared to
        // the localized term without regard to case.
        Assert.Equal(GameController.StateID.WarmingUp, controller.state);
        Assert.True(get<GameObject>(LoadingScreen.instance, "m_messageWindow").activeSelf);
        Assert.Equal(I2.Loc.LocalizationManager.GetTermTranslation("Loading screen/ServerVersionMismatch/Title"),
            get<UnityEngine.UI.Text>(LoadingScreen.instance, "m_messageTitleText").text, ignoreCase: true);
    }
}
