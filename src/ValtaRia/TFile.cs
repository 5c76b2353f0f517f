using System;
using System.IO;

namespace ValtaRia
{
    public static partial class TFile
    {
        private static readonly object logLock = new object();

        /// <summary>Appends a time-stamped line to TApp.LogFile, or to the log in TempDir when no AppDir is set.</summary>
        public static void WriteLog(string message)
        {
            string file = TApp.AppDir.Length != 0 ? TApp.LogFile : Path.Combine(TApp.TempDir.Length != 0 ? TApp.TempDir : Path.GetTempPath(), TApp.Name + ".log");
            lock (logLock)
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }

        public static string LocalAppDataDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), TApp.Name);
        }
    }
}
