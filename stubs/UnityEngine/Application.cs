// Stand-in for the Unity engine, not Unity itself: the log, and a browser that only loads pages.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Write(message, "", LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Write(message, "", LogType.Warning);
        }

        public static void LogError(object message)
        {
            Write(message, "", LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            Write(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        // The log goes to standard error, so that it stays apart from what the host prints.
        private static void Write(object message, string stackTrace, LogType type)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.Error.WriteLine(type + ": " + text);
            Application.Raise(text, stackTrace, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        // The browser's stand-in: it loads the page as a browser does (following redirects), on a
        // background task, and shows nothing.
        private static readonly HttpClient browser = new HttpClient();

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
            Task.Run(async () =>
            {
                try
                {
                    using (var response = await browser.GetAsync(url))
                    {
                        await response.Content.ReadAsStringAsync();
                    }
                }
                catch (Exception)
                {
                    // A page that does not load is left, as a browser leaves it.
                }
            });
        }
    }
}
