using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using UnityEngine;

// The example host: builds the sign-in scene, then runs frames until its input ends, taking one
// line of standard input at a time as the player's typing and clicks. Besides Scene's lines,
// "console" prints what ConsoleToGUI draws and "wait <seconds>" lets frames run that long.
// Usage: LauncherHost <baseUrl> [socialNetwork]
static class Program
{
    static void Main(string[] args)
    {
        var scene = new Scene(args[0], args.Length > 1 ? args[1] : "");
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var shown = new List<string>();
        float waitUntil = 0f;
        while (!lines.IsCompleted || EngineLoop.time < waitUntil)
        {
            EngineLoop.Frame();
            // A line for each part of what is shown that changed in this frame.
            var now = scene.Shown();
            for (int i = 0; i < now.Count; i++)
            {
                if (i >= shown.Count || now[i] != shown[i])
                {
                    Console.WriteLine(now[i]);
                }
            }
            shown = now;
            if (EngineLoop.time >= waitUntil && lines.TryTake(out string line))
            {
                if (line.StartsWith("wait "))
                {
                    waitUntil = EngineLoop.time + float.Parse(line.Substring(5), CultureInfo.InvariantCulture);
                }
                else if (line.Trim() == "console")
                {
                    Console.WriteLine(GUI.drawnText);
                }
                else
                {
                    scene.Do(line);
                }
            }
            Thread.Sleep(10);
        }
    }
}
