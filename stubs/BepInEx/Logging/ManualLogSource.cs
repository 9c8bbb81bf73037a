// Stand-in for the BepInEx plugin loader: a named log source. Each line is written as BepInEx does,
// "[Level  :    Source] text", to the console and appended to BepInEx/LogOutput.log under the game folder.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public class ManualLogSource
    {
        private static readonly object WriteLock = new object();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (WriteLock)
            {
                System.Console.WriteLine(line);
                string root = Paths.BepInExRootPath;
                if (!Directory.Exists(root)) return;   // no game folder made yet: the console only
                try { File.AppendAllText(Path.Combine(root, "LogOutput.log"), line + Environment.NewLine); }
                catch (IOException) { }
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
