// Stand-in for the BitFactory.Logging library, which no registry serves: only the members that
// src/EmsClient.cs calls, each writing one line to standard error.
using System;

namespace BitFactory.Logging
{
    public class ConfigLogger
    {
        private static readonly ConfigLogger _Instance = new ConfigLogger();

        public static ConfigLogger Instance { get { return _Instance; } }

        public void LogDebug(string category, object item) { Log("Debug", category, item); }

        public void LogInfo(string category, object item) { Log("Info", category, item); }

        public void LogWarning(string category, object item) { Log("Warning", category, item); }

        public void LogError(string category, object item) { Log("Error", category, item); }

        public void LogCritical(string category, object item) { Log("Critical", category, item); }

        private void Log(string level, string category, object item)
        {
            // An exception is written as its type and message, anything else as its text.
            Exception ex = item as Exception;
            string text = ex != null ? ex.GetType().FullName + ": " + ex.Message : Convert.ToString(item);
            Console.Error.WriteLine("{0:u} [{1}] {2}: {3}", DateTime.UtcNow, level, category, text);
        }
    }
}
