// Stand-in for BepInEx's Logger: the registered log sources and the listeners every message goes to.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BepInEx.Logging
{
    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        private static readonly object Lock = new object();

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ManualLogSource> Sources { get; } = new SourceCollection();

        // BepInEx's own messages: the chainloader's and the config files'.
        internal static ManualLogSource InternalLogSource { get; } = CreateLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        private static void Dispatch(object sender, LogEventArgs eventArgs)
        {
            lock (Lock)
            {
                foreach (ILogListener listener in Listeners)
                {
                    listener.LogEvent(sender, eventArgs);
                }
            }
        }

        // A source reaches the listeners from the moment it is added.
        private class SourceCollection : Collection<ManualLogSource>
        {
            protected override void InsertItem(int index, ManualLogSource item)
            {
                item.LogEvent += Dispatch;
                base.InsertItem(index, item);
            }
        }
    }
}
