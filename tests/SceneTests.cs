/*
 * Drives the sign-up, login, verification, recovery, email change, code redemption and screen
 * navigation of the account scene by feeding scripted input lines through a shared Player, then
 * checking what the scene shows. xUnit builds a new instance for each test, so every test starts
 * with its own Player, and the constructor takes the server and scene from it. Register and LogIn
 * chain sign-up, mailed-code verification and login, so later tests can start from a logged-in
 * account. Some tests read or write the PlayerPrefs keys "session" and "keepLogin" directly, to
 * seed or check saved state.
 */
using System;
using UnityEngine;
using Xunit;

// The account jobs, run through the scene that example/ builds, against the account server
// stand-in.
public class SceneTests : IDisposable
{
    /// <summary>
    /// The "GOLD=Gold" argument pairs with RedeemedCodeRaisesTheTierOnce, where redeeming code GOLD
    /// turns the shown tier into SOULCOOM Gold.
    /// </summary>
    private readonly Player player = new Player("GOLD=Gold");
    private readonly AccountServer server;
    private readonly Scene scene;

    public SceneTests()
    {
        // Taken from the player rather than built here, so the tests act on the same server and
        // scene the player drives.
        server = player.server;
        scene = player.scene;
    }

    public void Dispose()
    {
        // xUnit calls this after each test, so every test's Player is disposed before the next one
        // starts.
        player.Dispose();
    }

    /// <summary>
    /// The lines used in these tests take two forms: "field = value" sets an input, and "Handler
    /// arg" invokes a scene handler, with the lines run in the order given.
    /// </summary>
    private void Do(params string[] lines)
    {
        player.Do(lines);
    }

    /// <summary>
    /// Each part is a line expected in the scene's display, such as "screen: 9" or "message: text
    /// (colour)".
    /// </summary>
    private void Shows(params string[] parts)
    {
        player.Shows(parts);
    }

    // A verified account, made through the sign-up and verification screens.
    private void Register(string email, string password)
    {
        Do("signEmail = " + email, "signUsername = player", "signPassword = " + password, "signConfirmPassword = " + password, "OnSignupButton");
        // The code typed in is whatever server.Mail returns for this email and the "verification"
        // kind, so verification succeeds only with the code the server mailed.
        Do("verifyEmail = " + email, "code = " + server.Mail(email, "verification"), "SendVerifyCode code");
        Shows("message: Verification succesful, login again (green)");
    }

    private void LogIn(string email, string password)
    {
        Do("email = " + email, "password = " + password, "OnLoginButton");
        // A freshly registered account lands on screen 9 with tier Free.
        Shows("screen: 9", "user: " + email + " | player | SOULCOOM Free");
    }

    [Fact]
    public void StartShowsLoginOrTheSavedSession()
    {
        Shows("screen: 1", "user: ", "focus: email");

        // Both keys are seeded before a second Scene is built, and one EngineLoop.Frame lets it
        // start. It must then restore screen 0, the user line, the saved password and the
        // keep-me-logged toggle.
        PlayerPrefs.SetString("session", "{\"email\":\"a@b.c\",\"username\":\"player\",\"tier\":\"Gold\",\"token\":{\"token\":\"t\"}}");
        PlayerPrefs.SetString("keepLogin", "{\"email\":\"a@b.c\",\"password\":\"secret123\"}");
        var saved = new Scene(server.url, "");
        EngineLoop.Frame();
        Assert.Contains("screen: 0", saved.Shown());
        Assert.Contains("user: a@b.c | player | SOULCOOM Gold", saved.Shown());
        Assert.Equal("secret123", saved.auth.password.text);
        Assert.True(saved.auth.keepMeLogged.isOn);
    }

    [Fact]
    public void LoginShowsTheLauncherAndKeepsTheLoginOnlyWhenAsked()
    {
        Register("a@b.c", "secret123");
        Do("keepMeLogged = on");
        LogIn("a@b.c", "secret123");
        Shows("message: Login succesful, please start the game (green)");
        Assert.Contains("secret123", PlayerPrefs.GetString("keepLogin"));
        Assert.Contains("player", PlayerPrefs.GetString("session"));

        // With the toggle off, logging in again clears keepLogin to an empty string.
        Do("keepMeLogged = off", "OnLoginButton");
        Assert.Equal("", PlayerPrefs.GetString("keepLogin"));

        // A quote or backslash in a password stays part of it.
        Register("b@b.c", "se\"cret\\123");
        LogIn("b@b.c", "se\"cret\\123");
    }

    [Fact]
    public void LoginErrorsSayWhatIsWrong()
    {
        Do("email = a@b.c", "OnLoginButton");
        Shows("message: Please fill all the fields (red)");
        // The account is signed up but never verified, so the right password then gives the
        // unverified error and screen 6, with the email copied into verifyEmail.
        Do("signEmail = a@b.c", "signUsername = player", "signPassword = secret123", "signConfirmPassword = secret123", "OnSignupButton");
        Do("password = wrong", "OnLoginButton");
        Shows("message: Invalid email or password (red)", "screen: 1");
        Do("password = secret123", "OnLoginButton");
        Shows("message: Your email is not verified, please verify it (red)", "screen: 6");
        Assert.Equal("a@b.c", scene.auth.verifyEmail.text);
    }

    [Fact]
    public void AutologinUsesTheSavedSessionUntilAnotherAccountIsChosen()
    {
        Register("a@b.c", "secret123");
        LogIn("a@b.c", "secret123");
        // "OnShowScreenButton 0-0" leaves the launcher first, so Autologin has to restore screen 9
        // from the saved session.
        Do("OnShowScreenButton 0-0", "Autologin");
        Shows("screen: 9", "user: a@b.c | player | SOULCOOM Free", "message: Login succesful (green)");

        // The two failure messages differ in case, which tells the path after
        // LoginDifferentAccount apart from a session whose token the server rejects. The rejected
        // token also empties "session".
        Do("LoginDifferentAccount");
        Shows("screen: 1", "user: ");
        Do("Autologin");
        Shows("screen: 1", "message: Invalid or Expired Session, please login again (red)");

        PlayerPrefs.SetString("session", "{\"email\":\"a@b.c\",\"token\":{\"token\":\"expired\"}}");
        Do("Autologin");
        Shows("screen: 1", "message: Invalid or expired session, please login again (red)");
        Assert.Equal("", PlayerPrefs.GetString("session"));
    }

    [Fact]
    public void PlayOfflineMarksTheLauncherOffline()
    {
        Do("OnPlayOfflineButton");
        Shows("screen: 9", "user: - | Offline User | SOULCOOM Offline");
        // The offline flag is read from the LauncherManager found in the scene, not from the
        // display.
        Assert.True(UnityEngine.Object.FindObjectOfType<LauncherManager>().offline);
    }

    [Fact]
    public void SignupChecksEachRuleThenCreatesTheAccountOnce()
    {
        // The rules are checked in order: all fields, matching passwords, username of at least 4
        // ("pla" has 3), then password of at least 8 ("secret1" has 7). Each fix brings up the
        // next error.
        Do("signEmail = a@b.c", "signUsername = pla", "signPassword = secret1", "OnSignupButton");
        Shows("message: Please fill all the fields (red)");
        Do("signConfirmPassword = secret2", "OnSignupButton");
        Shows("message: Passwords do not match (red)");
        Do("signConfirmPassword = secret1", "OnSignupButton");
        Shows("message: Username must be at least 4 characters long (red)");
        Do("signUsername = player", "OnSignupButton");
        Shows("message: Password must be at least 8 characters long (red)");

        // Success lands on screen 1 with the email copied into the login field. Submitting again
        // hits the duplicate-email rule.
        Do("OnShowScreenButton 2-1", "signPassword = secret123", "signConfirmPassword = secret123", "OnSignupButton");
        Shows("screen: 1", "message: Account created, please check your email to get your verification code (green)");
        Assert.Equal("a@b.c", scene.auth.email.text);
        Do("OnSignupButton");
        Shows("message: This email is already in use (red)");
    }

    [Fact]
    public void VerificationCodeIsRequestedAndSent()
    {
        Do("signEmail = a@b.c", "signUsername = player", "signPassword = secret123", "signConfirmPassword = secret123", "OnSignupButton");
        Do("verifyEmail = a@b.c", "RequestVerifyCode verifyEmail");
        Shows("screen: 1", "message: We have sent the verification code, please check your inbox (green)");
        // "000000" is not the mailed code, so it is rejected before the real code is tried.
        Do("code = 000000", "SendVerifyCode code");
        Shows("message: Invalid or expired code (red)");
        Do("code = " + server.Mail("a@b.c", "verification"), "SendVerifyCode code");
        Shows("screen: 1", "message: Verification succesful, login again (green)");

        // Requesting a code for an address with no account is an error of its own.
        Do("verifyEmail = nobody@b.c", "RequestVerifyCode verifyEmail");
        Shows("message: No account uses this email (red)");
    }

    [Fact]
    public void RecoveryCodeSetsANewPassword()
    {
        Register("a@b.c", "secret123");
        Do("recoveryEmail = a@b.c", "RequestRecoveryCode recoveryEmail");
        Shows("screen: 10", "message: We have sent the recovery code, please check your inbox (green)");
        // The password mismatch is reported before the code is used, and the matching retry then
        // succeeds on screen 10's flow.
        Do("recoverCode = " + server.Mail("a@b.c", "recovery"), "recoverPassword = new\"secret\\1", "confirmRecoverPassword = newsecret2", "SendRecoveryCode recoveryEmail");
        Shows("message: Passwords do not match (red)");
        Do("confirmRecoverPassword = new\"secret\\1", "SendRecoveryCode recoveryEmail");
        Shows("screen: 1", "message: Password changed, please login again (green)");
        LogIn("a@b.c", "new\"secret\\1");
    }

    [Fact]
    public void EmailChangeIsRequestedThenConfirmed()
    {
        Register("a@b.c", "se\"cret\\123");
        // A change of email needs the old credentials, and its code is mailed to the new address.
        Do("newEmail = new@b.c", "prevEmail = a@b.c", "prevPassword = wrong", "RequestChangeEmailCode");
        Shows("message: Invalid email or password (red)");
        Do("prevPassword = se\"cret\\123", "RequestChangeEmailCode");
        Shows("screen: 11", "message: We have sent the change email code, please check your inbox (green)");
        Do("newEmailCode = " + server.Mail("new@b.c", "email change"), "SendChangeEmailCode");
        Shows("screen: 1", "message: Email changed, please login again (green)");
        LogIn("new@b.c", "se\"cret\\123");
    }

    [Fact]
    public void RedeemedCodeRaisesTheTierOnce()
    {
        Register("a@b.c", "secret123");
        LogIn("a@b.c", "secret123");
        Do("reedemUsername = player", "reedemCode = GOLD", "ReedemCode");
        // Redemption returns to screen 1, and the next Autologin already shows the raised tier. A
        // second redemption of the same code is refused.
        Shows("screen: 1", "message: Code reedemed, please login again (green)");
        Do("Autologin");
        Shows("user: a@b.c | player | SOULCOOM Gold");
        Do("ReedemCode");
        Shows("message: Invalid or already used code (red)");
    }

    [Fact]
    public void ScreenButtonsTermsAndSocialLink()
    {
        Do("OnShowScreenButton 2-1");
        Shows("screen: 2", "focus: signEmail");
        // Back from the login screen goes to screen 2, just as back from screen 2 goes to screen
        // 1.
        Do("OnBackButton");
        Shows("screen: 1", "focus: email");
        Do("OnBackButton");
        Shows("screen: 2");

        // With terms unchecked, both terms panels are shown. Checking the box and calling the
        // handler again hides them.
        Do("OnCheckAcceptTerms acceptTerms");
        Shows("panels: termsScreen, errorTermsScreen");
        Do("acceptTerms = on", "OnCheckAcceptTerms acceptTerms");
        Shows("panels: ");
        Assert.False(scene.auth.errorTermsScreen.activeSelf);

        string opened = null;
        // The link is observed through the log message it writes. The handler is removed right
        // after, so later log lines cannot overwrite opened.
        Application.LogCallback log = (text, stack, type) => opened = text;
        Application.logMessageReceived += log;
        Do("OpenSocialNetwork");
        Application.logMessageReceived -= log;
        Assert.Equal("OpenURL: " + server.url + "social", opened);
    }

    [Fact]
    public void MessagePanelHidesAfterFiveSeconds()
    {
        Do("OnLoginButton");
        // Time is taken just after the message appears. RunUntil advances frames until the panel
        // hides, which must be 4.9 to 5.5 seconds later, with its text cleared.
        float shownAt = EngineLoop.time;
        Shows("message: Please fill all the fields (red)");
        Frames.RunUntil(() => !scene.auth.errorPanel.activeSelf);
        Assert.InRange(EngineLoop.time - shownAt, 4.9f, 5.5f);
        Assert.Equal("", scene.auth.errorPanel.GetComponent<TMPro.TMP_Text>().text);
    }
}
