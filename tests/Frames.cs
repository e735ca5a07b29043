using System;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine stand-in keeps one scene, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Frames
{
    // Runs frames until the condition holds, failing after the given seconds.
    public static void RunUntil(Func<bool> condition, float seconds = 10f)
    {
        float end = EngineLoop.time + seconds;
        while (!condition())
        {
            Assert.True(EngineLoop.time < end, "timed out");
            EngineLoop.Frame();
            Thread.Sleep(5);
        }
    }
}
