/*
 * Drives a launcher's account screens: it switches between an array of UI panels, checks form
 * input, sends JSON requests through ApiCaller to paths under baseUrl, and turns each reply into a
 * colored status message plus a screen change. A successful login of any kind stores the raw reply
 * body under the PlayerPrefs key "session", which Start reads back through CheckForSession to
 * choose the first screen and fill the user panel. Every request handler decodes a failed reply in
 * the same order: an ErrorResponse with an inner error object first, then a ServerErrorResponse
 * message, then a fixed fallback text. OAuth logins take two steps: RequestAuthCode obtains a code
 * through a local redirect listener, and the provider method exchanges that code, with a TimeOut
 * timer scheduled by Invoke and cancelled from the callback. All status messages share one hide
 * coroutine, so only the newest message's five-second timer runs.
 */
using System;
using System.Collections;
using UnityEngine;
using TMPro;
using UnityEngine.Networking;
using UnityEngine.UI;

public class AuthHandler : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the instance that woke most recently; nothing in this class clears it when
    /// the object is destroyed.
    /// </summary>
    public static AuthHandler instance;
    /// <summary>
    /// Prefix for every endpoint. Paths such as "users/login" are appended with no separator, so a
    /// base ending in "api/" yields "api/users/login", and a base without a trailing slash would
    /// run the two parts together.
    /// </summary>
    public string baseUrl;

    /// <summary>
    /// Redirect listener for the OAuth login in progress. RequestAuthCode sets it and TimeOut reads
    /// it, so TimeOut can stop the listener and then drop the reference.
    /// </summary>
    private CallbackManager callback;
    /// <summary>
    /// Handle of the running ErrorHide coroutine, kept so that Error can stop it before starting a
    /// new one.
    /// </summary>
    private Coroutine errorHide;
    /// <summary>
    /// Address handed to Application.OpenURL by OpenSocialNetwork.
    /// </summary>
    public string socialNetwork;
    /// <summary>
    /// Seconds passed to Invoke before TimeOut runs during an OAuth login; the default of 240 gives
    /// the user four minutes to finish in the browser.
    /// </summary>
    public float timeoutLogin = 240f;


    [Header("Screens")]
    public GameObject errorPanel;
    /// <summary>
    /// Panels toggled by ShowScreen; every screen number used in this class is an index into this
    /// array.
    /// </summary>
    public GameObject[] screens;
    public GameObject termsScreen;
    public GameObject errorTermsScreen;
    public GameObject loadingPanel;
    /// <summary>
    /// Target of OnBackButton. It is not a history stack, only the single value the last ShowScreen
    /// call received as prevIndex.
    /// </summary>
    private int PrevScreenIndex;
    private int CurrentScreenIndex;
    /// <summary>
    /// Visible while an OAuth login waits for the browser redirect, and hidden again when the code
    /// arrives, the request fails or TimeOut runs.
    /// </summary>
    public GameObject cancelLoginButton;


    [Header("Signup")]
    public TMP_InputField signEmail;
    public TMP_InputField signPassword;
    public TMP_InputField signUsername;
    public TMP_InputField signConfirmPassword;
    public Toggle newsletter;


    [Header("Auth")]
    public TMP_InputField email;
    public TMP_InputField password;
    public Toggle keepMeLogged;

    [Header("Recovery")]
    public TMP_InputField recoverCode;
    public TMP_InputField recoverPassword;
    public TMP_InputField confirmRecoverPassword;

    [Header("Change Email")]
    public TMP_InputField newEmail;
    public TMP_InputField prevEmail;
    public TMP_InputField prevPassword;
    public TMP_InputField newEmailCode;

    [Header("Reedem Code")]
    public TMP_InputField reedemCode;
    public TMP_InputField reedemUsername;

    [Header("Verify")]
    public TMP_InputField verifyEmail;

    [Header("User Information")]
    public GameObject userInformationPanel;
    public TMP_Text userEmail;
    public TMP_Text userUsername;
    public TMP_Text gameTierText;
    
    /// <summary>
    /// The static reference is assigned in Awake, so other components can already reach it in their
    /// own Start, which Unity runs after all Awake calls of the loaded scene.
    /// </summary>
    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Runs after Awake, when all inspector references are in place, so the stored session can be
    /// read and the first screen chosen.
    /// </summary>
    private void Start()
    {
        CheckForSession();
    }

    /// <summary>
    /// Activates only the panel at index and deactivates all others; an index outside the array
    /// hides every panel without throwing. The loading panel is closed here as well, so callers
    /// that switch screens after a request need not hide it themselves. prevIndex is recorded for
    /// OnBackButton and not validated.
    /// </summary>
    public void ShowScreen(int index, int prevIndex)
    {
        for (int i = 0; i < screens.Length; i++)
        {
            screens[i].SetActive(i == index);
        }

        if (loadingPanel.activeSelf)
        {
            loadingPanel.SetActive(false);
        }
        
        CurrentScreenIndex = index;
        PrevScreenIndex = prevIndex;
    }

    /// <summary>
    /// Lets a UI button, which passes a single argument, give both indexes as "current-previous":
    /// "3-1" becomes ShowScreen(3, 1). A string without a dash throws IndexOutOfRangeException, and
    /// a part that is not a number makes int.Parse throw FormatException.
    /// </summary>
    public void OnShowScreenButton(string index)
    {
        string[] indexes = index.Split('-');
        ShowScreen(int.Parse(indexes[0]), int.Parse(indexes[1]));
    }

    /// <summary>
    /// Swaps the two recorded indexes, so pressing back twice returns to the starting screen: with
    /// current 4 and previous 1, back shows 1 and records 4 as previous.
    /// </summary>
    public void OnBackButton()
    {
        ShowScreen(PrevScreenIndex, CurrentScreenIndex);
    }

    #region Session

    /// <summary>
    /// First refills the login form from the "keepLogin" entry, then picks the starting screen from
    /// the "session" entry alone. The session's details are displayed without contacting the
    /// server; Autologin is what checks them remotely.
    /// </summary>
    private void CheckForSession()
    {
        // validate is token is saved
        var session = PlayerPrefs.GetString("session");
        var keepLogin = PlayerPrefs.GetString("keepLogin");
        if (!string.IsNullOrEmpty(keepLogin))
        {
            // keepLogin holds the email and password as JSON. Login writes it when keepMeLogged is
            // on.
            KeepLoginData keepLoginData = JsonUtility.FromJson<KeepLoginData>(keepLogin);
            email.text = keepLoginData.email;
            password.text = keepLoginData.password;
            // With the toggle on, the next successful Login writes the entry again instead of
            // deleting it.
            keepMeLogged.isOn = true;
        }
        
        if (!string.IsNullOrEmpty(session))
        {
            // The stored string is the raw body of the last successful login reply, so its fields
            // are whatever the server sent.
            Session sessionData = JsonUtility.FromJson<Session>(session);
            userInformationPanel.SetActive(true);
            userEmail.text = sessionData.email;
            userUsername.text = sessionData.username;
            // The tier label is a fixed prefix followed by the session's tier value; every login
            // path repeats this format.
            gameTierText.text = $"SOULCOOM {sessionData.tier}";
                
            // Load launcher screen
            ShowScreen(0, 0);
        }
        else
        {
            // Load login screen
            ShowScreen(1, 1);
        }
    }

    #endregion
    
    /// <summary>
    /// Forgets the session but leaves "keepLogin" in place, so remembered credentials stay in the
    /// login fields. The dashes are the placeholders the user panel shows when nobody is logged in.
    /// </summary>
    public void LoginDifferentAccount()
    {
        PlayerPrefs.DeleteKey("session");
        userInformationPanel.SetActive(false);
        userEmail.text = "-";
        userUsername.text = "-";
        gameTierText.text = "-";
        ShowScreen(1, 1);
    }

    /// <summary>
    /// Refreshes the stored session through the server. Every failure branch deletes the stored
    /// session and shows screen 1, so a rejected session is not offered again at the next start.
    /// </summary>
    public void Autologin()
    {
        loadingPanel.SetActive(true);
        var session = PlayerPrefs.GetString("session");
        // With no stored session there is nothing to send, so the method fails locally before any
        // request.
        if (string.IsNullOrEmpty(session))
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Invalid or Expired Session, please login again");
            ShowScreen(1, 0);
            return;
        }

        var sessionData = JsonUtility.FromJson<Session>(session);
        // Only the token part of the stored session is serialized as the request body.
        string payload = JsonUtility.ToJson(sessionData.token);
        string url = baseUrl + "users/autologin";
        ApiCaller apiCaller = new ApiCaller();
        apiCaller.SetHeader("Content-Type", "application/json");
        // The callback gets an error flag and the response body as text; on error the body is
        // decoded for a message to show.
        apiCaller.Post(url, payload, (error, result) =>
        {
            if (error)
            {
                loadingPanel.SetActive(false);
                
                
                // First decoding attempt: a reply whose message holds an inner error object. Code
                // 0 shows the outer message text; any other code shows the inner error's own
                // Message.
                var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                if (errorResponse != null && errorResponse.message.error != null)
                {
                    if (errorResponse.message.error.Code == 0)
                    {
                        Error(errorPanel, errorResponse.message.message);
                    }
                    else
                    {
                        Error(errorPanel, errorResponse.message.error.Message);
                    }

                    // The session is removed whichever message was shown, before returning to the
                    // login screen.
                    PlayerPrefs.DeleteKey("session");
                    ShowScreen(1, 0);
                }
                else
                {
                    // Second attempt, for replies without the inner error object: a flat message
                    // string. If neither shape yields text, the fixed fallback below is shown.
                    var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                    if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                    {
                        Error(errorPanel, serverError.message);
                        PlayerPrefs.DeleteKey("session");
                        ShowScreen(1, 0);
                    }
                    else
                    {
                        Error(errorPanel, "Invalid or Expired Session, please login again");
                        PlayerPrefs.DeleteKey("session");
                        ShowScreen(1, 0);
                    } 
                }
            }
            else
            {
                loadingPanel.SetActive(false);
                
                
                // update session
                PlayerPrefs.SetString("session", result);
                // The new reply replaces the old session, so the next Autologin sends the token
                // from this reply.
                sessionData = JsonUtility.FromJson<Session>(result);
                
                // launch launcher
                ShowScreen(9, 0);
                userInformationPanel.SetActive(true);
                
                userEmail.text = sessionData.email;
                userUsername.text = sessionData.username;
                gameTierText.text = $"SOULCOOM {sessionData.tier}";
                // Error doubles as the success notice: the true flag turns the text green.
                Error(errorPanel, "Login succesful", true);
            }
        });
    }
    
    /// <summary>
    /// The loading panel is shown before validation and hidden again if a field is empty; after
    /// that, only the reply callback in Login hides it.
    /// </summary>
    public void OnLoginButton()
    {
        loadingPanel.SetActive(true);
        if (CheckEmptyFields(email.text, password.text))
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Please fill all the fields");
            
            return;
        }
        
        Login(email.text, password.text);
    }

    /// <summary>
    /// The parameters shadow the input-field members of the same names, so inside the callback
    /// email and password are the strings that were sent, not the fields.
    /// </summary>
    private void Login(string email, string password)
    {
        try
        {
            string url = baseUrl + "users/login";
            ApiCaller apiCaller = new ApiCaller();
            string payload = JsonUtility.ToJson(new LoginPayload { email = email, password = password });
            apiCaller.SetHeader("Content-Type", "application/json");
            apiCaller.Post(url, payload, (error, result) =>
            {
                if (error)
                {
                    loadingPanel.SetActive(false);
                    
                    
                    var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                    if (errorResponse != null && errorResponse.message.error != null)
                    {
                        if (errorResponse.message.error.Code == 0)
                        {
                            Error(errorPanel, errorResponse.message.message);
                        }
                        else
                        {
                            Error(errorPanel, errorResponse.message.error.Message);
                        }

                        // Code 101 moves to screen 6 and copies the address into verifyEmail,
                        // which is the member SendVerifyCode reads on that screen.
                        if (errorResponse.message.error.Code == 101)
                        {
                            ShowScreen(6, 1);
                            verifyEmail.text = email;
                        }
                    }
                    else
                    {
                        var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                        if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                        {
                            Error(errorPanel, serverError.message);
                        }
                        else
                        {
                            // Fallback when the body matches neither error shape.
                            Error(errorPanel, "Invalid email or password, check your credentials");
                        }
                    }
                }
                else
                {
                    // The remember choice applies only after a successful login, so a failed
                    // attempt leaves any earlier stored credentials as they were.
                    if (keepMeLogged.isOn)
                    {
                        var keepLogin = new KeepLoginData
                        {
                            email = email,
                            password = password
                        };
                        PlayerPrefs.SetString("keepLogin", JsonUtility.ToJson(keepLogin));
                    }
                    else
                    {
                        // Turning the toggle off and logging in removes previously remembered
                        // credentials.
                        PlayerPrefs.DeleteKey("keepLogin");
                    }
                    // The whole reply body is kept; CheckForSession and Autologin later parse this
                    // string as a Session.
                    PlayerPrefs.SetString("session", result);
                    Session response = JsonUtility.FromJson<Session>(result);
                    loadingPanel.SetActive(false);
                    // Screen 9 with 1 recorded as previous, so going back from here leads to
                    // screen 1.
                    ShowScreen(9, 1);
                    userInformationPanel.SetActive(true);
                    userEmail.text = response.email;
                    userUsername.text = response.username;
                    gameTierText.text = $"SOULCOOM {response.tier}";
                    Error(errorPanel, "Login succesful, please start the game", true);
                }
            });
        }
        catch (Exception e)
        {
            Debug.LogError($"Error: {e.Message}");
        }
    }

    /// <summary>
    /// Enters screen 9 without any request or stored session. The LauncherManager found in the
    /// scene gets its offline flag set, and the user panel gets placeholder text.
    /// </summary>
    public void OnPlayOfflineButton()
    {
        ShowScreen(9, 1);
        FindObjectOfType<LauncherManager>().offline = true;
        gameTierText.text = "SOULCOOM Offline";
        userInformationPanel.SetActive(true);
        userEmail.text = "-";
        userUsername.text = "Offline User";
    }
    
    #region Signup

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure: empty fields, password mismatch,
    /// username under 4 characters, password under 8. For example, username "abc" with two matching
    /// 12-character passwords fails only the username length check.
    /// </summary>
    public void OnSignupButton()
    {
        loadingPanel.SetActive(true);
        if (CheckEmptyFields(signEmail.text, signPassword.text, signUsername.text, signConfirmPassword.text))
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Please fill all the fields");
            
            return;
        }
        
        if (signPassword.text != signConfirmPassword.text)
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Passwords do not match");
        
            return;
        }
        
        // Length counts UTF-16 code units, so "abcd" passes and "abc" is rejected.
        if (signUsername.text.Length < 4)
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Username must be at least 4 characters long");
        
            return;
        }
        
        // An 8-character password such as "abcdefgh" passes; 7 characters are rejected.
        if (signPassword.text.Length < 8)
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Password must be at least 8 characters long");
        
            return;
        }
        

        Signup(signEmail.text, signPassword.text, signUsername.text, newsletter.isOn);
    }

    /// <summary>
    /// The email format is not checked here; the server's reply alone decides success.
    /// </summary>
    private void Signup(string email, string password, string username, bool newsletter)
    {
        try
        {
            string url = baseUrl + "users/create";
            ApiCaller apiCaller = new ApiCaller();
            var createUserPayload = new CreateUserPayload()
            {
                email = email,
                password = password,
                username = username,
                newsletter = newsletter
            };
            string payload = JsonUtility.ToJson(createUserPayload);
            apiCaller.SetHeader("Content-Type", "application/json");
            apiCaller.Post(url, payload, (error, result) =>
            {
                if (error)
                {
                    loadingPanel.SetActive(false);
                    
                    var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                    if (errorResponse != null && errorResponse.message.error != null)
                    {
                        if (errorResponse.message.error.Code == 0)
                        {
                            Error(errorPanel, errorResponse.message.message);
                        }
                        else
                        {
                            Error(errorPanel, errorResponse.message.error.Message);
                        }
                        
                        // As in Login, code 101 leads to screen 6 with the address prefilled for
                        // verification.
                        if (errorResponse.message.error.Code == 101)
                        {
                            ShowScreen(6, 1);
                            verifyEmail.text = email;
                        }   
                    }
                    else
                    {
                        var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                        if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                        {
                            Error(errorPanel, serverError.message);
                        }
                        else
                        {
                            // Fallback when the body matches neither error shape.
                            Error(errorPanel, "Error creating account, please try again");
                        }
                    }
                }
                else
                {
                    loadingPanel.SetActive(false);
                    
                    Error(errorPanel, "Account created, please check your email to get your verification code", true);
                    
                    // this.email is the login field and the parameter email shadows it, so the new
                    // address is copied into the login form ready for the first login.
                    this.email.text = email;
                    ShowScreen(1, 2);
                }
            });
        }
        catch (Exception e)
        {
            // Unlike Login, an exception while building or sending the request is shown to the
            // user instead of only being logged.
            Error(errorPanel, e.Message);
        }
    }

    #endregion

    #region Verify and Recover

    /// <summary>
    /// A checked toggle closes both terms panels and unchecks itself, so the next time the terms
    /// panel opens the toggle starts unchecked; an unchecked toggle only shows errorTermsScreen.
    /// </summary>
    public void OnCheckAcceptTerms(Toggle toggle)
    {
        if (toggle.isOn)
        {
            termsScreen.SetActive(false);
            errorTermsScreen.SetActive(false);
            toggle.isOn = false;
        }
        else
        {
            errorTermsScreen.SetActive(true);
        }
    }
    
    /// <summary>
    /// The parameter shadows the verifyEmail member; on code 101 the callback copies the
    /// parameter's text into the member so later steps read the same address.
    /// </summary>
    public void RequestVerifyCode(TMP_InputField verifyEmail)
    {
        loadingPanel.SetActive(true);
        string url = baseUrl + "auth/verify";
        if (CheckEmptyFields(verifyEmail.text))
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Please fill all the fields");
            
            return;
        }
        
        ApiCaller apiCaller = new ApiCaller();
        apiCaller.SetHeader("Content-Type", "application/json");
        apiCaller.Get(url + "?email=" + Uri.EscapeDataString(verifyEmail.text), (error, result) =>
        {
            // The loading panel is closed before either branch, so every outcome leaves it hidden.
            loadingPanel.SetActive(false);
            if (error)
            {
                var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                if (errorResponse != null && errorResponse.message.error != null)
                {
                    if (errorResponse.message.error.Code == 0)
                    {
                        Error(errorPanel, errorResponse.message.message);
                    }
                    else
                    {
                        Error(errorPanel, errorResponse.message.error.Message);
                    }
                    
                    if (errorResponse.message.error.Code == 101)
                    {
                        ShowScreen(6, 1);
                        this.verifyEmail.text = verifyEmail.text;
                    }
                }
                else
                {
                    var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                    if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                    {
                        Error(errorPanel, serverError.message);
                    }
                    else
                    {
                        Error(errorPanel, "Error sending code, please check the email and try again");
                    }
                }
            }
            else
            {
                
                Error(errorPanel, "We have sent the verification code, please check your inbox", true);
                // Back to screen 1 with 4 recorded as previous.
                ShowScreen(1, 4);
            }
        });
    }

    /// <summary>
    /// Reads the address from the verifyEmail member, not from a parameter, so that member must
    /// already hold it, either typed in or filled by a code 101 branch of another handler.
    /// </summary>
    public void SendVerifyCode(TMP_InputField codeText)
    {
        loadingPanel.SetActive(true);
        if (CheckEmptyFields(codeText.text, verifyEmail.text))
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Please fill all the fields");
            
            return;
        }
        
        var verifyCodePayload = new VerifyCodePayload()
        {
            email = verifyEmail.text,
            code = codeText.text,
        };
        
        // The body pairs the address with the entered code; it goes by POST to the same path
        // RequestVerifyCode queried by GET.
        string payload = JsonUtility.ToJson(verifyCodePayload);
        string url = baseUrl + "auth/verify";
        ApiCaller apiCaller = new ApiCaller();
        apiCaller.SetHeader("Content-Type", "application/json");
        apiCaller.Post(url, payload, (error, result) =>
        {
            loadingPanel.SetActive(false);
            if (error)
            {
                var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                if (errorResponse != null && errorResponse.message.error != null)
                {
                    if (errorResponse.message.error.Code == 0)
                    {
                        Error(errorPanel, errorResponse.message.message);
                    }
                    else
                    {
                        Error(errorPanel, errorResponse.message.error.Message);
                    }
                    
                    if (errorResponse.message.error.Code == 101)
                    {
                        // This 101 branch leaves verifyEmail as it is, because the address was
                        // read from it.
                        ShowScreen(6, 1);
                    }
                }
                else
                {
                    var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                    if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                    {
                        Error(errorPanel, serverError.message);
                    }
                    else
                    {
                        Error(errorPanel, "Verification error, invalid or expired code");
                    }
                }
            }
            else
            {
                Error(errorPanel, "Verification succesful, login again", true);
                
                // Back to screen 1 with 6 recorded as previous.
                ShowScreen(1, 6);
            }
        });
    }

    /// <summary>
    /// First recovery step: a GET carrying the escaped address, sent to the same path that
    /// SendRecoveryCode later POSTs to.
    /// </summary>
    public void RequestRecoveryCode(TMP_InputField email)
    {
        loadingPanel.SetActive(true);
        if (CheckEmptyFields(email.text))
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Please fill all the fields");
            
            return;
        }
        
        string url = baseUrl + "auth/recover-password";
        ApiCaller apiCaller = new ApiCaller();
        apiCaller.SetHeader("Content-Type", "application/json");
        apiCaller.Get(url + "?email=" + Uri.EscapeDataString(email.text), (error, result) =>
        {
            loadingPanel.SetActive(false);
            if (error)
            {
                var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                if (errorResponse != null && errorResponse.message.error != null)
                {
                    if (errorResponse.message.error.Code == 0)
                    {
                        Error(errorPanel, errorResponse.message.message);
                    }
                    else
                    {
                        Error(errorPanel, errorResponse.message.error.Message);
                    }
                    
                    if (errorResponse.message.error.Code == 101)
                    {
                        ShowScreen(6, 1);
                        // Code 101 copies the entered address into verifyEmail before screen 6 is
                        // shown.
                        verifyEmail.text = email.text;
                    }
                }
                else
                {
                    var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                    if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                    {
                        Error(errorPanel, serverError.message);
                    }
                    else
                    {
                        Error(errorPanel, "Error sending code, please try again");
                    }
                }
            }
            else
            {
                Error(errorPanel, "We have sent the recovery code, please check your inbox", true);
                // On success the flow moves to screen 10 with 5 recorded as previous.
                ShowScreen(10, 5);
            }
        });
    }
    
    /// <summary>
    /// Second recovery step. The email comes from the passed field; only the code and the two
    /// password fields go through the empty check.
    /// </summary>
    public void SendRecoveryCode(TMP_InputField email)
    {
        loadingPanel.SetActive(true);
        if (CheckEmptyFields(recoverCode.text, recoverPassword.text, confirmRecoverPassword.text))
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Please fill all the fields");
            return;
        }
        
        // The only password rule here is that both entries are equal; no length is checked.
        if (recoverPassword.text != confirmRecoverPassword.text)
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Passwords do not match");
            return;
        }
        
        string url = baseUrl + "auth/recover-password";
        ApiCaller apiCaller = new ApiCaller();
        apiCaller.SetHeader("Content-Type", "application/json");
        // One payload carries the address, the emailed code and the new password.
        string payload = JsonUtility.ToJson(new RecoverPasswordPayload { email = email.text, code = recoverCode.text, newPassword = recoverPassword.text });
        apiCaller.Post(url, payload, (error, result) =>
        {
            loadingPanel.SetActive(false);
            if (error)
            {
                var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                if (errorResponse != null && errorResponse.message.error != null)
                {
                    if (errorResponse.message.error.Code == 0)
                    {
                        Error(errorPanel, errorResponse.message.message);
                    }
                    else
                    {
                        Error(errorPanel, errorResponse.message.error.Message);
                    }
                    
                    if (errorResponse.message.error.Code == 101)
                    {
                        ShowScreen(6, 1);
                        verifyEmail.text = email.text;
                    }
                }
                else
                {
                    var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                    if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                    {
                        Error(errorPanel, serverError.message);
                    }
                    else
                    {
                        Error(errorPanel, "Something went wrong, please try again");
                    }
                }
            }
            else
            {
                Error(errorPanel, "Password changed, please login again", true);
                
                // Screen 1 with 7 recorded as previous, so the user logs in with the new password.
                ShowScreen(1, 7);
            }
        });
    }

    #endregion

    #region Change Email

    /// <summary>
    /// First change-email step: sends the new address, the current address and the password.
    /// SendChangeEmailCode sends the same three fields again with the code, so they must keep their
    /// values between the two steps.
    /// </summary>
    public void RequestChangeEmailCode()
    {
        loadingPanel.SetActive(true);
        string url = baseUrl + "auth/emailChange";
        if (CheckEmptyFields(newEmail.text, prevEmail.text, prevPassword.text))
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Please fill all the fields");
            
            return;
        }
        
        ApiCaller apiCaller = new ApiCaller();
        apiCaller.SetHeader("Content-Type", "application/json");
        // In the payload, email is the new address and prev_email the current one.
        string payload = JsonUtility.ToJson(new ChangeEmailPayload { email = newEmail.text, password = prevPassword.text, prev_email = prevEmail.text });
        apiCaller.Post(url, payload, (error, result) =>
        {
            loadingPanel.SetActive(false);
            if (error)
            {
                var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                if (errorResponse != null && errorResponse.message.error != null)
                {
                    if (errorResponse.message.error.Code == 0)
                    {
                        Error(errorPanel, errorResponse.message.message);
                    }
                    else
                    {
                        Error(errorPanel, errorResponse.message.error.Message);
                    }
                    
                    if (errorResponse.message.error.Code == 101)
                    {
                        ShowScreen(6, 1);
                        // Here 101 prefills verifyEmail with the current address, not the new one.
                        verifyEmail.text = prevEmail.text;
                    }
                }
                else
                {
                    var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                    if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                    {
                        Error(errorPanel, serverError.message); 
                    }
                    else
                    {
                        Error(errorPanel, "something went wrong, please try again");
                    }
                }
            }
            else
            {
                Error(errorPanel, "We have sent the change email code, please check your inbox", true);
                // On success, screen 11 with 8 recorded as previous.
                ShowScreen(11, 8);
            }
        });
    }
    
    /// <summary>
    /// Second change-email step. The empty check covers all four fields because the server receives
    /// all of them again.
    /// </summary>
    public void SendChangeEmailCode()
    {
        loadingPanel.SetActive(true);
        string url = baseUrl + "auth/emailChange/confirm";
        if (CheckEmptyFields(newEmail.text, prevEmail.text, prevPassword.text, newEmailCode.text))
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Please fill all the fields");
            return;
        }
        
        ApiCaller apiCaller = new ApiCaller();
        apiCaller.SetHeader("Content-Type", "application/json");
        // The payload repeats the first step's fields and adds the emailed code.
        string payload = JsonUtility.ToJson(new ConfirmEmailChangePayload { email = newEmail.text, password = prevPassword.text, prev_email = prevEmail.text, code = newEmailCode.text });
        apiCaller.Post(url, payload, (error, result) =>
        {
            loadingPanel.SetActive(false);
            if (error)
            {
                var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                if (errorResponse != null && errorResponse.message.error != null)
                {
                    if (errorResponse.message.error.Code == 0)
                    {
                        Error(errorPanel, errorResponse.message.message);
                    }
                    else
                    {
                        Error(errorPanel, errorResponse.message.error.Message);
                    }
                    
                    if (errorResponse.message.error.Code == 101)
                    {
                        ShowScreen(6, 1);
                        verifyEmail.text = prevEmail.text;
                    }
                }
                else
                {
                    var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                    if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                    {
                        Error(errorPanel, serverError.message);
                    }
                    else
                    {
                        Error(errorPanel, "something went wrong, please try again");
                    }
                }
            }
            else
            {
                Error(errorPanel, "Email changed, please login again", true);
                
                // Screen 1 with 11 recorded as previous, after the message asking for a new login.
                ShowScreen(1, 11);
            }
        });
    }

    #endregion

    #region Reedem Code
    
    /// <summary>
    /// Submits only a username and a code; no stored session takes part in the request. On success
    /// it shows screen 1 with 3 recorded as previous.
    /// </summary>
    public void ReedemCode()
    {
        loadingPanel.SetActive(true);
        string url = baseUrl + "utils/code-submit";
        if (CheckEmptyFields(reedemCode.text, reedemUsername.text))
        {
            loadingPanel.SetActive(false);
            Error(errorPanel, "Please fill all the fields");
            return;
        }
        
        ApiCaller apiCaller = new ApiCaller();
        apiCaller.SetHeader("Content-Type", "application/json");
        string payload = JsonUtility.ToJson(new RedeemCodePayload { username = reedemUsername.text, code = reedemCode.text });
        apiCaller.Post(url, payload, (error, result) =>
        {
            loadingPanel.SetActive(false);
            if (error)
            {
                var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                if (errorResponse != null && errorResponse.message.error != null)
                {
                    if (errorResponse.message.error.Code == 0)
                    {
                        Error(errorPanel, errorResponse.message.message);
                    }
                    else
                    {
                        Error(errorPanel, errorResponse.message.error.Message);
                    }
                    
                    if (errorResponse.message.error.Code == 101)
                    {
                        // This 101 branch switches to screen 6 without filling verifyEmail, since
                        // no address is known here.
                        ShowScreen(6, 1);
                    }
                }
                else
                {
                    var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                    if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                    {
                        Error(errorPanel, serverError.message);
                    }
                    else
                    {
                        Error(errorPanel, "something went wrong, please try again");
                    }
                }
            }
            else
            {
                Error(errorPanel, "Code reedemed, please login again", true);
                
                ShowScreen(1, 3);
            }
        });
    }
    
    #endregion

    #region OAuth Login

    /// <summary>
    /// Each provider method runs the same sequence: show the loading panel and cancel button,
    /// schedule TimeOut, obtain a code through RequestAuthCode, then exchange it at the provider's
    /// endpoint. CancelInvoke runs on both outcomes of the code step, so the timer limits only the
    /// wait for the browser redirect, not the exchange request.
    /// </summary>
    public void AuthenticateGoogle()
    {
        loadingPanel.SetActive(true);
        cancelLoginButton.SetActive(true);
        Invoke(nameof(TimeOut), timeoutLogin);
        RequestAuthCode("google", (error, payload, redirectUrl) =>
        {
            if (error)
            {
                CancelInvoke(nameof(TimeOut));
                // On this branch payload holds error text; when the failure came from the server,
                // RequestAuthCode replaces this message with a decoded one right after.
                Error(errorPanel, "error: " + payload);
                loadingPanel.SetActive(false);
                cancelLoginButton.SetActive(false);
            }
            else
            {
                CancelInvoke(nameof(TimeOut));
                cancelLoginButton.SetActive(false);
                string url = baseUrl + "oauth/google-auth";
                ApiCaller apiCaller = new ApiCaller();
                apiCaller.SetHeader("Content-Type", "application/json");
                // The code from the redirect becomes the query value of the exchange request.
                apiCaller.Get(url + "?code=" + payload, (requestError, result) =>
                {
                    loadingPanel.SetActive(false);
                    if (requestError)
                    {
                        var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                        if (errorResponse != null && errorResponse.message.error != null)
                        {
                            if (errorResponse.message.error.Code == 0)
                            {
                                Error(errorPanel, errorResponse.message.message);
                            }
                            else
                            {
                                Error(errorPanel, errorResponse.message.error.Message);
                            }
                        }
                        else
                        {
                            var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                            if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                            {
                                Error(errorPanel, serverError.message);
                            }
                            else
                            {
                                Error(errorPanel, "something went wrong, please try again");
                            }
                        }
                    }
                    else
                    {
                        // save token 
                        PlayerPrefs.SetString("session", result);
                        // Parsed only to fill the user panel; the raw string is what was stored.
                        Session response = JsonUtility.FromJson<Session>(result);
                        
                        // load launcher screen
                        loadingPanel.SetActive(false);
                        // Screen 9 with 1 recorded as previous, as after a password login.
                        ShowScreen(9, 1);
                        userInformationPanel.SetActive(true);
                        
                        userEmail.text = response.email;
                        userUsername.text = response.username;
                        gameTierText.text = $"SOULCOOM {response.tier}";
                        Error(errorPanel, "Login succesful, please start the game", true);
                    }
                });
            }
        }); 
    }

    /// <summary>
    /// Same sequence as AuthenticateGoogle, using "patreon" for the code request and the patreon
    /// exchange path.
    /// </summary>
    public void AuthenticatePatreon()
    {
        loadingPanel.SetActive(true);
        cancelLoginButton.SetActive(true);
        Invoke(nameof(TimeOut), timeoutLogin);
        RequestAuthCode("patreon", (error, payload, redirectUrl) =>
        {
            if (error)
            {
                CancelInvoke(nameof(TimeOut));
                Error(errorPanel, "error: " + payload);
                loadingPanel.SetActive(false);
                cancelLoginButton.SetActive(false);
            }
            else
            {
                CancelInvoke(nameof(TimeOut));
                cancelLoginButton.SetActive(false);
                string url = baseUrl + "oauth/patreon-auth";
                ApiCaller apiCaller = new ApiCaller();
                apiCaller.SetHeader("Content-Type", "application/json");
                apiCaller.Get(url + "?code=" + payload, (requestError, result) =>
                {
                    loadingPanel.SetActive(false);
                    if (requestError)
                    {
                        var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                        if (errorResponse != null && errorResponse.message.error != null)
                        {
                            if (errorResponse.message.error.Code == 0)
                            {
                                Error(errorPanel, errorResponse.message.message);
                            }
                            else
                            {
                                Error(errorPanel, errorResponse.message.error.Message);
                            }
                        }
                        else
                        {
                            var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                            if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                            {
                                Error(errorPanel, serverError.message);
                            }
                            else
                            {
                                Error(errorPanel, "something went wrong, please try again");
                            }
                        }
                    }
                    else
                    {
                        // The stored reply becomes the session that CheckForSession and Autologin
                        // read later.
                        PlayerPrefs.SetString("session", result);
                        Session response = JsonUtility.FromJson<Session>(result);
                        
                        loadingPanel.SetActive(false);
                        ShowScreen(9, 1);
                        userInformationPanel.SetActive(true);
                        
                        userEmail.text = response.email;
                        userUsername.text = response.username;
                        gameTierText.text = $"SOULCOOM {response.tier}";
                        Error(errorPanel, "Login succesful, please start the game", true);
                    }
                });
            }
        }); 
    }
    
    /// <summary>
    /// Same sequence again, except that the exchange also sends, escaped, the redirect address the
    /// code was issued for, which is why RequestAuthCode hands that address back.
    /// </summary>
    public void AuthenticateSubstar()
    {
        loadingPanel.SetActive(true);
        cancelLoginButton.SetActive(true);
        Invoke(nameof(TimeOut), timeoutLogin);
        RequestAuthCode("substar", (error, payload, redirectUrl) =>
        {
            if (error)
            {
                CancelInvoke(nameof(TimeOut));
                Error(errorPanel, "error: " + payload);
                loadingPanel.SetActive(false);
                cancelLoginButton.SetActive(false);
            }
            else
            {
                CancelInvoke(nameof(TimeOut));
                cancelLoginButton.SetActive(false);
                string url = baseUrl + "oauth/substar-auth";
                ApiCaller apiCaller = new ApiCaller();
                apiCaller.SetHeader("Content-Type", "application/json");
                // Both the code and the redirect address go in the query string of this GET.
                apiCaller.Get(url + "?code=" + payload + "&redirectUrl=" + Uri.EscapeDataString(redirectUrl), (requestError, result) =>
                {
                    loadingPanel.SetActive(false);
                    if (requestError)
                    {
                        var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                        if (errorResponse != null && errorResponse.message.error != null)
                        {
                            if (errorResponse.message.error.Code == 0)
                            {
                                Error(errorPanel, errorResponse.message.message);
                            }
                            else
                            {
                                Error(errorPanel, errorResponse.message.error.Message);
                            }
                        }
                        else
                        {
                            var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                            if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                            {
                                Error(errorPanel, serverError.message);
                            }
                            else
                            {
                                Error(errorPanel, "something went wrong, please try again");
                            }
                        }
                    }
                    else
                    {
                        PlayerPrefs.SetString("session", result);
                        Session response = JsonUtility.FromJson<Session>(result);
                        
                        loadingPanel.SetActive(false);
                        ShowScreen(9, 1);
                        userInformationPanel.SetActive(true);
                        
                        userEmail.text = response.email;
                        userUsername.text = response.username;
                        gameTierText.text = $"SOULCOOM {response.tier}";
                        Error(errorPanel, "Login succesful, please start the game", true);
                    }
                });
            }
        }); 
    }
    
    /// <summary>
    /// Gets a provider's sign-in address from the server for a local redirect address, opens it
    /// through CallbackManager and waits for the browser to reach the redirect. onCompleted
    /// receives an error flag, then either the code or an error message, then the redirect address,
    /// which is filled only on success. The path is "oauth/" + authType + "-auth-url", so "google"
    /// requests "oauth/google-auth-url".
    /// </summary>
    public void RequestAuthCode(string authType, Action<bool,string,string> onCompleted)
    {
        var redirectUrl = CallbackManager.GetRedirectUrl();
        if (string.IsNullOrEmpty(redirectUrl))
        {
            // An empty redirect address ends the flow immediately through onCompleted, without any
            // request.
            onCompleted(true, "Could not create redirect url, ports are busy", "");
        }
        else
        {
            string url = baseUrl + "oauth/" + authType + "-auth-url";
            ApiCaller apiCaller = new ApiCaller();
            apiCaller.SetHeader("Content-Type", "application/json");
            // The callback is async so it can await the browser redirect; it returns to its caller
            // at the first await and resumes once the redirect arrives.
            apiCaller.Get(url + "?redirectUrl=" + Uri.EscapeDataString(redirectUrl), async (error, result) =>
            {
                if (error)
                {
                    // Lets the caller close its loading panel and cancel its timeout; the message
                    // shown below then replaces the caller's.
                    onCompleted(true, result, "");
                    var errorResponse = JsonUtility.FromJson<ErrorResponse>(result);
                    if (errorResponse != null && errorResponse.message.error != null)
                    {
                        if (errorResponse.message.error.Code == 0)
                        {
                            Error(errorPanel, errorResponse.message.message);
                        }
                        else
                        {
                            Error(errorPanel, errorResponse.message.error.Message);
                        }
                    }
                    else
                    {
                        var serverError = JsonUtility.FromJson<ServerErrorResponse>(result);
                        if (serverError != null && !string.IsNullOrEmpty(serverError.message))
                        {
                            Error(errorPanel, serverError.message);
                        }
                        else
                        {
                            Error(errorPanel, "something went wrong, please try again");
                        }
                    }
                }
                else
                {
                    // Stored in the field before the await so that TimeOut can reach and stop this
                    // listener while it waits.
                    callback = new CallbackManager(result, redirectUrl);
                    var context = await callback.OpenUrl();

                    // A null context returns without calling onCompleted, so the caller's
                    // scheduled TimeOut stays pending if it has not run yet, and it is what then
                    // closes the loading panel and cancel button.
                    if (context == null)
                    {
                        return;
                    }

                    // The redirect's query string decides the outcome: an error parameter takes
                    // precedence, a missing code is reported together with the whole query, and
                    // otherwise the code goes back with the redirect address.
                    if (context.Request.QueryString.Get("error") != null)
                    {
                        string errorMessage = string.Format("Authorization error: {0}.", context.Request.QueryString.Get("error"));
                        onCompleted(true, errorMessage, "");
                    }
                    else if (context.Request.QueryString.Get("code") == null)
                    {
                        string errorMessage = "Malformed authorization response. " + context.Request.QueryString;
                        onCompleted(true, errorMessage, "");
                    }
                    else
                    {
                        string code = context.Request.QueryString.Get("code");
                        // Success is the only case that passes the redirect address back; the
                        // exchange step for one provider resends it.
                        onCompleted(false, code, redirectUrl);
                    }
                }
            });
        }
    }
    
    /// <summary>
    /// Called by name through Invoke after timeoutLogin seconds; the provider methods cancel it
    /// with CancelInvoke once RequestAuthCode reports. It closes the waiting UI, stops the redirect
    /// listener if one exists and forgets it.
    /// </summary>
    public void TimeOut()
    {
        cancelLoginButton.SetActive(false);
        loadingPanel.SetActive(false);
        if (callback != null)
        {
            callback.StopHttp();
        }
        // Clearing the field means a later TimeOut finds no listener to stop.
        callback = null;
        Error(errorPanel, "Operation cancelled, Timeout");
    }

    #endregion

    #region Utils
    
    /// <summary>
    /// Returns true at the first value that is null or empty; whitespace counts as filled, so " "
    /// passes. Called with no arguments, it returns false.
    /// </summary>
    private bool CheckEmptyFields(params string[] fields)
    {
        foreach (var field in fields)
        {
            if (string.IsNullOrEmpty(field))
            {
                return true;
            }
        }

        return false;
    }

    public void OpenSocialNetwork()
    {
        Application.OpenURL(socialNetwork);
    }

    /// <summary>
    /// Shows any status message, not only errors: red by default, green when success is true. The
    /// panel must carry a TMP_Text component, because the text is set through GetComponent on it.
    /// Every call in this class passes errorPanel.
    /// </summary>
    public void Error(GameObject errorPanel, string error, bool success = false)
    {
        errorPanel.SetActive(true);
        var errorText = errorPanel.GetComponent<TMP_Text>();
        errorText.text = error;
        if (success)
        {
            errorText.color = Color.green;
        }
        else
        {
            errorText.color = Color.red;
        }
        
        // A new message gets its own five seconds, so the hiding of an earlier one is stopped.
        if (errorHide != null)
        {
            StopCoroutine(errorHide);
        }
        // The new coroutine hides this message five seconds after this call.
        errorHide = StartCoroutine(ErrorHide(errorPanel, errorText));
    }

    /// <summary>
    /// After five seconds it hides the panel and empties its text; the color stays as set until the
    /// next Error call sets it again.
    /// </summary>
    private IEnumerator ErrorHide(GameObject errorPanel, TMP_Text errorText)
    {
        yield return new WaitForSeconds(5f);
        errorPanel.SetActive(false);
        errorText.text = String.Empty;
    }

    #endregion
}
