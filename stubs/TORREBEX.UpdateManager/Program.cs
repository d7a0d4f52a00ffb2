/*
 * Stand-in for the separate update-manager program that Updater.Restart and
 * WebFileUpdater.Restart start. Arguments: language, staged-files path, application path,
 * executable path, log directory, with '?' for spaces. It copies the staged files over the
 * application folder, writes a line to UpdateManager.log in the log directory and starts the
 * executable again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TORREBEX.UpdateManager
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: TORREBEX.UpdateManager language stagedPath appPath exePath logDir");
                return 0x21;
            }
            string appPath = ToPath(args[2]);
            string stagedPath = Path.Combine(appPath, ToPath(args[1]));
            string exePath = ToPath(args[3]);
            string logDir = ToPath(args[4]);
            // 等待调用者退出
            Thread.Sleep(1000);
            int copied = 0;
            if (Directory.Exists(stagedPath))
            {
                string root = Path.GetFullPath(stagedPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(appPath, file.Substring(root.Length));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                    copied++;
                }
            }
            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false, WorkingDirectory = appPath });
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "UpdateManager.log"), string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] 从 {2} 复制 {3} 个文件到 {4}, 已重启 {5}{6}",
                DateTime.Now, args[0], stagedPath, copied, appPath, exePath, Environment.NewLine));
            return 0;
        }

        /// <summary>
        /// '?' 还原为空格, 在 Windows 之外把 '\' 换成 '/'
        /// </summary>
        private static string ToPath(string arg)
        {
            string path = arg.Replace('?', ' ');
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }
    }
}
