/*
 * Runs Updater end to end against a T2 file store kept on disk. Site lays out an application
 * folder, a store folder and a config file pointing at both, and each test writes files into them
 * before calling NeedUpdate or Update. Update runs with the application folder as the current
 * folder, while Ui watchers on other threads read and press the UpdateForm and message boxes it
 * opens. The checks cover the error numbers Update throws, the row states in the grid, which files
 * are staged, deleted or listed for later deletion, and a full restart through Setup.exe and the
 * update manager.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TORREBEX.Communication;
using Xunit;

namespace TORREBEX.Update.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Makes root/app (the application folder), root/store (the server's file store) and the
        /// T2 config file, and hands back the config file's path.
        /// </summary>
        private static string Site(TempDir root)
        {
            Directory.CreateDirectory(Path.Combine(root.Path, "app"));
            Directory.CreateDirectory(Path.Combine(root.Path, "store"));
            // scanpath is the application folder being compared and storepath the store. savepath
            // and filterdir together give app/filestore/HSUpdate, where the tests below find
            // downloaded files.
            return root.Write("t2.ini", string.Format("[fileupdate]\nscanpath={0}/app/\nsavepath=./filestore/\nfilterdir=HSUpdate\nstorepath={0}/store\n", root.Path));
        }

        private static T2DataHandler Connect(string config)
        {
            // A connected handler with its FileUpdater ready, for the Updater(IT2DataHandler)
            // constructor and for watching progress events.
            var handler = new T2DataHandler();
            handler.Connect(config, 1000);
            handler.InitFileUpdater(1000);
            return handler;
        }

        /// <summary>
        /// Runs Update with the application folder as the current folder, as the launcher does.
        /// </summary>
        private static void Update(Updater updater, string folder)
        {
            string current = Environment.CurrentDirectory;
            // Relative paths such as ./filestore/ and UCF_LaterDeleteFilelist.dat land under the
            // application folder while Update runs. The finally block restores the folder even
            // when Update throws.
            Environment.CurrentDirectory = folder;
            try
            {
                updater.Update("升级");
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        private static string Row(UpdateForm form, int index)
        {
            DataGridViewRow row = form.DGV.DGV.Rows[index];
            // A row reads as file name and state, for example "a.txt 等待下载".
            return row.Cells["fNameColumn"].Value + " " + row.Cells["fStateColumn"].Value;
        }

        [Fact]
        public void NeedUpdateAnswersFromTheStoreForBothConstructors()
        {
            using (var root = new TempDir())
            {
                string config = Site(root);
                root.Write("app/a.txt", "same");
                root.Write("store/a.txt", "same");
                using (var updater = new Updater(config))
                {
                    // Identical content in app and store means nothing needs updating.
                    Assert.False(updater.NeedUpdate());
                }

                // A delete list naming a file that still exists in app is enough to need an
                // update.
                root.Write("store/deletelist.txt", "old.txt\n");
                root.Write("app/old.txt", "old");
                using (var updater = new Updater(config))
                {
                    Assert.True(updater.NeedUpdate());
                }

                File.Delete(Path.Combine(root.Path, "app", "old.txt"));
                // With old.txt gone, a file that only the store has, in a subfolder, still needs
                // an update; this time through the handler constructor.
                root.Write("store/lib/b.dll", "v2");
                using (var updater = new Updater(Connect(config)))
                {
                    Assert.True(updater.NeedUpdate());
                }
            }
        }

        [Fact]
        public void ConstructorsRefuseMissingConnectionsAndStores()
        {
            // A null handler and a handler that was never connected both give error 7.
            Assert.Equal(7, Assert.Throws<UpgradeException>(() => new Updater((IT2DataHandler)null)).ErrorNo);
            Assert.Equal(7, Assert.Throws<UpgradeException>(() => new Updater(new T2DataHandler())).ErrorNo);
            using (var root = new TempDir())
            {
                string config = root.Write("t2.ini", "[fileupdate]\nscanpath=" + root.Path + "/\nstorepath=" + root.Path + "/none\n");

                // A missing store folder or a missing config file fails in the constructor with
                // T2CommunicationException, not UpgradeException.
                Assert.Throws<T2CommunicationException>(() => new Updater(config));
                Assert.Throws<T2CommunicationException>(() => new Updater(config + ".none"));
            }
        }

        [Fact]
        public void UpdateWithNothingToDoThrowsNoUpdate()
        {
            using (var root = new TempDir())
            using (var updater = new Updater(Site(root)))
            {
                Assert.Equal(4, Assert.Throws<UpgradeException>(() => updater.Update("升级")).ErrorNo);
            }
        }

        [Fact]
        public void UpdateDeletesThenDownloadsTheTickedFiles()
        {
            // auto_begin is removed so the list can be changed before the update starts.
            // show_checkbox gives each row the tick box that the watcher clears for a.txt.
            using (new Settings("auto_begin", null, "show_checkbox", "true"))
            using (var root = new TempDir())
            {
                string config = Site(root);
                string app = Path.Combine(root.Path, "app");
                root.Write("app/a.txt", "v1");
                root.Write("app/old.txt", "old");
                // A file named like the test host cannot be deleted now. Its row ends as 退出后删除,
                // and its name goes to UCF_LaterDeleteFilelist.dat.
                root.Write("app/testhost.net48.exe", "me");
                root.Write("store/a.txt", "v2");
                root.Write("store/b.txt", "v2");
                root.Write("store/deletelist.txt", "old.txt\ntesthost.net48.exe\n");
                var listed = Ui.OnForm(f => f is UpdateForm, f =>
                {
                    var form = (UpdateForm)f;
                    // Deletions are listed first, in delete-list order, then downloads.
                    string rows = string.Join(",", Enumerable.Range(0, form.DGV.RowCount).Select(i => Row(form, i)));
                    // Row 2 is a.txt. Unticking it leaves the row at 等待下载 and keeps a.txt out of
                    // filestore.
                    form.DGV.DGV["checkColumn", 2].Value = false;
                    Ui.Get<Button>(f, "btnUpdate").PerformClick();
                    return rows;
                });
                // A second watcher waits until lblProgress reads 100%, then reads all four rows.
                var done = Ui.OnForm(f => f is UpdateForm && Ui.Text(f, "lblProgress") == "100%",
                    f => string.Join(",", Enumerable.Range(0, 4).Select(i => Row((UpdateForm)f, i))));

                using (var updater = new Updater(config))
                {
                    Update(updater, app);
                }

                Assert.Equal("old.txt 等待删除,testhost.net48.exe 等待删除,a.txt 等待下载,b.txt 等待下载", listed.Result);
                Assert.Equal("old.txt 删除完成,testhost.net48.exe 退出后删除,a.txt 等待下载,b.txt 下载完成", done.Result);
                Assert.Null(root.Read("app/filestore/HSUpdate/a.txt"));
                Assert.Equal("v2", root.Read("app/filestore/HSUpdate/b.txt"));
                Assert.Null(root.Read("app/old.txt"));
                Assert.Equal("testhost.net48.exe\n", root.Read("app/UCF_LaterDeleteFilelist.dat"));
            }
        }

        [Fact]
        public void FailedFilesGoFirstAndAreRetriedAloneUntilTheLimit()
        {
            using (var root = new TempDir())
            {
                string config = Site(root);
                root.Write("store/a.txt", "v2");
                root.Write("store/b.txt", "v2");
                T2DataHandler handler = Connect(config);
                var results = new List<int>();
                // Records each progress event's per-file result: 100 for a.txt and -2 for each try
                // at b.txt.
                handler.FileUpdater.OnProgressChange += (one, all, info) => results.Add(one);
                // b.txt is removed from the store after the handler connects. It is still listed,
                // and its download then fails with -2, 文件存储中没有该文件.
                File.Delete(Path.Combine(root.Path, "store", "b.txt"));
                bool sortedOffTheUiThread = false;
                var begun = Ui.OnForm(f => f is UpdateForm, f =>
                {
                    DataGridView grid = ((UpdateForm)f).DGV.DGV;
                    // A Sorted event raised while InvokeRequired is true would mean the grid was
                    // sorted from another thread; the test expects none.
                    grid.Sorted += (s, e) => sortedOffTheUiThread |= grid.InvokeRequired;
                    Ui.Get<Button>(f, "btnUpdate").PerformClick();
                    return 0;
                });
                // Waits until row 0 is painted red, which shows that the failed file has moved to
                // the top.
                var failed = Ui.OnForm(f => f is UpdateForm && ((UpdateForm)f).DGV.DGV.Rows[0].Cells[0].Style.ForeColor == Color.Red,
                    f => Row((UpdateForm)f, 0));
                // Only reads the retry question's text; no button is pressed here.
                var question = Ui.OnMessageBox(f => Ui.Text(f, "lblMessage"));

                using (new Settings("auto_begin", null))
                using (var updater = new Updater(handler))
                {
                    // b.txt is tried twice, so results ends with 100, -2, -2, and Update then
                    // throws error 5.
                    Assert.Equal(5, Assert.Throws<UpgradeException>(() => Update(updater, Path.Combine(root.Path, "app"))).ErrorNo);
                }

                Assert.Equal(0, begun.Result);
                Assert.False(sortedOffTheUiThread);
                Assert.Equal("b.txt 下载失败: [-2]文件存储中没有该文件", failed.Result);
                Assert.Equal("1 个文件更新失败，是否重新更新？(0-1)", question.Result);
                Assert.Equal(new[] { 100, -2, -2 }, results);
            }
        }

        [Fact]
        public void AStoreThatIsGoneShowsTheSystemErrorBox()
        {
            // Runs once answering Yes and once answering No to the system-error box, each with a
            // fresh site.
            foreach (string answer in new[] { "btnYes", "btnNo" })
            using (var root = new TempDir())
            {
                string config = Site(root);
                root.Write("store/a.txt", "v2");
                using (var updater = new Updater(config))
                {
                    // Deleting the store after construction makes the update meet a missing store,
                    // which brings up the 错误 box.
                    Directory.Delete(Path.Combine(root.Path, "store"), true);
                    var box = Ui.Answer(answer);
                    // 否 leaves the dialog open, with only Cancel enabled, until the user cancels it.
                    var left = Task.Run(() =>
                    {
                        box.Wait();
                        Thread.Sleep(2000);
                        // For Yes nothing more is done. For No, the buttons are read 2 s after the
                        // box closes, and then Cancel is pressed.
                        return answer == "btnYes" ? "" : Ui.OnForm(f => f is UpdateForm, f =>
                        {
                            string enabled = string.Join(" ", new[] { "btnUpdate", "btnHide", "btnCancel" }.Select(b => Ui.Get<Button>(f, b).Enabled));
                            Ui.Get<Button>(f, "btnCancel").PerformClick();
                            return enabled;
                        }).Result;
                    });

                    // Either answer ends in error 5.
                    Assert.Equal(5, Assert.Throws<UpgradeException>(() => Update(updater, Path.Combine(root.Path, "app"))).ErrorNo);
                    // The box text starts with the question, followed by the fault on its own
                    // line.
                    Assert.StartsWith("错误|发生系统故障，是否退出更新？\r\n系统故障: 文件存储不可用", box.Result);
                    Assert.Equal(answer == "btnYes" ? "" : "False False True", left.Result);
                }
            }
        }

        [Fact]
        public void CancelThrowsCancel()
        {
            using (new Settings("auto_begin", null))
            using (var root = new TempDir())
            {
                string config = Site(root);
                root.Write("store/a.txt", "v2");
                // The watcher is started before Update and presses Cancel on the dialog, so Update
                // throws error 1.
                Ui.CancelUpdate();
                using (var updater = new Updater(config))
                {
                    Assert.Equal(1, Assert.Throws<UpgradeException>(() => Update(updater, Path.Combine(root.Path, "app"))).ErrorNo);
                }
            }
        }

        [Fact]
        public void RestartKillsOnlyThisAppAndTheManagerCopiesTheStagedFiles()
        {
            using (var root = new TempDir())
            {
                string config = Site(root);
                string app = Path.Combine(root.Path, "app");
                Mono.Install(app);
                // The manager executable is moved into the store, so it comes back into app only
                // through the update, as the final check shows.
                File.Move(Path.Combine(app, "TORREBEX.UpdateManager.exe"), Path.Combine(root.Path, "store", "TORREBEX.UpdateManager.exe"));
                root.Write("store/ICSharpCode.SharpZipLib.dll", "zip");
                root.Write("store/lib/b.txt", "v2");
                Directory.CreateDirectory(Path.Combine(root.Path, "other"));

                // running is root/App, the program that Setup is told to restart. other is a copy
                // with the same name in another folder, which must survive.
                using (var running = Mono.StartApp(root.Path))
                using (var other = Mono.StartApp(Path.Combine(root.Path, "other")))
                {
                    // Setup gets "t2", the config file and the path of the running program.
                    using (var setup = Mono.Start(Path.Combine(app, "Setup.exe"), string.Format("t2 \"{0}\" \"{1}\"", config, running.StartInfo.FileName), app))
                    {
                        Assert.True(setup.WaitForExit(60000));
                    }
                    // Restart must end running within 10 s while other keeps running.
                    Assert.True(running.WaitForExit(10000));
                    Assert.False(other.HasExited);
                    other.Kill();
                    other.WaitForExit();
                    string log = Path.Combine(app, "log", "UpdateManager.log");
                    // the manager creates the log before it writes the line: wait for the whole line
                    Mono.WaitFor(() => File.Exists(log) && File.ReadAllText(log).EndsWith(Environment.NewLine));
                }
                // The manager copied the staged files into app, including a file in a subfolder.
                Assert.Equal("v2", File.ReadAllText(Path.Combine(app, "lib", "b.txt")));
                Assert.Equal("zip", File.ReadAllText(Path.Combine(app, "ICSharpCode.SharpZipLib.dll")));
                Assert.True(File.Exists(Path.Combine(app, "TORREBEX.UpdateManager.exe")));
                // The log line names the restarted executable, root/App.
                Assert.Contains("已重启 " + Path.Combine(root.Path, "App"), File.ReadAllText(Path.Combine(app, "log", "UpdateManager.log")));
            }
        }
    }
}
