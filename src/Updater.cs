/*
 * Drives a client self-update over a T2 file-update connection. A constructor either takes an
 * already connected handler or opens and owns one, then subscribes to the file updater's file-list
 * event. That event's handler copies each list into updateFileList, which NeedUpdate tests. Update
 * shows the download dialog, configured from app settings, and turns its result into a normal
 * return or an UpgradeException. Restart kills this application's running instances and starts the
 * update manager tool with the store, scan, executable and log paths as arguments, then exits the
 * process. The private helpers move a staged copy of that tool and its zip library into the
 * application folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

using TORREBEX.Communication;
using TORREBEX.Log;
using TORREBEX.Tools;

namespace TORREBEX.Update
{
    public class Updater : IDisposable
    {
        /// <summary>
        /// Holds copies of the latest file list received from the updater. It stays null until the
        /// first OnReceiveFileList event.
        /// </summary>
        List<T2UpdateFileInfo> updateFileList;
        IT2DataHandler t2 = null;
        T2FileUpdater updater = null;
        /// <summary>
        /// This is true only when the config-file constructor created the connection. Dispose
        /// therefore closes only connections this class opened and leaves caller-owned ones open.
        /// </summary>
        bool ownConn = false;
        string appExepath;

        private string module = "TORREBEX.Update.";
        IHsLogger log = LogHelper.LogUpgrade;


        /// <summary>
        /// Uses the caller's handler and its existing FileUpdater. It throws UpgradeException when
        /// the handler is null or not connected, so any instance that gets built has a live
        /// connection.
        /// </summary>
        public Updater(IT2DataHandler t2)
        {
            this.t2 = t2;

            if (t2 == null || !t2.Connected)
            {
                throw new UpgradeException(ErrorCode.T2EXCEPTION, "T2 未初始化！");
            }
            updater = t2.FileUpdater;
            updater.OnReceiveFileList += new OnRecvFileListEventHandler(this.updater_OnReceiveFileList);
        }


        /// <summary>
        /// Creates and owns its own T2 connection from the given config file, with a 10000 timeout.
        /// A connect failure is logged, the connection disposed and the error rethrown; on success
        /// InitT2Updater creates the file updater, and disposes the connection if that fails.
        /// </summary>
        public Updater(string configFile)
        {
            string methodName = "TORREBEX.Update.Updater.AutoUpdater(string)";
            string strLog = String.Empty;

            t2 = new T2DataHandler();
            ownConn = true;

            try
            {
                t2.Connect(configFile, 10000u);
            }
            catch (T2CommunicationException ex)
            {
                strLog = string.Format("初始化T2连接失败！({0})", ex.ToShortString());
                log.LogError(strLog, methodName);
                t2.Dispose();
                throw ex;
            }
            InitT2Updater();
        }

        /// <summary>
        /// Releases the cached file list, leaves the file-list event and disposes the connection
        /// only when ownConn is set.
        /// </summary>
        public void Dispose()
        {
            updater.OnReceiveFileList -= new OnRecvFileListEventHandler(this.updater_OnReceiveFileList);
            if (updateFileList != null)
            {
                updateFileList.Clear();
                updateFileList = null;
            }
            if (ownConn)
            {
                t2.Dispose();
            }
        }

        /// <summary>
        /// Full path of the main application executable. Restart derives the process name to kill
        /// from it and compares each process's path with it, so it must be set before Restart is
        /// called.
        /// </summary>
        public string AppExepath
        {
            get { return appExepath; }
            set { appExepath = value; }
        }

        #region 方法

        /// <summary>
        /// 是否需要更新
        /// </summary>
        public bool NeedUpdate()
        {
            string methodName = module + "Updater.NeedUpdate()";

            string strLog = string.Format("{0}...", Properties.Resources.logBeginCheckUpdate);
            log.LogInfo(strLog, methodName);
            try
            {                
                // Answers only from the list cached by updater_OnReceiveFileList. It returns false
                // when no list has arrived yet or when the last one was empty.
                if (updateFileList != null && updateFileList.Count > 0)
                {                    
                    strLog = string.Format("{0}", Properties.Resources.logHasUpdate);
                    log.LogInfo(strLog, methodName);
                    return true;
                }
                else
                {
                    strLog = string.Format("{0}", Properties.Resources.logHasNoUpdate);
                    log.LogInfo(strLog, methodName);
                    return false;
                }

            }
            catch (T2FileUpdateException ex)
            {
                strLog = String.Format("{0}! ({1})", Properties.Resources.logCheckUpdateFail, ex.ToShortString());
                log.LogError(strLog, methodName);
                throw ex;
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        public void Update(string title, bool forceUpdate = false)
        {            
            string methodName = module + "Updater.Update()";

            string strLog = string.Format("{0}{1}...", Properties.Resources.logBegin, Properties.Resources.logUpdate);
            log.LogInfo(strLog, methodName);

            // Checks the updater's own last update and delete lists rather than updateFileList. A
            // pending deletion alone is enough to show the dialog.
            if ((updater.LastUpdateFilelist == null || updater.LastUpdateFilelist.Count == 0) &&
                (updater.LastDeleteFilelist == null || updater.LastDeleteFilelist.Count == 0))
            {
                strLog = string.Format("{0}", Properties.Resources.logHasNoUpdate);
                log.LogWarn(strLog, methodName);
                throw new UpgradeException(ErrorCode.UPDATEEXCEPTION_NO_UPDATE, strLog);
            }

            DialogResult result;

            UpdateForm updateForm = new UpdateForm(updater);

            // This is set outside the try, so only failures from the settings lookups or the
            // dialog itself are turned into UPDATEEXCEPTION_UPDATE_ERROR.
            updateForm.ForceUpdate = forceUpdate;
            try
            {
                if (!String.IsNullOrEmpty(title))
                {
                    updateForm.Text = title;
                }
                // These defaults apply when a key is missing or empty: 5 retries, a 10 retry
                // countdown, a 100 restart countdown, checkboxes hidden and no automatic start.
                updateForm.RetryCount = AppconfigManager.GetAppSetting("retry_time", 5);
                updateForm.RetryCountDown = AppconfigManager.GetAppSetting("retry_countdown", 10);
                updateForm.RestartCountDown = AppconfigManager.GetAppSetting("restart_countdown", 100);
                updateForm.DGV.ShowCheckBox = AppconfigManager.GetAppSetting("show_checkbox", false);
                updateForm.AutoBegin = AppconfigManager.GetAppSetting("auto_begin", false);
                // Read as a string and compared to "true" exactly, so "True" leaves the dialog
                // non-topmost.
                string topMost = AppconfigManager.GetAppSetting("topMost", "false");
                updateForm.TopMost = topMost == "true";
                
                result = updateForm.ShowDialog();
            }
            catch (Exception ex)
            {
                strLog = string.Format("{0}{1}！({2})", Properties.Resources.logUpdate, Properties.Resources.logFail, ex.ToString());
                log.LogError(strLog, methodName);
                throw new UpgradeException(ErrorCode.UPDATEEXCEPTION_UPDATE_ERROR, strLog);
            }

            // OK returns normally, Cancel maps to UPDATEEXCEPTION_CANCEL, and any other result,
            // such as Abort, maps to UPDATEEXCEPTION_UPDATE_ERROR. Callers therefore reach the
            // code after Update only when the update succeeded.
            if (result == DialogResult.OK)
            {
                strLog = String.Format("{0}{1}!", Properties.Resources.logUpdate, Properties.Resources.logDone);
                log.LogInfo(strLog, methodName);
                return;
            }
            else if (result == DialogResult.Cancel)
            {
                strLog = string.Format("{0}{1}！({2}.{3})", Properties.Resources.logCancel, Properties.Resources.logUpdate, result.GetType().Name, result);
                log.LogWarn(strLog, methodName);
                throw new UpgradeException(ErrorCode.UPDATEEXCEPTION_CANCEL, strLog);
            }
            else
            {
                strLog = string.Format("{0}{1}！({2}.{3})", Properties.Resources.logUpdate, Properties.Resources.logFail, result.GetType().Name, result);
                log.LogError(strLog, methodName);
                throw new UpgradeException(ErrorCode.UPDATEEXCEPTION_UPDATE_ERROR, strLog);
            }

        }

        /// <summary>
        /// 是否需要更新升级管理工具
        /// </summary>
        private bool NeedUpdateManagerTool(string umFilename, out string relativePath)
        {
            // The out parameter is set to empty first because the method can return early.
            relativePath = string.Empty;

            string scanPath = updater.ScanPath;
            string savePath = updater.SavePath; //filestore
            string hsUpFilterDir = t2.Configuration.UpdateFilterDir;

            string appBaseDir = AppDomain.CurrentDomain.BaseDirectory;

            // Only an application installed under the updater's scan path can have a staged copy
            // of the tool; anywhere else there is no relative path to map.
            if (!appBaseDir.StartsWith(scanPath))
            {
                return false;
            }

            // Example: scan path C:\Client\ and base directory C:\Client\Mock_Root\ give
            // Mock_Root\. A trailing separator is added when the remainder lacks one.
            relativePath = appBaseDir.Replace(scanPath, "");
            if (!relativePath.EndsWith("\\") && !relativePath.EndsWith("/"))
            {
                relativePath = relativePath + "\\"; //Mock_Root
            }

            //filestore\HSUpdate\Mock_Root\updatemanagerui.exe
            string stagedUMExe =
                            String.Format("{0}{1}\\{2}{3}",
                            savePath, hsUpFilterDir, relativePath, umFilename);

            // Returns true whenever a staged copy exists; its version is not compared with the
            // installed tool.
            if (File.Exists(stagedUMExe))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 重启应用程序
        /// </summary>
        /// <param name="language">带下划线的语言类型</param>
        public void Restart(string language, string umFilename, string appExecutablePath, string logDir)
        {
            string strLog = string.Empty;

            string methodName = module + "Updater.Restart(string, string, string, string)";

            //先升级更新管理工具
            string relativePath;
            if (NeedUpdateManagerTool(umFilename, out relativePath))
            {
                UpdateManagerTool(relativePath, umFilename);
            }
            // Application.StartupPath has no trailing separator, so one is added before the tool
            // file name is appended.
            string baseDir = Application.StartupPath;

            //更新管理工具的路径
            if (!baseDir.EndsWith("\\"))
            {
                baseDir += "\\";
            }

            string savePath = updater.SavePath;
            string scanPath = updater.ScanPath;

            // The filter directory from the connection config is appended to the save path, and
            // ConvertPath then normalizes the result. For example, D:/store/ plus HSUpdate becomes
            // D:/store/HSUpdate and then D:\store\HSUpdate\.
            string filterDir = t2.GetConfigItemString("fileupdate", "filterdir");
            if (filterDir.Length > 0)
            {
                savePath += filterDir;
                ConvertPath(ref savePath);
            }

            string exepath = appExecutablePath;

            // Spaces become '?' so each path stays a single space-separated token in strParam, for
            // example C:\Program Files\App becomes C:\Program?Files\App. The tool receives the
            // arguments in the order language, save path, scan path, executable path, log
            // directory.
            savePath = savePath.Replace(" ", "?");
            scanPath = scanPath.Replace(" ", "?");
            exepath = exepath.Replace(" ", "?");
            logDir = logDir.Replace(" ", "?");

            string strParam = string.Format("{0} {1} {2} {3} {4}",
                        language, savePath, scanPath, exepath, logDir);
            // mono 按 shell 规则解析参数, '\' 需要转义
            if (Path.DirectorySeparatorChar == '/')
            {
                strParam = strParam.Replace("\\", "\\\\");
            }

            string fileName = Path.GetFileNameWithoutExtension(AppExepath);


            // Processes are matched by name first. Each is then confirmed through ProcessHelper by
            // comparing its executable path with AppExepath, so a program with the same name
            // running from another folder stays running.
            Process[] processes = Process.GetProcessesByName(fileName);
            if (processes.Length > 0)
            {
                List<UcfProcessInfo> processInfos = ProcessHelper.GetProcessInfos();
                foreach (Process p in processes)
                {
                    UcfProcessInfo processInfo = ProcessHelper.FindProcessInfo(processInfos, p.Id);
                    if (processInfo != null)
                    {
                        try
                        {
                            string processName = Path.GetFileNameWithoutExtension(processInfo.ProcessName);
                            if (processName == fileName && processInfo.ExePath == AppExepath)
                            {
                                p.Kill();
                            }
                        }
                        catch (Exception e)
                        {
                            // A process that cannot be killed is logged and skipped, and the tool
                            // is still started.
                            strLog = string.Format("{0} {1}_{2} {3}!({4})",
                                Properties.Resources.logKillMainProcess, fileName, p.Id,Properties.Resources.logFail, e.Message);
                            log.LogError(strLog, methodName);
                        }
                    }
                }
                
            }

            // The tool must sit in the startup directory of the running application.
            string UMWithFullPath = baseDir + umFilename;//baseDir for IIS

            ProcessStartInfo hsUpdateInfo = new ProcessStartInfo(UMWithFullPath);
            hsUpdateInfo.Arguments = strParam;
            Process hsupdate = new Process();
            hsupdate.StartInfo = hsUpdateInfo;
            try
            {
                // On a successful start the message loop and then the whole process end, so the
                // method never returns on success.
                if (hsupdate.Start())
                {
                    Application.ExitThread();
                    Environment.Exit(0);
                }
                else
                {
                    strLog = string.Format("{0} {1} {2}!", Properties.Resources.logStartMangager, umFilename, Properties.Resources.logFail);
                    log.LogError(strLog, methodName);
                    MsgBoxUtility.ShowError(strLog,null,false);
                    throw new UpgradeException(ErrorCode.UPDATEEXCEPTION_RESTART_ERROR, strLog);

                }
            }
            catch (UpgradeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any failure to start is logged, shown to the user and rethrown as
                // UPDATEEXCEPTION_RESTART_ERROR.
                strLog = string.Format("{0} {1} {2}!({3})",
                    Properties.Resources.logStartMangager, umFilename , Properties.Resources.logFail, ex.ToString());
                log.LogError(strLog, methodName);
                MsgBoxUtility.ShowError(strLog,null,false);
                throw new UpgradeException(ErrorCode.UPDATEEXCEPTION_RESTART_ERROR, strLog);
            }
        }

        /// <summary>
        /// 升级升级管理工具
        /// </summary>
        private void UpdateManagerTool(string relativeDir,string umFilename)
        {
            string strLog = string.Empty;
            string methodName = module + "Updater.UpdateManagerTool(string )";

            string baseDir = AppDomain.CurrentDomain.BaseDirectory + @"\";
            string destUM = String.Format("{0}{1}", baseDir, umFilename);
            string filterDir = t2.Configuration.UpdateFilterDir;
            string stagedUMExe = string.Empty;
            // A save path containing ':' is treated as absolute, with a drive letter. Otherwise it
            // is resolved under the application base directory.
            if (updater.SavePath.Contains(":"))
            {
                stagedUMExe =
                    String.Format("{0}{1}\\{2}{3}",
                        updater.SavePath, filterDir, relativeDir,umFilename);
            }
            else
            {
                stagedUMExe =
                    String.Format("{0}{1}{2}\\{3}{4}",
                        baseDir, updater.SavePath, filterDir, relativeDir,umFilename);
            }
            

            if (File.Exists(stagedUMExe))
            {
                try
                {
                    // The old copy is deleted first because File.Move throws when the destination
                    // already exists, while File.Delete does not throw for a missing file. A
                    // failure is logged and shown but not rethrown, and the library copy below
                    // still runs.
                    File.Delete(destUM);
                    File.Move(stagedUMExe, destUM);
                    strLog = string.Format("拷贝更新管理工具{0}成功！", umFilename);
                    log.LogInfo(strLog, methodName);

                }
                catch (Exception ex)
                {
                    strLog = string.Format("拷贝更新管理工具{0}失败！({1})", umFilename, ex.ToString());
                    log.LogError(strLog, methodName);
                    MsgBoxUtility.ShowError(strLog,null,false);
                }
            }

            //拷贝升级管理工具时，同时拷贝其依赖ICSharpCode.SharpZipLib.dll, 才能在linux下运行
            //ICSharpCode.SharpZipLib.dll
            string dependDll = "ICSharpCode.SharpZipLib.dll";
            // Same staging lookup and delete-then-move replacement as for the tool, applied to the
            // zip library.
            string destFile = String.Format("{0}{1}", baseDir, dependDll);
            string stagedFile = string.Empty;
            if (updater.SavePath.Contains(":"))
            {
                stagedFile =
                    String.Format("{0}{1}\\{2}{3}",
                        updater.SavePath, filterDir, relativeDir, dependDll);
            }
            else
            {
                stagedFile =
                    String.Format("{0}{1}{2}\\{3}{4}",
                        baseDir, updater.SavePath, filterDir, relativeDir, dependDll);
            }
            if (File.Exists(stagedFile))
            {
                try
                {
                    File.Delete(destFile);
                    File.Move(stagedFile, destFile);
                    strLog = string.Format("拷贝压缩解压缩类库{0}成功！", dependDll);
                    log.LogInfo(strLog, methodName);

                }
                catch (Exception ex)
                {
                    strLog = string.Format("拷贝压缩解压缩类库{0}失败！({1})", dependDll, ex.ToString());
                    log.LogError(strLog, methodName);
                    MsgBoxUtility.ShowError(strLog, null, false);
                }
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 实例化T2文件升级器
        /// </summary>
        private void InitT2Updater()
        {
            string methodName = module + "Updater.InitUpdater()";
            string strLog = string.Empty;

            try
            {
                // Creates the file updater with a 20000 timeout and subscribes the list handler,
                // so NeedUpdate has data to read.
                updater = t2.InitFileUpdater(20000);
                updater.OnReceiveFileList += updater_OnReceiveFileList;
            }
            catch (T2FileUpdateException ex)
            {
                // File-update failures are logged and rethrown unchanged. Any other exception is
                // wrapped in UpgradeException with KERNELEXCEPTION_DEFAULT.
                strLog = string.Format("{0} T2 FileUpdater {1}！({2})", Properties.Resources.logInit , Properties.Resources.logFail , ex.ToShortString());
                log.LogError(strLog, methodName);
                t2.Dispose();
                throw ex;
            }
            catch (Exception ex)
            {
                strLog = string.Format("{0} T2 FileUpdater {1}！({2})", Properties.Resources.logInit,Properties.Resources.logFail ,ex.ToString());
                log.LogError(strLog, methodName);
                t2.Dispose();
                throw new UpgradeException(ErrorCode.KERNELEXCEPTION_DEFAULT, strLog);
            }
        }

        /// <summary>
        /// Normalizes a path to backslashes, with no doubled separators and exactly one trailing
        /// backslash. A null or empty path is left unchanged.
        /// </summary>
        private void ConvertPath(ref string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (path.Contains("/"))
                {
                    path = path.Replace('/', '\\');
                }
                while (path.Contains("\\\\"))
                {
                    path = path.Replace("\\\\", "\\");
                }
                if (!path.EndsWith("\\"))
                {
                    path = path + "\\";
                }
            }
        }
        #endregion

        #region 事件
        /// <summary>
        /// Replaces the cached list with Clone() copies of every received item instead of keeping
        /// the updater's list. An empty list leaves the cache empty, so NeedUpdate returns false.
        /// </summary>
        private void updater_OnReceiveFileList(object sender, List<T2UpdateFileInfo> filelist)
        {
            if (updateFileList == null)
            {
                updateFileList = new List<T2UpdateFileInfo>();
            }
            updateFileList.Clear();
            foreach (T2UpdateFileInfo item in filelist)
            {
                updateFileList.Add(item.Clone());
            }
        }



        #endregion
        
    }
}
