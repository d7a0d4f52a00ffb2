/*
 * Example client of TORREBEX.Update, the part a launcher such as Setup.exe plays:
 *   publish DIR               writes DIR/filelist.xml for the files under DIR (the server side)
 *   web SERVER-URL APP-EXE    checks an HTTP server, shows the update dialog and restarts
 *   t2 CONFIG-FILE APP-EXE    the same over a T2 connection
 * Run it in the application's folder; the settings are in Setup.exe.config.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TORREBEX.Communication;
using TORREBEX.Update;

namespace Setup
{
    internal static class Program
    {
        private const string Language = "zh-CN";

        /// <summary>
        /// STAThread puts the main thread in a single-threaded apartment, as Windows Forms expects
        /// of any forms or dialogs that the update calls open on this thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // "publish" needs only the mode and DIR, while "web" and "t2" also need APP-EXE. For
            // example, "Setup web SERVER" has two arguments and exits here with 2. An empty
            // argument list is caught by the first test.
            if (args.Length < 2 || (args[0] != "publish" && args.Length < 3))
            {
                Console.Error.WriteLine("usage: Setup publish DIR | web SERVER-URL APP-EXE | t2 CONFIG-FILE APP-EXE");
                return 2;
            }
            // The log folder is taken from the current directory, not the folder of Setup.exe.
            // Only the web and t2 modes pass it on, to Restart.
            string logDir = Path.Combine(Environment.CurrentDirectory, "log");
            // Exit codes are 0 for success or no update, 1 for the two caught exception types, and
            // 2 for bad usage. Any other exception leaves Main uncaught.
            try
            {
                switch (args[0])
                {
                    case "publish":
                        Publish(args[1]);
                        return 0;
                    case "web":
                        return Web(args[1], Path.GetFullPath(args[2]), logDir);
                    case "t2":
                        return T2(args[1], Path.GetFullPath(args[2]), logDir);
                }
            }
            catch (UpgradeException ex)
            {
                Console.WriteLine(ex.ToShortString());
                return 1;
            }
            catch (T2CommunicationException ex)
            {
                Console.WriteLine(ex.ToShortString());
                return 1;
            }
            // This is reached only when no case matched. A mode such as "foo" passes the check
            // above only when given three or more arguments.
            Console.Error.WriteLine("unknown mode " + args[0]);
            return 2;
        }

        internal static void Publish(string dir)
        {
            // The path is made absolute and given exactly one trailing separator, so that
            // Substring(root.Length) below yields a path relative to DIR. For example, "pub/" and
            // "pub" both become "/abs/pub/".
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var info = new WebUpdateInfo();
            int fileId = 0;
            // Ordinal sorting gives the same file order, and so the same FileIds (starting at 1),
            // on every run over the same tree.
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                // This is the directory relative to root, or "" for a file directly in it. For
                // example, "/abs/pub/lib/a.dll" gives "lib/a.dll", whose directory is "lib".
                string relative = Path.GetDirectoryName(file.Substring(root.Length));
                // Only the root-level filelist.xml, the output of an earlier run, is skipped. A
                // filelist.xml inside a subfolder is still listed.
                if (relative.Length == 0 && Path.GetFileName(file) == "filelist.xml")
                {
                    continue;
                }
                // 文件列表使用 '\' 作为目录分隔符
                string subPath = relative.Length > 0 ? relative.Replace(Path.DirectorySeparatorChar, '\\') + "\\" : "";
                // FilePath and SubPath both get the same value, for example "lib\" for a file
                // under lib, or "" at the root.
                info.Files.Add(new WebUpdateFileInfo
                {
                    FileId = ++fileId,
                    FileName = Path.GetFileName(file),
                    FilePath = subPath,
                    SubPath = subPath,
                    FileSize = new FileInfo(file).Length,
                    FileMd5 = WebFileUpdater.CalcFileMd5(file),
                    CreationTime = File.GetCreationTime(file),
                    LastWriteTime = File.GetLastWriteTime(file),
                    LastAccessTime = File.GetLastAccessTime(file),
                });
            }
            // The list is written only after the scan, so the new file is not part of it. On the
            // next run, the check above skips it.
            File.WriteAllText(Path.Combine(root, "filelist.xml"), WebFileUpdater.EncodeFlieList(info));
            Console.WriteLine("{0} files published", info.Files.Count);
        }

        private static int Web(string server, string appExe, string logDir)
        {
            // The working path is the current directory plus a trailing backslash, and downloads
            // go to its UpdateFiles subfolder.
            string workingPath = Environment.CurrentDirectory + "\\";
            var updater = new WebFileUpdater
            {
                ServerAddr = server,
                WorkingPath = workingPath,
                DownloadPath = workingPath + "UpdateFiles\\",
                AppExePath = appExe,
            };
            // The handler is attached before the request starts, and a ManualResetEvent stays set.
            // So WaitOne returns even if the event fired before the wait began. It waits with no
            // timeout.
            var received = new ManualResetEvent(false);
            updater.UpdateInfoReceived += (sender, e) => received.Set();
            updater.GetUpdateFileListAsyn();
            received.WaitOne();
            // NeedUpdate is read only after UpdateInfoReceived has fired, so it reflects the
            // received file list.
            if (!updater.NeedUpdate)
            {
                Console.WriteLine("no update");
                return 0;
            }
            updater.Update(Language);
            // Restart runs only after Update has returned, and it gets the same language, the
            // application exe and the log folder.
            updater.Restart(Language, appExe, logDir);
            return 0;
        }

        private static int T2(string configFile, string appExe, string logDir)
        {
            // The using block disposes the updater on every exit path, including the "no update"
            // return and exceptions.
            using (var updater = new Updater(configFile) { AppExepath = appExe })
            {
                if (!updater.NeedUpdate())
                {
                    Console.WriteLine("no update");
                    return 0;
                }
                // The dialog title comes from the setting "title_zh-CN", or "" when it is absent.
                updater.Update(AppconfigManager.GetAppSetting("title_" + Language, ""));
                // The exe that performs the restart is named by the "manager" setting, which
                // defaults to TORREBEX.UpdateManager.exe. Restart runs inside the using block, so
                // the updater has not yet been disposed.
                updater.Restart(Language, AppconfigManager.GetAppSetting("manager", "TORREBEX.UpdateManager.exe"), appExe, logDir);
            }
            return 0;
        }
    }
}
