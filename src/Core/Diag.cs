using System;
using System.IO;

namespace MoodOn.Core
{
    /// <summary>Diagnostic log: one timestamped line per call in diag.log; write failures are swallowed.</summary>
    public static class Diag
    {
        /// <summary>The MoodOn folder under the user's local application data, shared with Stats; created if missing.</summary>
        internal static string Folder()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MoodOn");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Log(string text)
        {
            try
            {
                File.AppendAllText(Path.Combine(Folder(), "diag.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
            catch { /* silent: diagnostics are auxiliary */ }
        }
    }
}
