/*
 * Tests the login scene's sign-in paths. Each test builds the scene's LoginUser in code, boots
 * against the cloud backend, then presses a button handler or relies on a Facebook or Google
 * account set up before boot. It then checks the controller state, the locally stored player id
 * and the profile. In a fresh store the first player to register gets id 1, and the tests read
 * that id back from the player and events tables in DynamoDB.
 */
using System.Collections.Generic;
using Amazon.DynamoDBv2.Model;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The cloud start without a stored id: the login scene's LoginUser registers or signs the player in, then the boot goes on.
public class LoginTests : GameTest
{
    /// <summary>
    /// Assigned by the scene callback in bootToLogin once the login scene loads, so it can be used
    /// only after bootToLogin has returned.
    /// </summary>
    LoginUser m_login;

    // The login scene's part: LoginUser with its fields, the race toggles and the "Panel" child it hides.
    GameController bootToLogin()
    {
        // The object stays inactive while its components are added, so LoginUser's Awake and
        // OnEnable run only at SetActive(true), after every field they read is set.
        onScene("login", () =>
        {
            GameObject go = new GameObject("Login");
            go.SetActive(false);
            child(go, "Panel");
            m_login = go.AddComponent<LoginUser>();
            m_login.m_userNameField = child(go, "UserName").AddComponent<InputField>();
            m_login.m_passwordField = child(go, "Password").AddComponent<InputField>();
            m_login.m_confirmPasswordField = child(go, "ConfirmPassword").AddComponent<InputField>();
            m_login.m_emailField = child(go, "Email").AddComponent<InputField>();
            m_login.m_toggleGroup = child(go, "Races").AddComponent<ToggleGroup>();
            Toggle terran = child(m_login.m_toggleGroup.gameObject, "ToggleTerran").AddComponent<Toggle>();
            set(terran, "m_Group", m_login.m_toggleGroup);
            // The Terran toggle is joined to the race group by its field before activation and
            // starts on, which is why a registration yields the Terran race.
            terran.isOn = true;
            m_login.m_showOnlyOnLogin = new[] { child(go, "LoginButtons") };
            m_login.m_showOnlyOnRegister = new[] { child(go, "RegisterButtons") };
            go.SetActive(true);
        });
        GameController controller = boot(useAmazonCloud: true);
        frames(10);
        return controller;
    }

    /// <summary>
    /// Fills both password fields with the same text so the passwords match, and reuses the user
    /// name as the email.
    /// </summary>
    void fill(string userName, string password)
    {
        m_login.m_userNameField.text = userName;
        m_login.m_passwordField.text = password;
        m_login.m_confirmPasswordField.text = password;
        m_login.m_emailField.text = userName;
    }

    /// <summary>
    /// The item stays null until the client's callback stores the response's item; the two frames
    /// give that callback time to run.
    /// </summary>
    static Dictionary<string, AttributeValue> row(string table, string keyName, AttributeValue key)
    {
        Dictionary<string, AttributeValue> item = null;
        new Amazon.DynamoDBv2.AmazonDynamoDBClient(null, Amazon.RegionEndpoint.USEast1).GetItemAsync(new GetItemRequest
        {
            TableName = table,
            Key = new Dictionary<string, AttributeValue> { { keyName, key } },
        }, result => item = result.Response.Item);
        frames(2);
        return item;
    }

    [Fact]
    public void RegisteringANewPlayerSetsHimUpAndLogsHimIn()
    {
        GameController controller = bootToLogin();
        m_login.onSwitchToRegisterButton();
        frames(1);
        fill("ann@example.com", "secret");
        m_login.onRegisterButton();
        frames(30);

        Assert.Equal(GameController.StateID.GalaxyMapLoading, controller.state);
        // The id of 1 is kept locally and also written to the player table's playerid, a number
        // attribute whose N holds the string "1".
        Assert.Equal(1u, Player.getStoredPlayerID());
        Assert.Equal("1", row("player", "username", new AttributeValue { S = "ann@example.com" })["playerid"].N);
        PlayerProfileData profile = PrefabSingleton<Player>.instance.m_playerProfile;
        Assert.Equal(1u, profile.playerid);
        Assert.Equal((byte)Player.eRaceType.Terran, profile.race);
        Assert.Equal(1500, profile.iridium);
        Assert.Equal(100, profile.quanta);
        Assert.NotEmpty(profile.homebase.buildings);
        Assert.NotNull(row("events", "playerid", new AttributeValue { N = "1" }));
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void AWrongPasswordIsRefused()
    {
        GameController controller = bootToLogin();
        // The stored password is the lowercase hex MD5 from md5. A wrong password leaves the login
        // in progress, stores no id and keeps the Login state.
        register("bob", passwd: md5("secret"));
        fill("bob", "guess");
        m_login.onLoginButton();
        frames(10);

        Assert.Equal(LoginUser.eLoginState.LOGINSTATE_LOGINPROGRESS, LoginUser.LoginState);
        Assert.Equal(0u, Player.getStoredPlayerID());
        Assert.Equal(GameController.StateID.Login, controller.state);
    }

    [Fact]
    public void FacebookSignInRegistersTheFacebookUser()
    {
        // The account is set before boot and cleared in finally, whatever the outcome, so later
        // tests start without it.
        Facebook.Unity.FB.TestLogIn("42", new Dictionary<string, object> { { "name", "Fay" } });
        try
        {
            GameController controller = bootToLogin();
            m_login.onFBLoginButton();
            frames(30);

            Assert.Equal(GameController.StateID.GalaxyMapLoading, controller.state);
            Assert.Equal("Fay", PrefabSingleton<Player>.instance.m_playerProfile.name);
        }
        finally
        {
            Facebook.Unity.FB.TestLogIn(null, null);
        }
    }

    [Fact]
    public void GoogleSignInOfAKnownPlayerLogsHimIn()
    {
        // No button is pressed: the first boot signs in with this account and registers it as
        // player 1 on its own.
        Social.TestSignIn("g7", "Gus");
        try
        {
            GameController controller = bootToLogin();
            frames(30);
            Assert.Equal(1u, Player.getStoredPlayerID());

            // Next start on a new device: the Google account brings back the same player.
            Player.delStoredPlayerID();
            // With the local id deleted, only the signed-in account can lead the restarted boot
            // back to player 1.
            restart();
            controller = bootToLogin();
            frames(30);

            Assert.Equal(GameController.StateID.GalaxyMapLoading, controller.state);
            Assert.Equal("Gus", PrefabSingleton<Player>.instance.m_playerProfile.name);
            Assert.Equal(1u, Player.getStoredPlayerID());
        }
        finally
        {
            Social.TestSignIn(null, null);
        }
    }

    /// <summary>
    /// Lowercase hex of the MD5 of the UTF-8 bytes, the form in which the wrong-password test
    /// registers its password.
    /// </summary>
    static string md5(string text)
    {
        return System.Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
