// Stand-in for BepInEx's log source: writes each line to the console with its level and source.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
