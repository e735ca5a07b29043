// Stand-in for the Unity engine, not Unity itself: the frame loop that Unity runs, driven here by
// the host program (or a test) one frame at a time.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Frames run only when the host calls Frame or Run, unlike Unity's own player loop, and
    /// WaitForSeconds here waits real time from the first use of this class, not Unity's scaled
    /// game time.
    /// </summary>
    public static class EngineLoop
    {
        private class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator steps;
            public float resumeAt;
            public AsyncOperation operation;
        }

        private class Call
        {
            public MonoBehaviour owner;
            public string methodName;
            public float dueAt;
        }

        // Runs awaited continuations on the frame loop, as Unity's own context does.
        private class FrameContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                posted.Enqueue(() => callback(state));
            }

            /// <summary>
            /// Queues the callback and returns at once, unlike Unity's context, whose Send runs the
            /// callback before returning.
            /// </summary>
            public override void Send(SendOrPostCallback callback, object state)
            {
                Post(callback, state);
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly FrameContext context = new FrameContext();
        private static List<Routine> routines = new List<Routine>();
        private static List<Call> calls = new List<Call>();
        private static HashSet<KeyCode> pendingKeys = new HashSet<KeyCode>();
        private static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        // Seconds since the engine started, in real time.
        public static float time
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }

        // A key that the host presses counts as down for the next frame only.
        public static void PressKey(KeyCode key)
        {
            pendingKeys.Add(key);
        }

        internal static bool IsKeyDown(KeyCode key)
        {
            return keysDown.Contains(key);
        }

        // Runs one frame: awaited continuations, Start, Update, due Invokes, coroutines, OnGUI.
        public static void Frame()
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                keysDown = pendingKeys;
                pendingKeys = new HashSet<KeyCode>();
                for (int count = context.posted.Count; count > 0 && context.posted.TryDequeue(out var action); count--)
                {
                    Guard(action);
                }
                var behaviours = ActiveBehaviours();
                foreach (var behaviour in behaviours.Where(b => !b.started))
                {
                    behaviour.started = true;
                    behaviour.SendMessage("Start");
                }
                foreach (var behaviour in behaviours)
                {
                    behaviour.SendMessage("Update");
                }
                foreach (var call in calls.Where(c => c.dueAt <= time).ToList())
                {
                    calls.Remove(call);
                    call.owner.SendMessage(call.methodName);
                }
                // A coroutine started in this frame's Start or Update that yielded null steps
                // again here in the same frame, while Unity resumes it only on the next frame.
                foreach (var routine in routines.ToList())
                {
                    if (routines.Contains(routine) && routine.resumeAt <= time && (routine.operation == null || routine.operation.isDone))
                    {
                        Step(routine);
                    }
                }
                foreach (var behaviour in ActiveBehaviours().Where(b => b.started))
                {
                    // OnGUI is sent once a frame here, while Unity calls it several times a frame,
                    // once per GUI event.
                    behaviour.SendMessage("OnGUI");
                }
                keysDown.Clear();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // Runs frames for that many seconds of real time.
        public static void Run(float seconds)
        {
            float end = time + seconds;
            do
            {
                Frame();
                Thread.Sleep(10);
            }
            while (time < end);
        }

        // Unloads the scene: its objects are disabled and dropped, with their coroutines and Invokes.
        public static void NewScene()
        {
            foreach (var gameObject in GameObject.all.ToList())
            {
                gameObject.SetActive(false);
            }
            GameObject.all.Clear();
            routines.Clear();
            calls.Clear();
            while (context.posted.TryDequeue(out _))
            {
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator steps)
        {
            var routine = new Routine { owner = owner, steps = steps };
            routines.Add(routine);
            // The coroutine runs to its first yield at once, as in Unity.
            Step(routine);
            return new Coroutine { routine = routine };
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            routines.Remove((Routine)coroutine.routine);
        }

        internal static void Invoke(MonoBehaviour owner, string methodName, float seconds)
        {
            calls.Add(new Call { owner = owner, methodName = methodName, dueAt = time + seconds });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string methodName)
        {
            calls.RemoveAll(c => c.owner == owner && c.methodName == methodName);
        }

        private static void Step(Routine routine)
        {
            bool more = false;
            Guard(() => more = routine.steps.MoveNext());
            if (!more)
            {
                routines.Remove(routine);
                return;
            }
            var wait = routine.steps.Current;
            routine.operation = wait as AsyncOperation;
            routine.resumeAt = wait is WaitForSeconds delay ? time + delay.seconds : 0f;
        }

        private static List<MonoBehaviour> ActiveBehaviours()
        {
            return GameObject.all.Where(g => g.activeSelf).SelectMany(g => g.components).ToList();
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
