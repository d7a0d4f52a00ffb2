/*
 * Stand-in for the maker's TORREBEX.Log library, which cannot be had. LogHelper.LogUpgrade writes
 * one timestamped line a call to log\Upgrade.log under the program's folder.
 */
using System;
using System.IO;

namespace TORREBEX.Log
{
    public interface IHsLogger
    {
        void LogInfo(string message, string location);
        void LogWarn(string message, string location);
        void LogError(string message, string location);
        void LogError(string message);
    }

    public static class LogHelper
    {
        private static readonly IHsLogger logUpgrade =
            new FileLogger(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "Upgrade.log"));

        /// <summary>
        /// 升级日志
        /// </summary>
        public static IHsLogger LogUpgrade
        {
            get { return logUpgrade; }
        }
    }

    internal class FileLogger : IHsLogger
    {
        private readonly string fileName;
        private readonly object sync = new object();

        public FileLogger(string fileName)
        {
            this.fileName = fileName;
        }

        public void LogInfo(string message, string location)
        {
            Write("INFO", message, location);
        }

        public void LogWarn(string message, string location)
        {
            Write("WARN", message, location);
        }

        public void LogError(string message, string location)
        {
            Write("ERROR", message, location);
        }

        public void LogError(string message)
        {
            Write("ERROR", message, null);
        }

        private void Write(string level, string message, string location)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}{4}",
                DateTime.Now, level, location, message, Environment.NewLine);
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    File.AppendAllText(fileName, line);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
