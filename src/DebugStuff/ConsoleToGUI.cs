/*
 * Mirrors each Unity log message into an on-screen text area, newest first, while the component is
 * enabled.
 */
using UnityEngine;

namespace DebugStuff
{
    public class ConsoleToGUI : MonoBehaviour
    {
        private string output;
        private string stack;

        /// <summary>
        /// Static, so the text is shared by all instances and survives one being disabled.
        /// </summary>
        private static string myLog = "";

        void OnEnable()
        {
            Application.logMessageReceived += Log;
        }

        void OnDisable()
        {
            Application.logMessageReceived -= Log;
        }

        public void Log(string logString, string stackTrace, LogType type)
        {
            output = logString;
            stack = stackTrace;
            // New messages are prepended, so cutting to the first 4000 characters once over 5000
            // keeps the newest; a 5001-character log becomes 4000.
            myLog = output + "\n" + myLog;
            if (myLog.Length > 5000)
            {
                myLog = myLog.Substring(0, 4000);
            }
        }
        /// <summary>
        /// Create a dubug on screen
        /// </summary>
        void OnGUI()
        {
            // Writing the TextArea result back lets on-screen edits change the stored log.
            myLog = GUI.TextArea(new Rect(10, 10, Screen.width - 100, Screen.height - 300), myLog);
        }
    }
}
