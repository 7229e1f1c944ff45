using System;
using System.IO;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// Writes one line per message into a daily log file under Engine.LogPath. Each line carries
    /// the time, the level and the message number given by the caller. The failure report sends
    /// the current file.
    /// </summary>
    public static class Logger
    {
        private static readonly object sync = new object();

        public static string LogFileName
        {
            get { return Path.Combine(Engine.LogPath ?? ".", string.Format("log_{0:yyyyMMdd}.txt", DateTime.Now)); }
        }

        public static void Info(int number, string message) { Write(MsgType.Info, number, message); }

        public static void InfoFormat(int number, string format, params object[] args) { Write(MsgType.Info, number, string.Format(format, args)); }

        public static void Warn(int number, string message) { Write(MsgType.Warning, number, message); }

        public static void WarnFormat(int number, string format, params object[] args) { Write(MsgType.Warning, number, string.Format(format, args)); }

        public static void Error(int number, string message) { Write(MsgType.Error, number, message); }

        public static void Error(int number, Exception ex) { Write(MsgType.Error, number, ex.ToString()); }

        public static void ErrorFormat(int number, string format, params object[] args) { Write(MsgType.Error, number, string.Format(format, args)); }

        public static void FatalFormat(int number, string format, params object[] args) { Write(MsgType.Fatal, number, string.Format(format, args)); }

        private static void Write(MsgType type, int number, string message)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} {2}: {3}", DateTime.Now, type, number, message);
            lock (sync)
            {
                try
                {
                    File.AppendAllText(LogFileName, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // A log that cannot be written must not stop the wizard.
                }
            }
        }
    }
}
