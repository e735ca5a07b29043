// Stand-in for the Unity engine, not Unity itself: objects, components and their messages, with
// only the members that src/ and the example host use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // Only objects that are active are found, as in Unity.
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var gameObject in GameObject.all.ToList())
            {
                var component = gameObject.activeSelf ? gameObject.GetComponent<T>() : null;
                if (component != null)
                {
                    return component;
                }
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            // Awake runs at once even when the object is inactive, unlike Unity, which waits until
            // the object is first activated.
            component.SendMessage("Awake");
            if (activeSelf)
            {
                component.SendMessage("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            if (value == activeSelf)
            {
                return;
            }
            activeSelf = value;
            foreach (var component in components.ToList())
            {
                component.SendMessage(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Object
    {
        internal bool started;

        public GameObject gameObject { get; internal set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            EngineLoop.StopCoroutine(routine);
        }

        public void Invoke(string methodName, float time)
        {
            EngineLoop.Invoke(this, methodName, time);
        }

        public void CancelInvoke(string methodName)
        {
            EngineLoop.CancelInvoke(this, methodName);
        }

        // Calls the script's own method of that name, public or not, if it has one; an exception
        // goes to the log, as Unity does with its messages.
        public void SendMessage(string methodName)
        {
            // Only this script's method is called, and a missing method is silently skipped. Unity
            // instead calls the method on every script of the GameObject and, by default, logs an
            // error when none has it.
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal object routine;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        private volatile bool done;

        public bool isDone
        {
            get { return done; }
            internal set { done = value; }
        }
    }
}
