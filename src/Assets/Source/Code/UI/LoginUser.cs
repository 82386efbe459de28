/*
 * Drives the login and registration screen through one static state machine. Start shows the login
 * view and tries Google Play sign-in, Update moves each START state to its PROGRESS state one
 * frame later, and the button handlers act only in the matching PROGRESS state. Username/password
 * login queries a DynamoDB player table and compares MD5 hex digests. Facebook and Google logins
 * go through the Playfab singleton and read back a stored uid, and new accounts are made through
 * NewUserSetup. Each successful path reaches StartGame, which sets LOGINSTATE_LOGIN and destroys
 * this object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Facebook.Unity;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using PlayFab.ClientModels;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;

/// <summary>
/// Class to setup a very stupid login screen.
/// </summary>
public class LoginUser : MonoBehaviour
{
    //Login states
    public enum eLoginState
    {
        /// <summary>
        /// Held before Start runs; isGuiEnabled still counts it as enabled.
        /// </summary>
        LOGINSTATE_INVALID = -1,
        LOGINSTATE_STARTLOGIN = 0,
        LOGINSTATE_LOGINPROGRESS = 1,
        /// <summary>
        /// Numbering continues from 1, so SENDING is 2, STARTREGISTER 3, REGISTERPROGRESS 4,
        /// REGISTERSENDING 5 and LOGIN 6; Update needs each START value plus one to be its PROGRESS
        /// value.
        /// </summary>
        LOGINSTATE_LOGINSENDING,
        LOGINSTATE_STARTREGISTER,
        LOGINSTATE_REGISTERPROGRESS,
        LOGINSTATE_REGISTERSENDING,
        LOGINSTATE_LOGIN
    };

    /// <summary>
    /// Static, so it is shared by every instance and keeps its value after this object is
    /// destroyed.
    /// </summary>
    public static eLoginState LoginState = eLoginState.LOGINSTATE_INVALID;

    /// <summary>
    /// Used by validateFields to check the e-mail field, but only while the state is
    /// REGISTERPROGRESS.
    /// </summary>
    private const string pattern = @"^([0-9a-zA-Z]([\+\-_\.][0-9a-zA-Z]+)*)+@(([0-9a-zA-Z][-\w]*[0-9a-zA-Z]*\.)+[a-zA-Z0-9]{2,17})$";

    /// <summary>
    /// The main user-interface title.
    /// </summary>
    public string title = "User Login";

    /// <summary>
    /// The User Name label for the GUI. Defaults to "E-mail".
    /// </summary>
    public string userNameLabel = "E-mail";

    /// <summary>
    /// The Password label for the GUI. Defauts to "Password".
    /// </summary>
    public string passwordLabel = "Password";

    /// <summary>
    /// Error message when Account Not Found
    /// </summary>
    public string accountNotFound = "That account could not be found.";

    /// <summary>
    /// Error message when Account is Banned
    /// </summary>
    public string accountBanned = "That account has been banned.";

    /// <summary>
    /// Error message when account Password is Invalid.
    /// </summary>
    public string invalidPassword = "Password is invalid (6-24 characters).";

    /// <summary>
    /// Error message when account Username is invalid.
    /// </summary>
    public string invalidUsername = "E-mail is invalid.";

    /// <summary>
    /// Error message displayed when a user's password is wrong.
    /// </summary>
    public string wrongPassword = "Wrong password for that user.";

    //Visual elements
    public Texture2D loginBackground;
    public Texture2D cursor;

    //Next level to play after login
    public string m_nextScene = "battle";
    private string strErrorLabel = string.Empty;
    private GUIStyle strErrorLabelStyle = new GUIStyle();
    private float yStart;
    /// <summary>
    /// Set by InitTutorial from the active toggles and passed to NewUserSetup for both kinds of
    /// registration.
    /// </summary>
    private uint m_race;
    private bool isEmail = true;
    private bool isValidPassword = false;
    private bool passwordsMatch = true;
    private bool returnedError = false;
    /// <summary>
    /// Written back to Time.timeScale when a registration is sent.
    /// </summary>
    static float oriTimeScale;
    public bool debugShowOldGui;
    
    //reference to canvas
    public CanvasGroup m_canvasGroup;

    public Text m_errorText;

    public ToggleGroup m_toggleGroup;

    /// <summary>
    /// Its text is the DynamoDB username for login, the Playfab custom id, and the username for
    /// registration.
    /// </summary>
    public InputField m_userNameField;
    public InputField m_passwordField;
    public InputField m_confirmPasswordField;
    /// <summary>
    /// Read only during registration.
    /// </summary>
    public InputField m_emailField;

    public Button m_loginButton;
    public Button m_registerButton;
    public Button m_switchToLoginButton;
    public Button m_switchToRegisterButton;

    /// <summary>
    /// switchGui shows these in login mode and hides them in register mode; m_showOnlyOnRegister
    /// does the reverse.
    /// </summary>
    public GameObject[] m_showOnlyOnLogin;
    public GameObject[] m_showOnlyOnRegister;

    /// <summary>
    /// Filled by LoginGoogleCoroutine, which polls until the plugin returns a token.
    /// </summary>
    [ThreadStatic] private string accessToken;

    /// <summary>
    /// Unity method called before the first frame. Attempts to setup the states and rewire the login screen.
    /// </summary>
    private void Start()
    {
        strErrorLabelStyle.normal.textColor = Color.red;
        LoginState = eLoginState.LOGINSTATE_STARTLOGIN;
        // Shows the login view and hides the register-only objects.
        switchGui(true);
        Transform obj = this.transform.Find("Panel");
        // Needs a child named Panel: Find returns null otherwise and SetActive would throw.
        obj.gameObject.SetActive(false);
        
        // Google sign-in is tried at once, without waiting for a button press.
        LoginGoogle();
    }

    /// <summary>
    /// Unity method called every frame.  Does nothing since this is all GUI logic.
    /// </summary>
    private void Update()
    {
        // Advances by one enum step: STARTLOGIN (0) becomes LOGINPROGRESS (1), STARTREGISTER (3)
        // becomes REGISTERPROGRESS (4). Code that resets to a START state therefore reopens input
        // on the next frame.
        if (LoginState == eLoginState.LOGINSTATE_STARTLOGIN || LoginState == eLoginState.LOGINSTATE_STARTREGISTER) LoginState++;
    }

    /// <summary>
    /// Checks if the gui should be enabled.
    /// </summary>
    /// <returns></returns>
    private bool isGuiEnabled()
    {
        // Input stays open in every state until StartGame sets LOGIN.
        return LoginState != eLoginState.LOGINSTATE_LOGIN;
    }

    public void onEnterPressed()
    {
        // Enter submits whichever view is active; in the SENDING states it does nothing.
        if (LoginState == eLoginState.LOGINSTATE_LOGINPROGRESS)
        {
            onLoginButton();
        }
        else if (LoginState == eLoginState.LOGINSTATE_REGISTERPROGRESS)
        {
            onRegisterButton();
        }
    }

    private void StartGame()
    {
        Singleton<Playfab>.instance.GetUserStats();

        // Setting LOGIN here closes every button handler through isGuiEnabled.
        LoginState = eLoginState.LOGINSTATE_LOGIN;
        Player.storePlayerID(Player.m_playerid);

        Debug.Log(
            "%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%% LOGIN %%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%");
        Singleton<TrackingManager>.instance.SetUserID();

        // Unity delays destruction until the end of the frame, so the calls below still run.
        Destroy(this.transform.gameObject);
        Singleton<GameStats>.instance.OnLogin();
        var iap = Singleton<IAPController>.instance;
    }
    
    public void onLoginButton()
    {
        // Ignores presses while a request is sending or the register view is open.
        if (!isGuiEnabled() || LoginState != eLoginState.LOGINSTATE_LOGINPROGRESS)
            return;

        // With either field empty nothing is sent and the state stays LOGINPROGRESS.
        if (m_userNameField.text.Length > 0 && m_passwordField.text.Length > 0)
        {
            LoginUserNameAndPassword();
        }
        else
        {
            isValidPassword = false;
        }
    }
    
    public void onFBLoginButton()
    {
        if (!isGuiEnabled() || LoginState != eLoginState.LOGINSTATE_LOGINPROGRESS)
            return;

        LoginFacebook();
    }

    public void onGoogleLoginButton()
    {
        if (!isGuiEnabled())
            return;

        LoginGoogle();
    }

    public void onGameCenterLoginButton()
    {
        if (!isGuiEnabled() || LoginState != eLoginState.LOGINSTATE_LOGINPROGRESS)
            return;

        LoginGameCenter();
    }

    void LoginUserNameAndPassword()
    {
        // SENDING blocks more presses until a callback resets the state.
        LoginState = eLoginState.LOGINSTATE_LOGINSENDING;

        // Find User in db
        var request = new Amazon.DynamoDBv2.Model.QueryRequest
        {
            TableName = "player",
            ReturnConsumedCapacity = "TOTAL",
            KeyConditions = new Dictionary<string, Amazon.DynamoDBv2.Model.Condition>()
            {
                {
                    "username",
                    new Amazon.DynamoDBv2.Model.Condition()
                    {
                        ComparisonOperator = Amazon.DynamoDBv2.ComparisonOperator.EQ,
                        AttributeValueList = new List<Amazon.DynamoDBv2.Model.AttributeValue>()
                        {
                            new Amazon.DynamoDBv2.Model.AttributeValue()
                            {
                                // Matches the username exactly; Limit 1 means at most one item
                                // comes back.
                                S = m_userNameField.text,
                            },
                        },
                    }
                },
            },
            Limit = 1,
        };
        PrefabSingleton<AmazonCloud>.instance.queryAsync(request,
            result =>
            {
                // No matching item resets to STARTLOGIN, which Update turns back into
                // LOGINPROGRESS.
                if (result.Response.Items.Count > 0)
                foreach (var itm in result.Response.Items)
                {
                    UnityEngine.Debug.Log("players item: " + itm.ToString());
                    String pwd = itm["password"].S;
                    // Registration stores the password through the same stringEncrypt, so both
                    // sides are 32-character lowercase hex and plain string equality works.
                    if (pwd == stringEncrypt(m_passwordField.text))
                    {
                        // The id is stored as a DynamoDB number string; Parse throws if it is not
                        // an unsigned integer.
                        Player.m_playerid = UInt32.Parse(itm["playerid"].N);
                        // The login goes on to Playfab only if this state check passes; any
                        // refusal or Playfab error reopens login.
                        Player.checkSetUserState(Player.m_playerid, Player.eUserStateFlag.USER_WANTS_TO_LOG_IN,
                            b =>
                            {
                                if (b)
                                {
                                    Singleton<Playfab>.instance.LoginWithCustomId(m_userNameField.text,
                                        Player.m_playerid, pferror =>
                                        {
                                            if (pferror == null)
                                            {
                                                // Success continues to AuthenticateUnitySocial,
                                                // which always ends in StartGame.
                                                AuthenticateUnitySocial();
                                            }
                                            else
                                            {
                                                LoginState = eLoginState.LOGINSTATE_STARTLOGIN;
                                            }
                                        });
                                }
                                else
                                {
                                    LoginState = eLoginState.LOGINSTATE_STARTLOGIN;
                                }
                            });
                    }
                    else
                    {
                        LoginState = eLoginState.LOGINSTATE_STARTLOGIN;
                    }
                }
                else
                {
                    LoginState = eLoginState.LOGINSTATE_STARTLOGIN;
                }
            });
    }

    void LoginFacebook()
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "LoginFacebook fn entry");
        // A null argument means no error, the same convention as pferror above.
        Singleton<Playfab>.instance.LoginWithFacebook(result =>
        {
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "LoginWithFacebook callback called");
            if (result == null)
            {
                Singleton<Playfab>.instance.GetUserData(Singleton<Playfab>.instance.PlayFabId, 
                    r2 =>
                    {
                        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "GetUserData has result {0}", r2 != null);
                        // No user data means this Playfab account has no game player yet, so one
                        // is created with the Facebook name.
                        if (r2 == null)
                        {
                            RegisterNewSocialUser(Singleton<Playfab>.instance.FacebookName);
                        }
                        else
                        {
                            // A stored uid of 0 is treated like missing data and also triggers
                            // registration.
                            uint playerid = uint.Parse(r2["uid"].Value);
                            if (playerid == 0)
                            {
                                RegisterNewSocialUser(Singleton<Playfab>.instance.FacebookName);
                            }
                            else
                            {
                                Player.m_playerid =  playerid;
                                Player.checkSetUserState(Player.m_playerid,
                                    Player.eUserStateFlag.USER_WANTS_TO_LOG_IN, b =>
                                    {
                                        if (b)
                                            AuthenticateUnitySocial();
                                        else
                                            LoginState = eLoginState.LOGINSTATE_STARTLOGIN;
                                    });
                            }
                        }
                    });
            }
            else
            {
                LoginState = eLoginState.LOGINSTATE_STARTLOGIN;
            }
        });
    }

    void LoginGoogle()
    {
        PlayGamesClientConfiguration config =
            new PlayGamesClientConfiguration.Builder().Build();
        // Activate makes Play Games the platform behind Social.localUser, which the cast in the
        // coroutine depends on.
        PlayGamesPlatform.InitializeInstance(config);
        PlayGamesPlatform.Activate();

        Social.localUser.Authenticate((bool success) =>
        {
            if (success)
            {
                // StartCoroutine is a Unity API for the main thread, so the coroutine is started
                // through the plugin's game-thread helper.
                GooglePlayGames.OurUtils.PlayGamesHelperObject.RunOnGameThread(() =>
                {
                    StartCoroutine(LoginGoogleCoroutine());
                });
            }
            else
            {
                // On failure only a log is written; the state is unchanged, so the other login
                // buttons keep working.
                PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Error,
                    "Google Play authentication failed.");
            }
        });
    }

    IEnumerator LoginGoogleCoroutine()
    {
        accessToken = null;
        // Polls every 0.1 seconds with no limit on attempts until the token is non-null.
        while (true)
        {
            accessToken = PlayGamesPlatform.Instance.GetAccessToken();
            if (accessToken != null)
            {
                break;
            }

            yield return new WaitForSeconds(0.1f);
        }

        PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Normal, "User authenticated by Google Play Games: {0}",
            Social.localUser.userName);
        PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Normal, "User's email: {0}",
            ((PlayGamesLocalUser)Social.localUser).Email);

        // Only whether this token is present is logged; the access token is what goes to Playfab.
        string Token = PlayGamesPlatform.Instance.GetToken();
        PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Normal, "Token received: {0}", !string.IsNullOrEmpty(Token));
        PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Normal, "AccessToken received: {0}", !string.IsNullOrEmpty(accessToken));

        Singleton<Playfab>.instance.LoginWithGoogleAccount(accessToken, result =>
        {
            // A non-null result is an error and reopens login.
            if (result != null)
            {
                LoginState = eLoginState.LOGINSTATE_STARTLOGIN;
                return;
            }
            Singleton<Playfab>.instance.GetUserData(Singleton<Playfab>.instance.PlayFabId,
                r2 =>
                {
                    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "GetUserData has result {0}", r2 != null);
                    if (r2 == null)
                    {
                        // New Google players are registered under their Play Games display name.
                        RegisterNewSocialUser(Social.localUser.userName);
                    }
                    else
                    {
                        uint playerid = uint.Parse(r2["uid"].Value);
                        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "GetUserData uid {0}", playerid);
                        if (playerid == 0)
                        {
                            RegisterNewSocialUser(Social.localUser.userName);
                        }
                        else
                        {
                            Player.m_playerid =  playerid;
                            Player.checkSetUserState(Player.m_playerid,
                                Player.eUserStateFlag.USER_WANTS_TO_LOG_IN,
                                b => 
                                {
                                    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Checking user state login alloweed {0}", b);
                                    if (b)
                                        StartGame();
                                    else
                                        LoginState = eLoginState.LOGINSTATE_STARTLOGIN;
                                });
                        }
                    }
                });
        });
    }

    void LoginGameCenter()
    {
    }

    private void AuthenticateUnitySocial()
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "AuthenticateUnitySocial fn entry");
        Social.localUser.Authenticate((bool authSuccess) =>
        {
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Social.localUser.Authenticate success {0}", authSuccess);

            // StartGame runs below whether authentication succeeded or not; failure is only
            // logged.
            if (true == authSuccess)
            {
            }
            else
            {
                Debug.Log("Auth failed");
            }
            StartGame();
        });
    }

    public void onRegisterButton()
    {
        // Only acts while the register view is accepting input.
        if (!isGuiEnabled() || LoginState != eLoginState.LOGINSTATE_REGISTERPROGRESS)
            return;

        RegisterNewUser();
    }

    void RegisterNewUser()
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "RegisterNewUser fn entry");
        // Runs before validation so m_race and the tutorial flags are set before the setup object
        // reads them.
        InitTutorial();

        // In REGISTERPROGRESS the e-mail pattern and the confirm field are both checked; if either
        // fails nothing is sent and the state stays REGISTERPROGRESS.
        validateFields();
        if (isEmail && passwordsMatch)
        {
            LoginState = eLoginState.LOGINSTATE_REGISTERSENDING;
            Time.timeScale = oriTimeScale;
            returnedError = false;

            var setup = new NewUserSetup
            {
                email = m_emailField.text,
                passwd = stringEncrypt(m_passwordField.text),
                race = m_race,
                username = m_userNameField.text,
                callback = result =>
                {
                    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "SetupNewUser callback called with result {0}", result);
                    // On success the state becomes LOGINPROGRESS so onLoginButton's guard passes
                    // and logs in with the same fields; on failure the register view is reopened.
                    LoginState = result ? eLoginState.LOGINSTATE_LOGINPROGRESS : eLoginState.LOGINSTATE_REGISTERPROGRESS;
                    if (result)
                        onLoginButton();
                    else
                        onSwitchToRegisterButton();
                },
            };
            setup.SetupNewUser();
        }
    }

    void RegisterNewSocialUser(string socialName)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "RegisterNewSocialUser socialName {0}", socialName);
        InitTutorial();
        // Social accounts are created with only a name and race, with no e-mail or password.
        LoginState = eLoginState.LOGINSTATE_REGISTERSENDING;

        var setup = new NewUserSetup
        {
            username = socialName,
            race = m_race,
            callback = result =>
            {
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "NewUserSetup completed");
                LoginState = result ? eLoginState.LOGINSTATE_LOGINPROGRESS : eLoginState.LOGINSTATE_REGISTERPROGRESS;
                if (result)
                {
                    // Stores Player.m_playerid as uid, the value the Facebook and Google paths
                    // later read and parse to find this player.
                    Singleton<Playfab>.instance.UpdateUserData(
                        new Dictionary<string, string> {{"uid", Player.m_playerid.ToString()}});
                    AuthenticateUnitySocial();
                }
                else
                    onSwitchToRegisterButton();
            },
        };
        setup.SetupNewUser();
    }

    void InitTutorial()
    {
        // Defaults are reset first, so the toggles below only have to override them.
        Singleton<StoryController>.instance.InTutorialHack = StoryController.eTutorialStates.NotInTutorial;
        Singleton<GameController>.instance.m_showIntro = false;
        if (m_toggleGroup)
        {
            // Each active toggle is matched by substrings of its name, and a later toggle
            // overwrites m_race set by an earlier one; a name like "TutorialIntro" matches
            // "utorial" and "ntro", giving Terran, TutorialGalaxy and the intro.
            if (Enumerable.Count(m_toggleGroup.ActiveToggles()) > 0)
            {
                foreach (Toggle toggle in m_toggleGroup.ActiveToggles())
                {
                    if (toggle.name.Contains("lterian"))
                    {
                        // Terran
                        m_race = (uint)Player.eRaceType.Alterian;
                    }
                    else if (toggle.name.Contains("erran"))
                    {
                        // Solterian
                        m_race = (uint)Player.eRaceType.Terran;
                    }
                    else if (toggle.name.Contains("utorial"))
                    {
                        // Tutorial
                        m_race = (uint)Player.eRaceType.Terran;
                        Singleton<StoryController>.instance.InTutorialHack = StoryController.eTutorialStates.TutorialGalaxy;
                        if (toggle.name.Contains("ntro"))
                        {
                            Singleton<GameController>.instance.m_showIntro = true;
                        }
                    }
                }
            }
            else
            {
                // Tutorial
                m_race = (uint)Player.eRaceType.Terran;
                Singleton<StoryController>.instance.InTutorialHack = StoryController.eTutorialStates.TutorialGalaxy;
                Singleton<GameController>.instance.m_showIntro = true;
            }
        }
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "InitTutorial race {0}, tutorialHack {1}, showIntro {2}", m_race, Singleton<StoryController>.instance.InTutorialHack.ToString(), Singleton<GameController>.instance.m_showIntro);
    }

    public void onSwitchToRegisterButton()
    {
        if (!isGuiEnabled())
            return;

        // Update moves this to REGISTERPROGRESS on the next frame, and only then does
        // onRegisterButton accept input.
        LoginState = eLoginState.LOGINSTATE_STARTREGISTER;
        switchGui(false);
        // Validation runs while the state is still STARTREGISTER, so the e-mail and confirm checks
        // are forced true here.
        validateFields();
    }

    public void onSwitchToLoginButton()
    {
        if (!isGuiEnabled())
            return;
        LoginState = eLoginState.LOGINSTATE_STARTLOGIN;
        switchGui(true);
        validateFields();
    }

    /// <summary>
    /// UTF-8 bytes are hashed with MD5 and each of the 16 bytes becomes two lowercase hex digits;
    /// for example byte 10 gives "a", padded to "0a". The result is always 32 characters, so the
    /// final PadLeft never adds anything.
    /// </summary>
    private string stringEncrypt(string strToEncrypt)
    {
        UTF8Encoding ue = new UTF8Encoding();
        byte[] bytes = ue.GetBytes(strToEncrypt);
        MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
        byte[] hashBytes = md5.ComputeHash(bytes);
        var hashString = hashBytes.Aggregate(string.Empty,
            (current, t) => current + Convert.ToString(t, 16).PadLeft(2, '0'));
        return hashString.PadLeft(32, '0');
    }

    /// <summary>
    /// Simple helper method to switch between the two GUIs
    /// </summary>
    /// <param name="loginMode"></param>
    private void switchGui(bool loginMode)
    {
        // Null entries in the arrays are skipped.
        foreach (var NextObj in m_showOnlyOnLogin)
        {
            if (NextObj)
            {
                NextObj.SetActive(loginMode);
            }
        }
        foreach (var NextObj in m_showOnlyOnRegister)
        {
            if (NextObj)
            {
                NextObj.SetActive(!loginMode);
            }
        }
        
        // The username field is focused only if something was already selected.
        if(EventSystem.current && (EventSystem.current.currentSelectedGameObject != null))
        {
            m_userNameField.Select();
        }
    }

    /// <summary>
    /// Validates the GUI fields and sets the required flags.
    /// </summary>
    public void validateFields()
    {
        // Outside REGISTERPROGRESS the e-mail and match flags are forced true, so login never
        // checks them.
        isEmail = LoginState != eLoginState.LOGINSTATE_REGISTERPROGRESS || Regex.IsMatch(m_emailField.text, pattern);
        // Accepts 1 to 24 characters.
        isValidPassword = m_passwordField.text.Length >= 1 && m_passwordField.text.Length <= 24;
        passwordsMatch = LoginState != eLoginState.LOGINSTATE_REGISTERPROGRESS || m_passwordField.text == m_confirmPasswordField.text;
    }
}
