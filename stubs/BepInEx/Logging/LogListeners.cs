// Stand-in for BepInEx's console and disk log listeners, and the Unity log source that forwards engine logs.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Logging
{
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Console.Out.WriteLine(eventArgs.ToString());
        }
    }

    public class DiskLogListener : ILogListener
    {
        public TextWriter LogWriter { get; private set; }

        // The file is started afresh, as BepInEx does on each launch.
        public DiskLogListener(string localPath)
        {
            string path = Path.Combine(Paths.BepInExRootPath, localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            LogWriter = TextWriter.Synchronized(new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true });
        }

        /// <summary>
        /// Every event is written whatever its level; BepInEx's disk listener skips levels outside
        /// its DisplayedLogLevel.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            LogWriter?.WriteLine(eventArgs.ToString());
        }
    }

    // Engine messages (Application.logMessageReceived) enter the log as the source "Unity Log".
    public class UnityLogSource : ManualLogSource
    {
        public UnityLogSource() : base("Unity Log")
        {
            Application.logMessageReceived += OnUnityLog;
        }

        private void OnUnityLog(string message, string stackTrace, LogType type)
        {
            LogLevel level;
            switch (type)
            {
                case LogType.Error:
                case LogType.Assert:
                case LogType.Exception:
                    level = LogLevel.Error;
                    break;
                case LogType.Warning:
                    level = LogLevel.Warning;
                    break;
                default:
                    level = LogLevel.Info;
                    break;
            }
            Log(level, type == LogType.Exception && !string.IsNullOrEmpty(stackTrace) ? message + "\n" + stackTrace : message);
        }
    }
}
