// Stand-in for UnityEngine.Application: its quitting event, raised once when the host calls Quit, and its log event.
using System;

namespace UnityEngine
{
    public static partial class Application
    {
        public static event Action quitting;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Every message Debug logs, with its type.</summary>
        public static event LogCallback logMessageReceived;
        internal static void Logged(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);

        // The host calls this when its game ends; it raises quitting once.
        public static void Quit()
        {
            var q = quitting;
            quitting = null;
            q?.Invoke();
        }
    }
}
