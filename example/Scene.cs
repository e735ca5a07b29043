using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DebugStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The sign-in scene as Unity would load it (scenes are not written here, so this builds it), and
/// the player's typing and clicks on it.
/// </summary>
public class Scene
{
    public readonly AuthHandler auth;

    // Every field, toggle, text and object of the scene by name, e.g. "email" or "screen9".
    private readonly Dictionary<string, object> parts = new Dictionary<string, object>();

    public Scene(string baseUrl, string socialNetwork)
    {
        EngineLoop.NewScene();
        auth = new GameObject("AuthHandler").AddComponent<AuthHandler>();
        auth.baseUrl = baseUrl;
        auth.socialNetwork = socialNetwork;
        foreach (var field in typeof(AuthHandler).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            object part = Make(field.FieldType, field.Name);
            if (part != null)
            {
                field.SetValue(auth, part);
            }
        }
        auth.errorPanel.AddComponent<TMP_Text>();
        foreach (var panel in new[] { auth.errorPanel, auth.errorTermsScreen, auth.loadingPanel, auth.cancelLoginButton, auth.userInformationPanel })
        {
            panel.SetActive(false);
        }

        // Screens start hidden, so their components are set up before they are enabled.
        auth.screens = Enumerable.Range(0, 12).Select(i => (GameObject)Make(typeof(GameObject), "screen" + i)).ToArray();
        foreach (var screen in auth.screens)
        {
            screen.SetActive(false);
        }
        auth.screens[9].AddComponent<LauncherManager>();
        auth.screens[1].AddComponent<TabNavigationManager>().inputFields = new[] { auth.email, auth.password };
        auth.screens[2].AddComponent<TabNavigationManager>().inputFields = new[] { auth.signEmail, auth.signUsername, auth.signPassword, auth.signConfirmPassword };

        // The field and toggle that buttons hand in.
        Make(typeof(TMP_InputField), "code");
        Make(typeof(TMP_InputField), "recoveryEmail");
        Make(typeof(Toggle), "acceptTerms");
        new GameObject("debug").AddComponent<ConsoleToGUI>();
    }

    private object Make(Type type, string name)
    {
        object part = null;
        if (type == typeof(GameObject))
        {
            part = new GameObject(name);
        }
        else if (type == typeof(TMP_InputField))
        {
            part = new GameObject(name).AddComponent<TMP_InputField>();
        }
        else if (type == typeof(Toggle))
        {
            part = new GameObject(name).AddComponent<Toggle>();
        }
        else if (type == typeof(TMP_Text))
        {
            part = new GameObject(name).AddComponent<TMP_Text>();
        }
        if (part != null)
        {
            parts[name] = part;
        }
        return part;
    }

    // A line of the player's: "<field> = <text>", "<toggle> = on" or "off", "tab", or
    // "<Method> [arg]" to click the button wired to that AuthHandler method.
    public void Do(string line)
    {
        line = line.Trim();
        int equals = line.IndexOf('=');
        if (equals > 0)
        {
            string name = line.Substring(0, equals).Trim();
            string value = line.Substring(equals + 1).Trim();
            if (parts.TryGetValue(name, out var part) && part is TMP_InputField field)
            {
                field.text = value;
            }
            else if (part is Toggle toggle)
            {
                toggle.isOn = value == "on";
            }
            else
            {
                Console.WriteLine("no field or toggle named " + name);
            }
            return;
        }
        if (line == "tab")
        {
            EngineLoop.PressKey(KeyCode.Tab);
            return;
        }
        var words = line.Split(new[] { ' ' }, 2);
        var method = typeof(AuthHandler).GetMethod(words[0]);
        var parameters = method?.GetParameters();
        if (method == null || parameters.Length > 1)
        {
            Console.WriteLine("no button for " + words[0]);
            return;
        }
        var args = new object[parameters.Length];
        if (parameters.Length == 1)
        {
            string arg = words.Length > 1 ? words[1].Trim() : "";
            args[0] = parameters[0].ParameterType == typeof(string) ? arg : parts.TryGetValue(arg, out var part) ? part : null;
        }
        try
        {
            method.Invoke(auth, args);
        }
        catch (TargetInvocationException e)
        {
            // A button's exception is logged, as Unity does.
            Debug.LogException(e.InnerException);
        }
    }

    // What is shown, one line a part: the active screen, the panels that show, the message, the
    // user information and the focused field.
    public List<string> Shown()
    {
        var screens = Enumerable.Range(0, auth.screens.Length).Where(i => auth.screens[i].activeSelf);
        var panels = new[] { auth.loadingPanel, auth.cancelLoginButton, auth.termsScreen, auth.errorTermsScreen }.Where(p => p.activeSelf);
        var message = auth.errorPanel.GetComponent<TMP_Text>();
        var focused = parts.Values.OfType<TMP_InputField>().FirstOrDefault(f => f.isFocused);
        return new List<string>
        {
            "screen: " + string.Join(", ", screens),
            "panels: " + string.Join(", ", panels.Select(p => p.name)),
            "message: " + (auth.errorPanel.activeSelf ? message.text + (message.color.Equals(Color.green) ? " (green)" : " (red)") : ""),
            "user: " + (auth.userInformationPanel.activeSelf ? auth.userEmail.text + " | " + auth.userUsername.text + " | " + auth.gameTierText.text : ""),
            "focus: " + focused?.name
        };
    }
}
