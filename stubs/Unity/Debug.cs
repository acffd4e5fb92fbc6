// Stand-in for UnityEngine.Debug: writes log lines to the console.
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);
    }
}
