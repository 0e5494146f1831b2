// Stand-in for the BepInEx mod loader's log: each line goes to the console and to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object gate = new object();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes each line itself, whereas BepInEx passes log events on to its registered
        /// listeners.
        /// </summary>
        void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (gate)
            {
                Console.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}
