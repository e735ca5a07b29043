using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DebugStuff;
using SFB;
using TMPro;
using UnityEngine;
using Xunit;

public class ComponentTests
{
    public ComponentTests()
    {
        EngineLoop.NewScene();
    }

    [Fact]
    public void TabMovesToTheNextFieldAndWraps()
    {
        var screen = new GameObject("login");
        // Fields are handed over while the screen is inactive. SetActive(true) then sends
        // OnEnable, and after one frame the first field must have focus.
        screen.SetActive(false);
        var fields = Enumerable.Range(0, 3).Select(i => new GameObject("field" + i).AddComponent<TMP_InputField>()).ToArray();
        screen.AddComponent<TabNavigationManager>().inputFields = fields;
        screen.SetActive(true);
        EngineLoop.Frame();
        Assert.True(fields[0].isFocused);

        EngineLoop.PressKey(KeyCode.Tab);
        EngineLoop.Frame();
        Assert.True(fields[1].isFocused);
        // A frame without a fresh key press must leave the focus where it is.
        EngineLoop.Frame();
        Assert.True(fields[1].isFocused);

        EngineLoop.PressKey(KeyCode.Tab);
        EngineLoop.Frame();
        EngineLoop.PressKey(KeyCode.Tab);
        // From field 1, two tabs go 1 to 2 and then wrap to 0.
        EngineLoop.Frame();
        Assert.True(fields[0].isFocused);

        screen.SetActive(false);
        Assert.DoesNotContain(fields, f => f.isFocused);
    }

    [Fact]
    public void ConsoleShowsNewestFirstAndCutsLongText()
    {
        new GameObject("debug").AddComponent<ConsoleToGUI>();
        Debug.Log("first");
        Debug.LogWarning("second");
        EngineLoop.Frame();
        // Log lines must be shown newest first, each followed by a newline.
        Assert.StartsWith("second\nfirst\n", GUI.drawnText);

        Debug.LogError(new string('x', 5000));
        EngineLoop.Frame();
        // A 5000-character entry must leave exactly 4000 characters drawn.
        Assert.Equal(4000, GUI.drawnText.Length);
    }

    [Fact]
    public void WindowWrapperOwnsAForm()
    {
        using (var owner = new Form())
        using (var dialog = new Form())
        {
            owner.Show();
            dialog.Show(new WindowWrapper(owner.Handle));
            Assert.Same(owner, dialog.Owner);
        }
    }

    [Fact]
    public async Task CallbackManagerGivesTheRedirectOrNullWhenStopped()
    {
        string redirectUrl = CallbackManager.GetRedirectUrl();
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/$", redirectUrl);
        // The test expects OpenUrl, given its own redirect URL plus ?code=abc, to return the
        // context of the request that arrives there.
        var context = await new CallbackManager(redirectUrl + "?code=abc", redirectUrl).OpenUrl();
        Assert.Equal("abc", context.Request.QueryString.Get("code"));

        var waiting = new CallbackManager("http://127.0.0.1:1/", CallbackManager.GetRedirectUrl());
        var stopped = waiting.OpenUrl();
        // Port 1 is not answered, so the listener is still waiting when StopHttp is called, and
        // the pending OpenUrl must then give null.
        waiting.StopHttp();
        Assert.Null(await stopped);
    }
}
