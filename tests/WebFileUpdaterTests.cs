/*
 * End-to-end tests for the web updater. Each test publishes a folder as the server side would,
 * serves it over a local HTTP server, and checks the update list against a scratch working folder.
 * It then runs downloads, deletions, cancels and the restart through the real dialogs. Settings
 * overrides and Ui helpers steer the dialogs. Every test first waits for the update list to be
 * received before it starts an update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TORREBEX.Update.Tests
{
    public class WebFileUpdaterTests
    {
        /// <summary>
        /// Writes filelist.xml for the files under root through the example's publish, as a server
        /// side publishes a version, then sets the mode and puts the extra entries first.
        /// </summary>
        internal static void Publish(string root, FileUpdateMode mode, params WebUpdateFileInfo[] extra)
        {
            // Extra entries are inserted at index 0, so they always come before the published
            // files in the list. Tests that expect a particular order rely on this.
            Setup.Program.Publish(root);
            string list = Path.Combine(root, "filelist.xml");
            WebUpdateInfo info = new WebFileUpdater().GetUpdateInfo(File.ReadAllText(list));
            info.UpdateMode = mode;
            info.Files.InsertRange(0, extra);
            File.WriteAllText(list, WebFileUpdater.EncodeFlieList(info));
        }

        internal static WebUpdateFileInfo Entry(int fileId, string name, FileStatus status = FileStatus.Update, string path = "")
        {
            // Size 4 and MD5 "X" are fixed for every extra entry. These entries are only used for
            // deletions, escaping paths, or files the server does not have.
            return new WebUpdateFileInfo { FileId = fileId, FileName = name, FilePath = path, SubPath = path, FileSize = 4, FileMd5 = "X", Status = status };
        }

        private static WebFileUpdater Check(string url, string work)
        {
            // Both paths end with a backslash, and downloads go to an UpdateFiles folder under the
            // working path. Later reads such as "UpdateFiles/a.txt" depend on this layout.
            var updater = new WebFileUpdater { ServerAddr = url, WorkingPath = work + "\\", DownloadPath = work + "\\UpdateFiles\\" };
            var received = new ManualResetEventSlim();
            updater.UpdateInfoReceived += (s, e) => received.Set();
            updater.GetUpdateFileListAsyn();
            // The event must arrive within 20 seconds even when the list is broken or the server
            // is unreachable. Otherwise the test fails here rather than hanging.
            Assert.True(received.Wait(20000));
            return updater;
        }

        private static List<string> Names(WebFileUpdater updater)
        {
            return updater.UpdateInfo.Files.ConvertAll(f => f.FileName);
        }

        [Fact]
        public void CheckKeepsChangedFilesAndDeletionsOfPresentFiles()
        {
            using (var server = new TempDir())
            using (var work = new TempDir())
            {
                server.Write("a.txt", "v2");
                server.Write("c.txt", "same");
                server.Write("sub/b.txt", "v2");
                // Of the extras, old.txt exists locally and gone.txt does not. escape.txt points
                // one level above the working folder.
                Publish(server.Path, FileUpdateMode.Normal, Entry(10, "old.txt", FileStatus.Delete),
                    Entry(11, "gone.txt", FileStatus.Delete), Entry(12, "escape.txt", FileStatus.Update, "../"));
                work.Write("a.txt", "v1");
                work.Write("c.txt", "same");
                work.Write("old.txt", "old");

                using (var http = new HttpServer(server.Path))
                {
                    WebFileUpdater updater = Check(http.Url, work.Path);

                    // Extras come first, then published files. The list keeps old.txt (present, to
                    // delete) and a.txt (changed content), and keeps b.txt because it is absent
                    // locally. It drops gone.txt (nothing to delete), escape.txt (outside the
                    // folder) and c.txt (same content).
                    Assert.Equal(new[] { "old.txt", "a.txt", "b.txt" }, Names(updater));
                    Assert.True(updater.NeedUpdate);
                    Assert.False(updater.ForceUpdate);
                }
            }
        }

        [Fact]
        public void CheckWithoutAListRaisesTheEventWithNoFiles()
        {
            using (var server = new TempDir())
            using (var work = new TempDir())
            {
                // A truncated XML document: the updater must treat it as an empty list rather than
                // fail.
                server.Write("filelist.xml", "<WebUpdateInfo><Files>");
                using (var http = new HttpServer(server.Path))
                {
                    Assert.False(Check(http.Url, work.Path).NeedUpdate);
                }
                // Port 1 on loopback is expected to refuse the connection. The event still fires,
                // with no update needed.
                Assert.False(Check("http://127.0.0.1:1", work.Path).NeedUpdate);
            }
        }

        [Fact]
        public void UpdateDownloadsDeletesAndEndsWithOk()
        {
            // The restart countdown is set to 1.
            using (new Settings("restart_countdown", "1"))
            using (var server = new TempDir())
            using (var work = new TempDir())
            {
                server.Write("a.txt", "v2 a");
                server.Write("sub/b.txt", "v2 b");
                // Force mode. The download folder already holds a.txt with the published content,
                // so that file is reported as already there instead of being fetched again.
                Publish(server.Path, FileUpdateMode.Force, Entry(10, "old.txt", FileStatus.Delete));
                work.Write("old.txt", "old");
                work.Write("UpdateFiles/a.txt", "v2 a");

                using (var http = new HttpServer(server.Path))
                {
                    WebFileUpdater updater = Check(http.Url, work.Path);
                    var texts = new List<string>();
                    updater.ProgressChanged += (s, e) => texts.Add(e.CurrentFileId + ":" + e.ErrorInfo);
                    // Captures the progress dialog once its label reads 100%. It records the
                    // title, whether Cancel is still visible, and each row's progress and state.
                    var shown = Ui.OnForm(f => f is UpdateForm && Ui.Text(f, "lblProgress") == "100%", f =>
                        f.Text + "|" + Ui.Get<Control>(f, "btnCancel").Visible + "|" + string.Join(",",
                        ((UpdateForm)f).DGV.DGV.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["fProgressColumn"].Value + " " + r.Cells["fStateColumn"].Value)));

                    // Records the message box text together with whether the progress dialog is
                    // still visible while the question is shown.
                    var question = Ui.OnMessageBox(f => Ui.Text(f, "lblMessage") + " " + Application.OpenForms.OfType<UpdateForm>().Single().Visible);

                    updater.Update("zh-CN");

                    Assert.Equal("更新完成，是否立即重启程序？ True", question.Result);
                    // Each of the three rows must end at 100, and the Cancel button must be hidden
                    // once all files are done.
                    Assert.Equal("测试更新|False|100 下载完成,100 下载完成,100 下载完成", shown.Result);
                    Assert.Contains("1:文件已存在", texts);
                    Assert.Equal("v2 b", work.Read("UpdateFiles/sub/b.txt"));
                    // The Delete entry removes old.txt from the working folder itself, not from
                    // the download folder.
                    Assert.Null(work.Read("old.txt"));
                }
            }
        }

        [Fact]
        public void CancelInTheDialogThrowsCancel()
        {
            // The auto_begin setting is cleared, and the test then cancels through the dialog.
            using (new Settings("auto_begin", null))
            using (var server = new TempDir())
            using (var work = new TempDir())
            {
                server.Write("a.txt", "v2");
                Publish(server.Path, FileUpdateMode.Normal);
                using (var http = new HttpServer(server.Path))
                {
                    WebFileUpdater updater = Check(http.Url, work.Path);
                    Ui.CancelUpdate();

                    var ex = Assert.Throws<UpgradeException>(() => updater.Update("zh-CN"));

                    Assert.Equal(1, ex.ErrorNo);
                    // A cancel in the dialog must stop the update before any file is written.
                    Assert.Null(work.Read("UpdateFiles/a.txt"));
                }
            }
        }

        [Fact]
        public void MissingFileRetriesThenNamesItInAnErrorBox()
        {
            using (var server = new TempDir())
            using (var work = new TempDir())
            {
                server.Write("a.txt", "v2");
                // missing.txt is listed first and is not on the server, so its download fails
                // before a.txt is reached.
                Publish(server.Path, FileUpdateMode.Normal, Entry(10, "missing.txt"));
                using (var http = new HttpServer(server.Path))
                {
                    WebFileUpdater updater = Check(http.Url, work.Path);
                    var texts = new List<string>();
                    updater.ProgressChanged += (s, e) => texts.Add(e.ErrorInfo);
                    // Answers the next error box with OK, waiting up to 60 seconds. The result is
                    // the box title and text joined by "|", and a cancel follows so Update can
                    // end.
                    var box = Ui.Answer("btnOK", 60);
                    box.ContinueWith(t => Ui.CancelUpdate());

                    Assert.Equal(1, Assert.Throws<UpgradeException>(() => updater.Update("zh-CN")).ErrorNo);

                    Assert.Equal("错误|文件下载失败：\r\nmissing.txt", box.Result);
                    // Retry messages count down in seconds; both the 5-second and 1-second steps
                    // must appear.
                    Assert.Contains("下载失败，5 秒后重试...", texts);
                    Assert.Contains("下载失败，1 秒后重试...", texts);
                    // After the failed file, the update stops, so a.txt is never downloaded.
                    Assert.Null(work.Read("UpdateFiles/a.txt"));
                }
            }
        }

        [Fact]
        public void BatchModeGoesOnAndCountsTheFailedFiles()
        {
            // With download_all_files on, a failed file does not stop the run. The remaining files
            // are still downloaded and the failures are counted in one error box.
            using (new Settings("download_all_files", "true"))
            using (var server = new TempDir())
            using (var work = new TempDir())
            {
                server.Write("a.txt", "v2");
                Publish(server.Path, FileUpdateMode.Normal, Entry(10, "missing.txt"));
                using (var http = new HttpServer(server.Path))
                {
                    WebFileUpdater updater = Check(http.Url, work.Path);
                    var box = Ui.Answer("btnOK", 60);
                    box.ContinueWith(t => Ui.CancelUpdate());

                    Assert.Equal(1, Assert.Throws<UpgradeException>(() => updater.Update("zh-CN")).ErrorNo);

                    Assert.Equal("错误|下载结束。\r\n下载失败的文件数：1", box.Result);
                    Assert.Equal("v2", work.Read("UpdateFiles/a.txt"));
                }
            }
        }

        [Fact]
        public void CancelUpdateStopsBeforeTheNextFile()
        {
            using (var server = new TempDir())
            using (var work = new TempDir())
            {
                server.Write("a.txt", "v2");
                server.Write("b.txt", "v2");
                Publish(server.Path, FileUpdateMode.Normal);
                using (var http = new HttpServer(server.Path))
                {
                    WebFileUpdater updater = Check(http.Url, work.Path);
                    var canceled = new ManualResetEventSlim();
                    // Cancels from inside the progress handler as soon as a file reports 100. The
                    // cancel should take effect before the next file starts.
                    updater.ProgressChanged += (s, e) =>
                    {
                        if (e.OneFileProcess == 100)
                        {
                            updater.CancelUpdate();
                        }
                    };
                    updater.ProcessCanceled += (s, e) => canceled.Set();

                    // UpdateFiles is called directly, without the dialog, so the outcome is
                    // observed through ProcessCanceled.
                    updater.UpdateFiles();

                    Assert.True(canceled.Wait(20000));
                    Assert.Equal("v2", work.Read("UpdateFiles/a.txt"));
                    Assert.Null(work.Read("UpdateFiles/b.txt"));
                }
            }
        }

        [Fact]
        public void RestartMovesTheToolsKillsTheAppAndTheManagerCopiesTheFiles()
        {
            using (var server = new TempDir())
            using (var root = new TempDir())
            {
                // The app folder name contains a space, so the path passed to Setup.exe must
                // survive quoting.
                string app = Path.Combine(root.Path, "my app");
                Directory.CreateDirectory(app);
                Mono.Install(app);
                // The update manager is moved onto the server, so it reaches the app only as a
                // downloaded file.
                File.Move(Path.Combine(app, "TORREBEX.UpdateManager.exe"), Path.Combine(server.Path, "TORREBEX.UpdateManager.exe"));
                server.Write("ICSharpCode.SharpZipLib.dll", "zip");
                server.Write("sub/b.txt", "v2");
                Publish(server.Path, FileUpdateMode.Normal);

                using (var http = new HttpServer(server.Path))
                using (var running = Mono.StartApp(root.Path))
                {
                    // Setup.exe gets the mode "web", the server URL and the quoted path of the
                    // running app, and runs from the app folder.
                    using (var setup = Mono.Start(Path.Combine(app, "Setup.exe"), string.Format("web {0} \"{1}\"", http.Url, running.StartInfo.FileName), app))
                    {
                        Assert.True(setup.WaitForExit(60000));
                    }
                    // The updater must end the running app within 10 seconds of Setup exiting.
                    Assert.True(running.WaitForExit(10000));
                    string log = Path.Combine(app, "log", "UpdateManager.log");
                    // the manager creates the log before it writes the line: wait for the whole line
                    Mono.WaitFor(() => File.Exists(log) && File.ReadAllText(log).EndsWith(Environment.NewLine));
                }
                Assert.Equal("v2", File.ReadAllText(Path.Combine(app, "sub", "b.txt")));
                Assert.Equal("zip", File.ReadAllText(Path.Combine(app, "ICSharpCode.SharpZipLib.dll")));
                // After copying, the manager executable must not be left in the download folder.
                Assert.False(File.Exists(Path.Combine(app, "UpdateFiles", "TORREBEX.UpdateManager.exe")));
                // The log line must name the restarted app's full path under the root folder.
                Assert.Contains("已重启 " + Path.Combine(root.Path, "App"), File.ReadAllText(Path.Combine(app, "log", "UpdateManager.log")));
            }
        }
    }
}
