// Stand-in for UnityEngine.Debug: writes log lines to the console and hands them to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); Application.Logged(message + "", LogType.Warning); }
        public static void LogError(object message) { Console.Error.WriteLine("[Error] " + message); Application.Logged(message + "", LogType.Error); }
        public static void LogException(Exception exception) { Console.Error.WriteLine("[Exception] " + exception); Application.Logged(exception.Message, LogType.Exception); }
    }

    public enum LogType { Error = 0, Warning = 2, Exception = 4 }
}
