// Stand-in for UnityEngine.Debug and Application: logs go to logMessageReceived subscribers and the console; Quit ends the run.
using System;
using System.Diagnostics;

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
        private static readonly object s_lock = new object();

        public static void Log(object message) => Write(LogType.Log, message, null);

        public static void LogWarning(object message) => Write(LogType.Warning, message, null);

        public static void LogError(object message) => Write(LogType.Error, message, null);

        public static void LogException(Exception exception) => LogException(exception, null);

        /// <summary>
        /// The context argument is ignored here, while Unity uses it to tie the log entry to an
        /// object in the Editor.
        /// </summary>
        public static void LogException(Exception exception, Object context) =>
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());

        private static void Write(LogType type, object message, string stack)
        {
            string text = message == null ? "Null" : message.ToString();
            if (stack == null)
            {
                // Log and Warning messages reach logMessageReceived handlers with an empty stack
                // trace in this stub, while Unity's default logging settings pass a script stack
                // trace for these types too.
                stack = type == LogType.Log || type == LogType.Warning ? "" : new StackTrace(2, true).ToString();
            }
            lock (s_lock)
            {
                // The player log is the console until something (BepInEx) listens for log messages.
                if (!Application.Deliver(text, stack, type))
                {
                    Console.WriteLine((type == LogType.Log ? "" : "[" + type + "] ") + text);
                    if (type == LogType.Exception)
                    {
                        Console.WriteLine(stack);
                    }
                }
            }
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static bool s_quitRaised;

        public static event LogCallback logMessageReceived;

        public static event Action quitting;

        internal static bool Deliver(string condition, string stackTrace, LogType type)
        {
            LogCallback handlers = logMessageReceived;
            if (handlers == null)
            {
                return false;
            }
            foreach (LogCallback h in handlers.GetInvocationList())
            {
                try
                {
                    h(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Exception] in a log handler: " + e);
                }
            }
            return true;
        }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            EngineLoop.ExitCode = exitCode;
            EngineLoop.QuitRequested = true;
            if (s_quitRaised)
            {
                return;
            }
            s_quitRaised = true;
            try
            {
                quitting?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static void ResetQuit() => s_quitRaised = false;
    }
}
