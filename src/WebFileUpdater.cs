/*
 * Checks an update server for changed files, downloads them into a staging folder and then hands
 * off to a separate update-manager process that installs them. GetUpdateFileListAsyn fetches the
 * server's file list, turns it into UpdateInfo through GetUpdateInfo, drops entries that already
 * match the working folder, and then raises UpdateInfoReceived. Update shows an UpdateForm dialog
 * that is given this instance. UpdateFiles works through UpdateInfo on a background delegate,
 * reporting through ProgressChanged, and CancelUpdate sets a flag that it polls between files.
 * Restart installs a staged manager, kills the running application and launches the manager with
 * the paths as arguments.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Security.Cryptography;
using TORREBEX.Communication;
using TORREBEX.Controls;
using TORREBEX.Log;
using TORREBEX.Tools;

namespace TORREBEX.Update
{
    /// <summary>
    /// Callers set ServerAddr, WorkingPath and DownloadPath before starting the list fetch or the
    /// download, because the background work reads them as they are.
    /// </summary>
    public class WebFileUpdater
    {
        #region 属性 Constant

        /// <summary>
        /// Appended to ServerAddr after its trailing slashes are trimmed, so an address with or
        /// without a final '/' gives exactly one slash before filelist.xml.
        /// </summary>
        internal const string FileListConfAddr               = "/filelist.xml";

        #endregion

        #region 属性 Properties

        private static readonly IHsLogger Log = LogHelper.LogUpgrade;

        /// <summary>
        /// GetUpdateFileListAsyn replaces this wholesale with the parsed server list and then
        /// removes entries from it in place; UpdateFiles walks the result.
        /// </summary>
        public WebUpdateInfo UpdateInfo { get; set; }

        /// <summary>
        /// 服务器是否有更新
        /// </summary>
        public bool NeedUpdate
        {
            // Once the fetch has pruned the list, a nonzero count means some file differs from the
            // working folder or is still there to be deleted.
            get { return UpdateInfo.Files.Count != 0; }
        }

        /// <summary>
        /// 服务器是否强制要求更新
        /// </summary>
        public bool ForceUpdate
        {
            // Update also forces the dialog when its own force argument is true, so this reflects
            // only the server's request.
            get { return UpdateInfo.UpdateMode == FileUpdateMode.Force; }
        }

        /// <summary>
        /// 升级的服务器地址
        /// </summary>
        public string ServerAddr { get; set; }

        /// <summary>
        /// 需要升级的 Application Exe
        /// </summary>
        public string AppExePath { get; set; }

        /// <summary>
        /// 工作目录，要以 '\' 结束
        /// </summary>
        public string WorkingPath { get; set; }

        /// <summary>
        /// 下载文件的保存位置，要以 '\' 结束
        /// </summary>
        public string DownloadPath { get; set; }

        /// <summary>
        /// Update overwrites this from the download_all_files setting. In UpdateFiles it decides
        /// whether a file that runs out of retries ends the run or is skipped, and whether
        /// ProgressFinished is raised.
        /// </summary>
        public bool DownloadAllFiles { get; set; }

        #endregion

        #region 事件处理 Event

        /// <summary>
        /// These are explicit backing delegates so the On* methods and UpdateFiles can test them
        /// for null and invoke them directly.
        /// </summary>
        private EventHandler<UpdateInfoReceivedEventArgs> _updateInfoReceivedEvent;
        private EventHandler<ProgressChangedEventArgs> _progressChangedEvent;
        /// <summary>
        /// Invoked directly at the end of UpdateFiles rather than through an On method, and only
        /// when DownloadAllFiles is set.
        /// </summary>
        private EventHandler<ProgressFinishedEventArgs> _funishedEvent;
        private EventHandler _processCanceledEvent;

        /// <summary>
        /// 当收到升级文件目录时触发
        /// </summary>
        public event EventHandler<UpdateInfoReceivedEventArgs>        UpdateInfoReceived
        {
            add { _updateInfoReceivedEvent += value; }
            remove { _updateInfoReceivedEvent -= value; }
        }

        /// <summary>
        /// 当下载更新的文件时触发
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs>                   ProgressChanged
        {
            add { _progressChangedEvent += value; }
            remove { _progressChangedEvent -= value; }
        }

        /// <summary>
        /// 当所有文件下载完时触发
        /// </summary>
        public event EventHandler<ProgressFinishedEventArgs>                  ProgressFinished
        {
            add { _funishedEvent += value; }
            remove { _funishedEvent -= value; }
        }

        /// <summary>
        /// Raised on the background download thread when it finds the cancel flag set at the start
        /// of a file.
        /// </summary>
        public event EventHandler                                             ProcessCanceled
        {
            add { _processCanceledEvent += value; }
            remove { _processCanceledEvent -= value; }
        }

        #endregion

        #region 方法 Method

        public WebFileUpdater()
        {
            // Gives NeedUpdate and ForceUpdate an object to read before the server list has
            // arrived.
            UpdateInfo = new WebUpdateInfo();
        }

        /// <summary>
        /// 检查完毕后, 需要手动调用此方法激活升级窗口
        /// </summary>
        /// <param name="language">语言</param>
        /// <param name="force">是否强制升级</param>
        public void Update(string language, bool force = false)
        {
            // Passed to the logger as the context of each message written by this method.
            const string location = "Update()";
            // Each dialog option comes from app settings with a fallback. The title key carries
            // the language, so a language of "en" reads "title_en", and the retry and countdown
            // values fall back to 5, 10 and 100.
            var updateForm = new UpdateForm(this)
                                 {
                                     Text = AppconfigManager.GetAppSetting("title_" + language, "TORREBEX Auto Update"),
                                     RetryCount = AppconfigManager.GetAppSetting("retry_time", 5),
                                     RetryCountDown = AppconfigManager.GetAppSetting("retry_countdown", 10),
                                     RestartCountDown = AppconfigManager.GetAppSetting("restart_countdown", 100),
                                     AutoBegin = AppconfigManager.GetAppSetting("auto_begin", false)
                                 };
            // The string is compared exactly with "true", so a setting of "True" leaves
            // DownloadAllFiles off. The other flags are read through the typed overload.
            DownloadAllFiles = AppconfigManager.GetAppSetting("download_all_files", "false") == "true";
            updateForm.DownloadAllFiles = DownloadAllFiles;

            string topMost = AppconfigManager.GetAppSetting("topMost", "false");
            updateForm.TopMost = (topMost == "true");

            updateForm.DGV.ShowCheckBox = AppconfigManager.GetAppSetting("show_checkbox", false);

            // The server's mode and the caller's flag can each turn forced mode on, but neither
            // can turn it off.
            if (ForceUpdate)
            {
                updateForm.ForceUpdate = true;
            }

            if (force)
            {
                updateForm.ForceUpdate = true;
            }

            // Blocks until the modal dialog closes; its DialogResult then decides whether this
            // method returns or throws.
            updateForm.ShowDialog();
            DialogResult dr = updateForm.DialogResult;

            // OK is the only result that returns normally. Every other result is logged and raised
            // as an UpgradeException for the caller.
            if (dr == DialogResult.OK)
            {
                return;
            }

            string errorInfo;

            // A cancelled dialog gets its own error code, so callers can tell a user cancel apart
            // from a failed update.
            if (dr == DialogResult.Cancel)
            {
                errorInfo = string.Format(Properties.Resources.WebFileUpdater_Update_CancelUpdate, dr.GetType().Name, dr);
                Log.LogWarn(errorInfo, location);
                throw new UpgradeException(ErrorCode.UPDATEEXCEPTION_CANCEL, errorInfo);
            }

            // Any result other than OK or Cancel, such as Abort, ends up here with the generic
            // update error code.
            errorInfo = string.Format(Properties.Resources.WebFileUpdater_Update_UpdateFail, dr.GetType().Name, dr);
            Log.LogError(errorInfo, location);
            throw new UpgradeException(ErrorCode.UPDATEEXCEPTION_UPDATE_ERROR, errorInfo);
        }

        public void UpdateFiles()
        {
            const string location = "UpdateFiles()";
            // The whole download runs inside this lambda on a thread-pool thread, and the results
            // come back only through events. Handlers therefore run off the UI thread.
            Action updateFilesAction = () =>
                                            {
                                                #region 下载文件

                                                // Each file's own subfolder is created later, just
                                                // before it is written.
                                                if (!Directory.Exists(DownloadPath))
                                                    Directory.CreateDirectory(DownloadPath);
                                                long allFileSize = 0;
                                                // The sum of all declared sizes is the denominator
                                                // for the overall percentage. Skipped, deleted and
                                                // downloaded files all add their size to
                                                // readFileSize against it.
                                                Array.ForEach(UpdateInfo.Files.ToArray(), file => allFileSize += file.FileSize);

                                                // readFileSize counts finished bytes over the whole
                                                // run, retryCount counts attempts on the current
                                                // file, and failCount counts files given up on.
                                                long oneFileProcess;
                                                long allFileProcess = 0;
                                                long readFileSize = 0;
                                                int retryCount = 0;
                                                int failCount = 0;

                                                // The retry path decrements i, so one entry can be
                                                // visited several times before the loop moves on.
                                                for (int i = 0; i < UpdateInfo.Files.Count; ++i)
                                                {
                                                    // Cancellation is checked only here, between
                                                    // entries, so a download already in progress runs to
                                                    // its end first.
                                                    if (_cancelUpdate)
                                                    {
                                                        OnProcessCanceled(EventArgs.Empty);
                                                        break;
                                                    }

                                                    WebUpdateFileInfo file = UpdateInfo.Files[i];
                                                    // The staging path mirrors the working layout:
                                                    // DownloadPath plus the entry's relative folder and
                                                    // its name.
                                                    string filePath = Path.Combine(DownloadPath, file.FilePath, file.FileName);

                                                    // Delete entries act directly on the working folder
                                                    // and are never downloaded or staged.
                                                    if (file.Status == FileStatus.Delete)
                                                    {
                                                        string upgradeFile = Path.Combine(WorkingPath, file.FilePath, file.FileName);
                                                        // A relative path such as "..\.." that resolves
                                                        // outside WorkingPath is reported as a failed
                                                        // delete. readFileSize does not grow, so the overall
                                                        // percentage stays below 100.
                                                        if (!IsInsideFolder(WorkingPath, upgradeFile))
                                                        {
                                                            Log.LogWarn(
                                                                string.Format(
                                                                    Properties.Resources.
                                                                        WebFileUpdater_UpdateFiles_deleteFileFail,
                                                                    file.FileName), location);
                                                            OnProcessChanged(new ProgressChangedEventArgs(file.FileId,
                                                                                                           0,
                                                                                                           allFileProcess,
                                                                                                           Properties.Resources.stateDeleteFail));
                                                            continue;
                                                        }
                                                        try
                                                        {
                                                            if (File.Exists(upgradeFile))
                                                                File.Delete(upgradeFile);
                                                            // Example: with 1000 bytes in total and 300 already
                                                            // done, deleting a 200-byte entry raises
                                                            // readFileSize to 500 and the overall progress to
                                                            // 50.
                                                            readFileSize += file.FileSize;
                                                            allFileProcess = (100 * readFileSize) / allFileSize;
                                                            OnProcessChanged(new ProgressChangedEventArgs(file.FileId,
                                                                                                           100,
                                                                                                           allFileProcess,
                                                                                                           ""));
                                                        }
                                                        catch (Exception)
                                                        {
                                                            Log.LogWarn(
                                                                string.Format(
                                                                    Properties.Resources.
                                                                        WebFileUpdater_UpdateFiles_deleteFileFail,
                                                                    file.FileName), location);
                                                            // If the delete fails, for example because the file
                                                            // is locked, the file is renamed with
                                                            // UpdateForm.TempFileSuffix to free its path, and
                                                            // the entry counts as done.
                                                            try
                                                            {
                                                                File.Move(upgradeFile, upgradeFile + "." + UpdateForm.TempFileSuffix);
                                                                readFileSize += file.FileSize;
                                                                allFileProcess = (100 * readFileSize) / allFileSize;
                                                                OnProcessChanged(new ProgressChangedEventArgs(file.FileId,
                                                                                                               100,
                                                                                                               allFileProcess,
                                                                                                               ""));
                                                            }
                                                            catch (Exception)
                                                            {
                                                                Log.LogWarn(
                                                                    string.Format(
                                                                        Properties.Resources.
                                                                            WebFileUpdater_UpdateFiles_deleteFileFail,
                                                                        file.FileName), location);
                                                                // When the rename also fails, the break below ends
                                                                // the whole loop, so no later entry is processed.
                                                                OnProcessChanged(new ProgressChangedEventArgs(file.FileId,
                                                                                                               0,
                                                                                                               allFileProcess,
                                                                                                               Properties.Resources.stateDeleteFail));
                                                                break;
                                                            }
                                                        }
                                                        continue;
                                                    }

                                                    // A download target that would land outside
                                                    // DownloadPath counts as failed at once, with no
                                                    // retry.
                                                    if (!IsInsideFolder(DownloadPath, filePath))
                                                    {
                                                        OnProcessChanged(new ProgressChangedEventArgs(file.FileId,
                                                                                                       0,
                                                                                                       allFileProcess,
                                                                                                       Properties.
                                                                                                           Resources.
                                                                                                           WebFileUpdater_UpdateFiles_DownLoadFailPleaseRetry));
                                                        Log.LogError("file download fail" + file.FileName, null);
                                                        failCount++;
                                                        continue;
                                                    }

                                                    long currentReadFileSize = 0;
                                                    Stream stream = null;
                                                    FileStream localFileStream = null;
                                                    try
                                                    {
                                                        // A staged copy from an earlier run is reused if its
                                                        // MD5 matches the listed one, ignoring case.
                                                        // Otherwise it is deleted and downloaded again.
                                                        if (File.Exists(filePath))
                                                        {
                                                            string currentFileMd5 = CalcFileMd5(filePath);
                                                            if (currentFileMd5.ToUpper() == file.FileMd5.ToUpper())
                                                            {
                                                                readFileSize += file.FileSize;
                                                                allFileProcess = (100 * readFileSize) / allFileSize;
                                                                OnProcessChanged(new ProgressChangedEventArgs(file.FileId,
                                                                                                               100,
                                                                                                               allFileProcess,
                                                                                                               Properties.
                                                                                                                   Resources.
                                                                                                                   WebFileUpdater_UpdateFiles_fileExist));
                                                                // This continue leaves from inside the try, so the
                                                                // finally block still runs and stamps the reused
                                                                // file's times.
                                                                continue;
                                                            }
                                                            File.Delete(filePath);
                                                        }
                                                        // The URL uses the entry's SubPath, not FilePath, so
                                                        // the server layout can differ from the local one.
                                                        // Setting Proxy to null bypasses the system proxy.
                                                        HttpWebRequest request = WebRequest.Create(
                                                            ServerAddr.TrimEnd('/') + @"/" + file.SubPath + @"/" + file.FileName) as HttpWebRequest;
                                                        request.Proxy = null;
                                                        // For a non-success HTTP status, HttpWebRequest
                                                        // throws a WebException, which sends this entry into
                                                        // the retry path below.
                                                        var response = request.GetResponse();
                                                        stream = response.GetResponseStream();

                                                        // Everything before the last backslash is the file's
                                                        // folder. This relies on the backslash separators
                                                        // that Path.Combine produces on Windows.
                                                        string pathWithoutFilename = filePath.Substring(0,
                                                                                                        filePath.
                                                                                                            LastIndexOf('\\'));
                                                        if (!Directory.Exists(pathWithoutFilename))
                                                            Directory.CreateDirectory(pathWithoutFilename);
                                                        // FileMode.Create truncates any existing file at
                                                        // this path, so bytes left from an earlier attempt
                                                        // are overwritten.
                                                        localFileStream = new FileStream(filePath, FileMode.Create);

                                                        // The file is copied in chunks of up to 100 KB, with
                                                        // one progress event per chunk read.
                                                        var buffer = new byte[102400];
                                                        int ioSize = stream.Read(buffer, 0, buffer.Length);

                                                        while (ioSize > 0)
                                                        {
                                                            currentReadFileSize += ioSize;
                                                            readFileSize += ioSize;
                                                            localFileStream.Write(buffer, 0, ioSize);
                                                            // Example: after the first 102400-byte chunk of a
                                                            // 250000-byte file, the integer arithmetic gives
                                                            // 10240000 / 250000 = 40 percent.
                                                            oneFileProcess = (100 * currentReadFileSize)/file.FileSize;
                                                            allFileProcess = (100 * readFileSize)/allFileSize;
                                                            OnProcessChanged(new ProgressChangedEventArgs(file.FileId,
                                                                                                          oneFileProcess,
                                                                                                           allFileProcess,
                                                                                                           string.Empty));
                                                            ioSize = stream.Read(buffer, 0, buffer.Length);
                                                        }
                                                        // A successful download resets the counter, so the
                                                        // next file starts with a full set of retries.
                                                        retryCount = 0;
                                                    }
                                                    catch (Exception)
                                                    {
                                                        // retryCount rises once per failure and is checked
                                                        // before it rises, so a file is given up after six
                                                        // failed attempts in a row.
                                                        if (retryCount >= 5)
                                                        {
                                                            OnProcessChanged(new ProgressChangedEventArgs(file.FileId,
                                                                                                           0,
                                                                                                           allFileProcess,
                                                                                                           Properties.
                                                                                                               Resources.
                                                                                                               WebFileUpdater_UpdateFiles_DownLoadFailPleaseRetry));
                                                            Log.LogError("file download fail" + file.FileName, null);
                                                            failCount++;
                                                            retryCount = 0;
                                                            // With DownloadAllFiles on, the loop moves to the
                                                            // next entry and the failure shows in
                                                            // ProgressFinished; otherwise the run stops here.
                                                            if (DownloadAllFiles)
                                                            {
                                                                continue;
                                                            }
                                                            break;
                                                        }
                                                        ++retryCount;
                                                        // Decrementing i makes the loop revisit this entry.
                                                        // The bytes counted in this attempt are taken back
                                                        // so the overall percentage does not count them
                                                        // twice.
                                                        --i;
                                                        readFileSize -= currentReadFileSize;
                                                        allFileProcess = (100 * readFileSize) / allFileSize;
                                                        // Shows a countdown from 5 to 1, one message per
                                                        // second, and blocks this background thread for
                                                        // about five seconds before the retry.
                                                        for (int j = 0; j < 5; j++)
                                                        {
                                                            OnProcessChanged(new ProgressChangedEventArgs(file.FileId,
                                                                                                           0,
                                                                                                           allFileProcess,
                                                                                                           string.
                                                                                                               Format(
                                                                                                                   Properties
                                                                                                                       .
                                                                                                                       Resources
                                                                                                                       .
                                                                                                                       WebFileUpdater_UpdateFiles_DownLoadFail_SecondsRetry,
                                                                                                                   (5 -
                                                                                                                    j)))
                                                                );
                                                            System.Threading.Thread.Sleep(1000);
                                                        }
                                                        // An empty message clears the countdown text before
                                                        // the next attempt starts.
                                                        OnProcessChanged(new ProgressChangedEventArgs(file.FileId,
                                                                                                          0,
                                                                                                      allFileProcess,
                                                                                                            string.Empty));
                                                    }
                                                    finally
                                                    {
                                                        // The streams are closed before the file times are
                                                        // set, so the handle on the staged file is released
                                                        // first.
                                                        if (localFileStream != null)
                                                        {
                                                            localFileStream.Close();
                                                            localFileStream.Dispose();
                                                        }
                                                        if (stream != null)
                                                        {
                                                            stream.Close();
                                                            stream.Dispose();
                                                        }
                                                        // Stamps the times from the server list onto
                                                        // whatever file is at the staging path, including a
                                                        // partial one from a failed attempt. The next
                                                        // attempt deletes that file once its MD5 check
                                                        // fails.
                                                        if (File.Exists(filePath))
                                                        {
                                                            File.SetCreationTime(filePath, file.CreationTime);
                                                            File.SetLastAccessTime(filePath, file.LastAccessTime);
                                                            File.SetLastWriteTime(filePath, file.LastWriteTime);
                                                        }
                                                    }
                                                }

                                                // With DownloadAllFiles off, nothing is raised here
                                                // at the end of the run, whether it succeeded,
                                                // failed or was cancelled.
                                                if (_funishedEvent != null)
                                                {
                                                    if (DownloadAllFiles)
                                                        _funishedEvent(this, new ProgressFinishedEventArgs(failCount));
                                                }

                                                #endregion
                                            };
            // Starts the lambda on the thread pool and returns at once, before any file is
            // processed.
            updateFilesAction.BeginInvoke(null, null);
        }

        /// <summary>
        /// appExecutablePath is passed on to the update manager, while the AppExePath property only
        /// picks which running processes to kill.
        /// </summary>
        public void Restart(string language, string appExecutablePath, string logDir)
        {
            // Passed to the logger as the context of each message written by this method.
            const string location = "public void Restart()";

            #region 读取升级所需配置

            // 从 config 读取需要复制的 UM 名字
            string umName = AppconfigManager.GetAppSetting("manager", "TORREBEX.UpdateManager.exe");

            #endregion

            #region 第一步是覆盖 UM 文件
            // Runs before the manager process starts, so a staged copy of the manager is the one
            // that gets launched.
            UpdateManagerTool(umName);
            #endregion
           
            #region 开启UM进程

            // Spaces become '?' so that each of the five values stays a single token in the
            // space-separated argument string. For example, "C:\Program Files\App\" becomes
            // "C:\Program?Files\App\".
            string downloadFilePath = DownloadPath;
            string workingPath      = WorkingPath;
            string appExePath       = appExecutablePath;

            downloadFilePath = downloadFilePath.Replace(" ", "?");
            workingPath      = workingPath.Replace(" ", "?");
            appExePath       = appExePath.Replace(" ", "?");
            logDir           = logDir.Replace(" ", "?");

            // The manager receives its values by position: language, staging folder, working
            // folder, application exe, log folder.
            string arguments = string.Format("{0} {1} {2} {3} {4}",
                                             language, downloadFilePath, workingPath, appExePath, logDir);
            // mono 按 shell 规则解析参数, '\' 需要转义
            if (Path.DirectorySeparatorChar == '/')
                arguments = arguments.Replace("\\", "\\\\");

            // Running processes are matched on the exe name without its extension, and a second
            // exact name check comes before each kill.
            string appName = Path.GetFileNameWithoutExtension(AppExePath);
            Process[] processList = Process.GetProcessesByName(appName);

            foreach (Process t in processList)
            {
                if (t.ProcessName == appName)
                    t.Kill();
            }

            // The manager is started from this application's base directory. With UseShellExecute
            // off, the file is run directly rather than through the shell.
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, umName),
                Arguments = arguments,
                UseShellExecute = false,
            };

            var p = new Process { StartInfo = startInfo };

            try
            {
                // An UpgradeException thrown here is caught by the catch below, which wraps it
                // with the exception-variant message. Both paths throw with the restart error
                // code.
                if (!p.Start())
                {
                    string errorMsg = string.Format(Properties.Resources.WebFileUpdater_Restart_startUpdateManagerFail,
                                                    umName);
                    Log.LogError(errorMsg, location);
                    throw new UpgradeException(ErrorCode.UPDATEEXCEPTION_RESTART_ERROR, errorMsg);
                }
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format(Properties.Resources.WebFileUpdater_Restart_startUpdateManagerFailWithException,
                                                umName, ex);
                Log.LogError(errorMsg, location);
                throw new UpgradeException(ErrorCode.UPDATEEXCEPTION_RESTART_ERROR, errorMsg);
            }

            #endregion

            // Environment.Exit ends the whole process and never returns, leaving the manager
            // running alone.
            Application.ExitThread();
            Environment.Exit(0);
        }

        #endregion

        #region 内部支持方法

        /// <summary>
        /// CancelUpdate sets this and the download loop reads it. Nothing resets it, so after one
        /// cancel this instance stops every later UpdateFiles run at its first entry.
        /// </summary>
        private bool _cancelUpdate;

        /// <summary>
        /// Moves the staged manager exe and the zip library DLL from DownloadPath into the base
        /// directory. A failure for either is logged and shown in a message box but not thrown, so
        /// Restart carries on with the old file.
        /// </summary>
        private void UpdateManagerTool(string umFileName)
        {
            const string location = "private void UpdateManagerTool(string umFileName)";

            #region 默认覆盖 UM 文件
            string updateManagerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, umFileName);
            string updateManagerFilePath = Path.Combine(DownloadPath, umFileName);

            if (File.Exists(updateManagerFilePath))
            {
                try
                {
                    // File.Move fails if the target already exists, so the old copy is deleted
                    // first. File.Delete does not complain when the target is missing.
                    File.Delete(updateManagerPath);
                    File.Move(updateManagerFilePath, updateManagerPath);
                }
                catch (Exception ex)
                {
                    string errorMsg = string.Format(Properties.Resources.WebFileUpdater_UpdateManagerTool_CopyUodateManagerFail, updateManagerPath, ex);
                    Log.LogError(errorMsg, location);
                    MsgBoxUtility.ShowError(errorMsg);
                }
            }

            string zipDllName = "ICSharpCode.SharpZipLib.dll";
            string zipDllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, zipDllName);
            string zipDllFilePath = Path.Combine(DownloadPath, zipDllName);

            if (File.Exists(zipDllFilePath))
            {
                try
                {
                    File.Delete(zipDllPath);
                    File.Move(zipDllFilePath, zipDllPath);
                }
                catch (Exception ex)
                {
                    string errorMsg = string.Format(Properties.Resources.WebFileUpdater_UpdateManagerTool_CopyZipDllFail, zipDllName, ex);
                    Log.LogError(errorMsg, location);
                    MsgBoxUtility.ShowError(errorMsg);
                }
            }
            #endregion
        }

        public void GetUpdateFileListAsyn()
        {
            const string location = "GetUpdateFileListAsyn()";
            // Runs on a thread-pool thread. UpdateInfoReceived is raised from that thread whether
            // the fetch succeeds or fails.
            Action getUpdateFileListRunAsyn = () =>
                                                  {
                                                      string resp;

                                                      try
                                                      {
                                                          var webClient = new WebClient();
                                                          webClient.Proxy = null;
                                                          // As in UpdateFiles, a null proxy sends the request
                                                          // straight to ServerAddr.
                                                          byte[] bytes = webClient.DownloadData(ServerAddr.TrimEnd('/') + FileListConfAddr);
                                                          resp = Encoding.UTF8.GetString(bytes);

                                                          // GetUpdateInfo returns an empty WebUpdateInfo
                                                          // rather than throwing when the XML cannot be
                                                          // parsed.
                                                          UpdateInfo = GetUpdateInfo(resp);
                                                          // Entries are removed while the loop walks the list;
                                                          // each RemoveAt is followed by --i so the entry that
                                                          // moves into that index is checked too.
                                                          for (int i = 0; i < UpdateInfo.Files.Count; ++i)
                                                          {
                                                              WebUpdateFileInfo file = UpdateInfo.Files[i];
                                                              string filePath = Path.Combine(WorkingPath,
                                                                                             file.FilePath,
                                                                                             file.FileName);
                                                              // Entries whose path resolves outside WorkingPath
                                                              // are dropped here, before UpdateFiles ever sees
                                                              // them.
                                                              if (!IsInsideFolder(WorkingPath, filePath))
                                                              {
                                                                  UpdateInfo.Files.RemoveAt(i);
                                                                  --i;
                                                                  continue;
                                                              }
                                                              // A delete entry stays only while its file still
                                                              // exists in the working folder.
                                                              if (file.Status == FileStatus.Delete)
                                                              {
                                                                  if (!File.Exists(filePath))
                                                                  {
                                                                      UpdateInfo.Files.RemoveAt(i);
                                                                      --i;
                                                                  }
                                                              }
                                                              else
                                                              {
                                                                  // Any other entry stays unless the local file exists
                                                                  // and its MD5 matches, ignoring case. A missing
                                                                  // local file is always downloaded.
                                                                  if (File.Exists(filePath))
                                                                  {
                                                                      string fileMd5 = CalcFileMd5(filePath);
                                                                      if (fileMd5.ToUpper() == file.FileMd5.ToUpper())
                                                                      {
                                                                          UpdateInfo.Files.RemoveAt(i);
                                                                          --i;
                                                                      }
                                                                  }
                                                              }
                                                          }
                                                      }
                                                      catch
                                                      {
                                                          // Any failure in download, parsing or pruning is
                                                          // only logged; the caller learns of it only through
                                                          // the list carried by the event.
                                                          Log.LogError(
                                                              Properties.Resources
                                                                  .WebFileUpdater_GetUpdateFileListAsyn_GetUpdateFileListFail,
                                                              location);
                                                      }
                                                      finally
                                                      {
                                                          // Reports whatever UpdateInfo holds now: the pruned
                                                          // list, the earlier object if the download failed,
                                                          // or a partly pruned list if a check threw.
                                                          OnUpdateInfoReceived(new UpdateInfoReceivedEventArgs(UpdateInfo));
                                                      }
                                                  };
            getUpdateFileListRunAsyn.BeginInvoke(null, null);
        }

        /// <summary>
        /// 取消更新
        /// </summary>
        public void CancelUpdate()
        {
            // Only sets the flag; the running download notices it at its next entry and then
            // raises ProcessCanceled.
            _cancelUpdate = true;
        }

        /// <summary>
        ///  把升级信息 xml 信息转化为 string
        /// </summary>
        public static string EncodeFlieList(WebUpdateInfo info)
        {
            string xml;
            using (var memoryStream = new MemoryStream())
            {
                // create serializer object
                var serelize = new XmlSerializer(typeof(WebUpdateInfo));

                // serialize to the stream - pass stream for writing
                serelize.Serialize(memoryStream, info);
                xml = Encoding.UTF8.GetString(memoryStream.ToArray());
            }

            return xml;
        }

        /// <summary>
        ///  把升级信息 xml 字符串转化为 WebUpdateInfo 对象
        /// </summary>
        public WebUpdateInfo GetUpdateInfo(string xml)
        {
            const string location = "GetUpdateInfo(string xml)";
            var list = new WebUpdateInfo();

            try
            {
                using (var reading = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                {
                    var serializer = new XmlSerializer(typeof(WebUpdateInfo));
                    list = serializer.Deserialize(reading) as WebUpdateInfo;
                }
            }
            catch
            {
                Log.LogWarn(TORREBEX.Update.Properties.Resources.
                                WebFileUpdater_GetUpdateInfo_ParseUpdateFileInfoFail, location);
            }

            return list;
        }

        protected virtual void OnUpdateInfoReceived(UpdateInfoReceivedEventArgs e)
        {
            if (_updateInfoReceivedEvent != null)
                _updateInfoReceivedEvent(this, e);
        }

        /// <summary>
        /// Handler exceptions are caught and logged here, so a failing progress handler cannot send
        /// a finished download into the retry path or stop the loop.
        /// </summary>
        protected virtual void OnProcessChanged(ProgressChangedEventArgs e)
        {
            const string location = "OnProcessChanged(ProgressChangedEventArgs e)";
            try
            {
                if (_progressChangedEvent != null)
                    _progressChangedEvent(this, e);
            }
            catch (Exception ex)
            {
                Log.LogWarn(Properties.Resources.WebFileUpdater_OnProcessChanged_CallProgressChangedFail + ex, location);
            }
        }

        protected virtual void OnProcessCanceled(EventArgs e)
        {
            if (_processCanceledEvent != null)
                _processCanceledEvent(this, e);
        }

        /// <summary>
        /// Decides whether a path resolves inside a base folder after both are made absolute.
        /// Example: with base "C:\App", the path "C:\App\..\Win\x.dll" becomes "C:\Win\x.dll" and
        /// fails the check.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            try
            {
                // An empty or null base counts as the current directory.
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                // The trailing separator stops a sibling folder such as "C:\AppData" from matching
                // the root "C:\App".
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                // The comparison ignores case, as Windows file paths do.
                return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that GetFullPath rejects, for example one with invalid characters, counts
                // as outside, so the caller skips it.
                return false;
            }
        }

        /// <summary>
        /// Returns the MD5 as 32 uppercase hex characters, or an empty string when the file is
        /// missing or cannot be read. Callers compare with ToUpper, so an empty result never equals
        /// a listed MD5.
        /// </summary>
        public static string CalcFileMd5(string filePath)
        {
            const string location = "CalcFileMd5(string filePath)";

            var tmpFilePath     = string.Empty;
            bool newFile        = false;
            FileStream fileStream = null;

            if (!File.Exists(filePath))
                return string.Empty;

            try
            {
                // FileShare.Read fails if another process has the file open for writing. That
                // leaves fileStream null and triggers the copy below.
                fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception)
            {
                Log.LogInfo(Properties.Resources.WebFileUpdater_CalcFileMd5_OpenFileFail + filePath, location);
            }

            if (fileStream == null)
            {
                try
                {
                    newFile = true;
                    tmpFilePath = $@"{filePath}.tmp";
                    File.Copy(filePath, tmpFilePath, true);
                    fileStream = new FileStream(tmpFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception)
                {
                    Log.LogError(Properties.Resources.WebFileUpdater_CalcFileMd5_GetFileMd5Fail, location);
                    return string.Empty;
                }
            }

            var sb = new StringBuilder(32);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] computedHash = md5.ComputeHash(fileStream);

            // "X2" gives two uppercase hex digits per byte, so the 16-byte digest becomes 32
            // characters.
            Array.ForEach(computedHash, hash => sb.Append(hash.ToString("X2")));

            fileStream.Close();
            fileStream.Dispose();
            if (newFile)
            {
                try
                {
                    if (File.Exists(tmpFilePath))
                        File.Delete(tmpFilePath);
                }
                catch (Exception)
                {
                    // A leftover temp file is only logged; the hash is still returned.
                    Log.LogError(
                        Properties.Resources.WebFileUpdater_CalcFileMd5_RemoveTmpFileFail + tmpFilePath);
                }
            }

            return sb.ToString();
        }

        #endregion
    }

    /// <summary>
    /// Carries the list that GetUpdateFileListAsyn ended with, whether the fetch succeeded or not.
    /// </summary>
    public class UpdateInfoReceivedEventArgs : EventArgs
    {
        public WebUpdateInfo UpdateInfo { get; set; }

        public UpdateInfoReceivedEventArgs(WebUpdateInfo updateInfo)
        {
            UpdateInfo = updateInfo;
        }
    }

    /// <summary>
    /// One progress report for a single file entry, raised per chunk, per skip or delete, and per
    /// retry countdown step.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The FileId of the entry being processed, taken from the server's list.
        /// </summary>
        public int CurrentFileId { get; set; }
        /// <summary>
        /// Integer percentage of the current file: 0 on failure or retry, 100 when skipped or
        /// deleted.
        /// </summary>
        public long OneFileProcess { get; set; }
        /// <summary>
        /// Integer percentage of all declared bytes handled so far; a retry lowers it again.
        /// </summary>
        public long AllFileProcess { get; set; }
        /// <summary>
        /// A status or error message for the row. It is empty during normal downloading and after
        /// the retry countdown ends.
        /// </summary>
        public string ErrorInfo { get; set; }

        public ProgressChangedEventArgs(int currentFileId, long oneFileProcess, long allFileProcess, string errorInfo)
        {
            CurrentFileId = currentFileId;
            OneFileProcess = oneFileProcess;
            AllFileProcess = allFileProcess;
            ErrorInfo = errorInfo;
        }
    }

    /// <summary>
    /// 通知升级完成
    /// </summary>
    public class ProgressFinishedEventArgs : EventArgs
    {
        /// <summary>
        /// 下载失败的文件个数
        /// </summary>
        public int FailCount { get; set; }

        /// <summary>
        /// The number of files that were given up on after their retries, or whose path fell
        /// outside the staging folder.
        /// </summary>
        public ProgressFinishedEventArgs(int failCount)
        {
            FailCount = failCount;
        }
    }
}
