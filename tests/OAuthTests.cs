/*
 * Runs OAuth sign-in end to end. A Player starts its own account server and the example scene,
 * clicks provider buttons, and checks what the scene shows and what is saved in PlayerPrefs. The
 * server's --consent option makes consent deny or never answer. timeoutLogin is cut to one second
 * so the failure paths finish quickly.
 */
using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// OAuth sign-in through the scene that example/ builds, against the stand-ins of the account
// server and the providers' consent pages.
public class OAuthTests
{
    [Fact]
    public void EachProviderSignsIn()
    {
        using (var player = new Player())
        {
            foreach (var provider in new[] { "Google", "Patreon", "Substar" })
            {
                player.Do("Authenticate" + provider);
                string name = provider.ToLower();
                player.Shows("screen: 9", $"user: player@{name}.example | {name}player | SOULCOOM Free",
                    "message: Login succesful, please start the game (green)", "panels: termsScreen");
                Assert.Contains(name + "player", PlayerPrefs.GetString("session"));
                // LoginDifferentAccount is clicked between providers so each one starts from the
                // sign-in screen again.
                player.Do("LoginDifferentAccount");
            }
        }
    }

    [Fact]
    public void DeniedConsentShowsTheProvidersError()
    {
        using (var player = new Player("--consent", "deny"))
        {
            player.scene.auth.timeoutLogin = 1f;
            player.Do("AuthenticateGoogle");
            player.Shows("screen: 1", "panels: termsScreen", "message: error: Authorization error: access_denied. (red)");
            // The sign-in is over, so its timeout no longer fires.
            EngineLoop.Run(1.5f);
            player.Shows("message: error: Authorization error: access_denied. (red)");
        }
    }

    [Fact]
    public void UnansweredConsentTimesOutAndStopsListening()
    {
        using (var player = new Player("--consent", "never"))
        {
            string opened = null;
            // Keeps the first log line starting with "OpenURL", which carries the redirect URL
            // handed to the consent page.
            Application.LogCallback log = (text, stack, type) => opened = opened ?? (text.StartsWith("OpenURL") ? text : null);
            Application.logMessageReceived += log;
            player.scene.auth.timeoutLogin = 1f;
            player.Do("AuthenticatePatreon");
            Application.logMessageReceived -= log;
            player.Shows("screen: 1", "panels: termsScreen", "message: Operation cancelled, Timeout (red)");

            // The redirect is read from the escaped redirectUrl= parameter at the end of that
            // line. After the timeout nothing may accept connections on its port, so Connect is
            // expected to throw.
            var redirect = new Uri(Uri.UnescapeDataString(Regex.Match(opened, "redirectUrl=(.*)$").Groups[1].Value));
            Assert.Throws<SocketException>(() => new TcpClient().Connect(redirect.Host, redirect.Port));
        }
    }
}
