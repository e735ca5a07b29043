using System;
using UnityEngine;
using Xunit;

// A player at the scene that example/ builds, against an account server stand-in of its own.
public sealed class Player : IDisposable
{
    public readonly AccountServer server;
    public readonly Scene scene;

    public Player(params string[] serverArgs)
    {
        server = new AccountServer(serverArgs);
        PlayerPrefs.DeleteKey("session");
        PlayerPrefs.DeleteKey("keepLogin");
        scene = new Scene(server.url, server.url + "social");
        EngineLoop.Frame();
    }

    public void Dispose()
    {
        server.Dispose();
    }

    // Each line as the player types or clicks it, then frames until the loading panel is gone.
    public void Do(params string[] lines)
    {
        foreach (var line in lines)
        {
            scene.Do(line);
            Frames.RunUntil(() => !scene.auth.loadingPanel.activeSelf);
            EngineLoop.Frame();
        }
    }

    public void Shows(params string[] parts)
    {
        foreach (var part in parts)
        {
            Assert.Contains(part, scene.Shown());
        }
    }
}
