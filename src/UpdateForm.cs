/*
 * Runs a file update dialog in one of two modes. In T2 mode it builds its own lists from the
 * updater's last delete and update lists, deletes obsolete files first, then hands the checked
 * files to T2FileUpdater and matches each progress callback to a file by a running index. In Web
 * mode it only lists WebFileUpdater's files and mirrors that updater's progress events. Callbacks
 * arrive off the UI thread, so every helper that touches controls marshals itself back with Invoke
 * or BeginInvoke. A T2 pass that ends with failures sorts them to the top and asks, up to
 * RetryCount times, whether to rerun only those; success asks about a restart and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TORREBEX.Communication;
using TORREBEX.Controls;
using TORREBEX.Log;
using System.Threading;
using System.Globalization;
using System.Runtime.InteropServices;
using TORREBEX.Tools;

namespace TORREBEX.Update
{
    public partial class UpdateForm : TORREBEX.Controls.ThemeForm.FormBase.ThemeForm
    {
        /// <summary>
        /// With bRevert false this returns the handle of the window's own system menu, which
        /// OnHandleCreated edits.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("USER32.DLL", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int RemoveMenu(IntPtr hMenu, int nPosition, int wFlags);
        private const int SC_MOVE = 0xF010;
        /// <summary>
        /// Win32 system command id of the window menu's Size entry; OnHandleCreated removes it so
        /// the frame menu offers no resizing.
        /// </summary>
        private const int SC_SIZE = 0xF000;
        /// <summary>
        /// Appended after a dot to a file that cannot be deleted; DeleteFile renames the file to
        /// that name, replacing any earlier file with the same name.
        /// </summary>
        internal const string TempFileSuffix = "C#UCF_TEMP";

        /// <summary>
        /// With bInvert true each call toggles the title bar and taskbar button once; paired with
        /// _flashWindow to draw attention around message boxes.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool FlashWindow(IntPtr hWnd, bool bInvert);

        /// <summary>
        /// While true, every Deactivate flashes the window again; InitAppIcon turns it on, and
        /// btnUpdate_Click turns it off when a pass starts.
        /// </summary>
        private bool _flashWindow = false;
        /// <summary>
        /// Compared with retryedTime, so the default of 5 allows five reruns of failed files before
        /// a pass with failures ends the form with Abort.
        /// </summary>
        private int retryCount = 5;
        /// <summary>
        /// Passed to the retry question box as its countdown argument.
        /// </summary>
        private int retryCountDown = 10;
        /// <summary>
        /// Passed to the completion and system-error boxes; the value -1 makes UpdateDone skip the
        /// restart question and close with OK at once.
        /// </summary>
        private int restartCountDown = 100;
        /// <summary>
        /// Culture name that background threads apply through InitUICulture before reading resource
        /// strings; the Web constructor keeps the zh-CN default.
        /// </summary>
        private string language = "zh-CN";
        private IHsLogger log = LogHelper.LogUpgrade;
        private string module = "TORREBEX.Update.UpdateForm";
        /// <summary>
        /// Holds clones of the update list, in the same order as the grid rows that follow the
        /// delete rows; on a retry it holds the failed files instead.
        /// </summary>
        private List<T2UpdateFileInfo> updateFilelist = new List<T2UpdateFileInfo>();//最初的升级文件列表
        /// <summary>
        /// btnUpdate_Click fills it with the checked files and sends it to T2FileUpdater; callbacks
        /// read the current file from it at CurrentFileIndex, so they assume the updater reports
        /// files in this order.
        /// </summary>
        private List<T2UpdateFileInfo> needUpdateFilelist = new List<T2UpdateFileInfo>();//更新过程中实际的升级文件列表
        /// <summary>
        /// Its rows come first in the grid, which btnUpdate_Click relies on when it skips the first
        /// Count rows; emptied after each deletion run, so retries contain update rows only.
        /// </summary>
        private List<T2UpdateFileInfo> deleteFilelist = new List<T2UpdateFileInfo>();
        /// <summary>
        /// Files that this process or its companions still use; DeleteFiles collects them and
        /// SaveLaterDelete writes them out and empties the list.
        /// </summary>
        private List<T2UpdateFileInfo> laterDeleteFilelist = new List<T2UpdateFileInfo>();
        /// <summary>
        /// Clones of the files that failed in the current pass; FailedCount reads its Count, and
        /// ReUpdate builds the next pass from it.
        /// </summary>
        private List<T2UpdateFileInfo> failedFilelist = new List<T2UpdateFileInfo>();
        private T2FileUpdater T2Updater;

        private WebFileUpdater WebUpdater;

        /// <summary>
        /// Retry passes already started; only ReUpdate increments it and nothing resets it, so the
        /// limit counts across the whole life of the form.
        /// </summary>
        private int retryedTime = 0;
        private bool forceUpdate = false;//300秒是否强制升级
        private bool autoBegin = false;//20秒是否自动开始升级
        /// <summary>
        /// Set by the first close without OK in T2 mode; after that progress callbacks return early
        /// and the next close runs ClearFiles instead of cancelling again.
        /// </summary>
        private bool isCanceld = false;//是否第一次取消
        /// <summary>
        /// Set when a system error comes in from another thread; from then on callbacks return
        /// early and the retry check is skipped.
        /// </summary>
        private bool isPaused = false;//是否是出现系统故障
        /// <summary>
        /// The result that the close refused for the T2 cancel carried, or Abort kept by a system
        /// error before it; the refusal clears DialogResult, so updater_OnCanceld closes with this one.
        /// </summary>
        private DialogResult canceldResult = DialogResult.None;
        /// <summary>
        /// Thread that shows the retry question; kept so that a newer question or CancelClose can
        /// abort one still waiting.
        /// </summary>
        private Thread inquireT;

        public UpdateForm(T2FileUpdater updater)
        {
            InitializeComponent();
            InitAppIcon();
            // Captured on the creating thread so that callback and prompt threads can switch to
            // the same culture.
            this.language = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            UpdateMode = UpdateMode.T2;

            T2Updater = updater;
            T2Updater.OnProgressChange += new OnProgressChangeEventHandler(updater_OnProgressChange);
            T2Updater.OnCanceld += new OnCanceldEventHandler(updater_OnCanceld);
            // Must come before InitUpdate, which writes the delete rows first and sizes the
            // filename column from both list counts.
            CopyFilelist(T2Updater.LastDeleteFilelist, deleteFilelist, 0);
            this.InitUpdate(T2Updater.LastUpdateFilelist, 0);
        }

        /// <summary>
        /// Fills the grid straight from the update info, with file ids as row keys; deletion,
        /// selection and retries are left to WebFileUpdater, and only ForceUpdate is taken from it.
        /// </summary>
        public UpdateForm(WebFileUpdater updater)
        {
            InitializeComponent();
            InitAppIcon();
            UpdateMode = UpdateMode.Web;

            this.WebUpdater = updater;

            this.forceUpdate = updater.ForceUpdate;
            foreach (var file in updater.UpdateInfo.Files)
            {
                this.dgvFileList.AddData(file.FileId.ToString(), file.FileName, file.FileSize,
                    "", 0);
            }

            // Fewer than 7 rows widens the filename column by 17 over its original width;
            // InitUpdate applies the same rule to delete plus update rows.
            if (updater.UpdateInfo.Files.Count < 7)
            {
                dgvFileList.FilenameColwidth = dgvFileList.OriginalFilenameColwidth + 17;
            }

            this.WebUpdater.ProgressChanged += new EventHandler<ProgressChangedEventArgs>(WebUpdater_ProgressChanged);
            this.WebUpdater.ProgressFinished += new EventHandler<ProgressFinishedEventArgs>(WebUpdater_ProgressFinished);
        }

        /// <summary>
        /// Shows the failed-download count in an error box; Invoke is synchronous, so the raising
        /// thread waits until the user closes the box.
        /// </summary>
        void WebUpdater_ProgressFinished(object sender, ProgressFinishedEventArgs e)
        {
            var message = string.Format(Properties.Resources.WebFileUpdater_UpdateForm_WebUpdater_ProgressChanged_FileDownLoadFailFormat, "\r\n", e.FailCount);
            Invoke(new Action(()=>
                   {
                       this._flashWindow = true;
                       FlashWindow(this.Handle, true);
                       MsgBoxUtility.ShowError(message,null,false,this);
                       this._flashWindow = false;
                   }));
        }

        /// <summary>
        /// Looks beside the executable for the process name plus .Logo.ico, e.g. Setup.Logo.ico for
        /// Setup.exe, and uses it for both the form and the tray icon; without that file the
        /// existing icons stay.
        /// </summary>
        private void InitAppIcon()
        {
            var iconFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                System.Diagnostics.Process.GetCurrentProcess().ProcessName+".Logo.ico");
            if (File.Exists(iconFile))
            {
                this.Icon = new Icon(iconFile);
                this.ntiTaskIcon.Icon = this.Icon;
            }
            this._flashWindow = true;
        }

        /// <summary>
        /// Maps one Web progress event onto the grid. A file progress of 100 marks the row done;
        /// anything lower marks it updating, or failed when ErrorInfo has text. The overall bar
        /// then follows AllFileProcess, and 100 there finishes the form with OK.
        /// </summary>
        void WebUpdater_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            DGV.UpdateData(e.CurrentFileId.ToString(), (int)e.OneFileProcess);
            if (e.OneFileProcess == 100)
            {
                SetUpdateState(e.CurrentFileId, UpdateState.Success);
            }
            else
            {
                if (string.IsNullOrEmpty(e.ErrorInfo))
                {
                    SetUpdateState(e.CurrentFileId, UpdateState.Updating);
                }
                else
                {
                    SetUpdateState(e.CurrentFileId, UpdateState.Failed, e.ErrorInfo);
                }
                //非批量升则单个文件升级失败的情况弹出提示框
                if (!DownloadAllFiles
                    && e.ErrorInfo == Properties.Resources.WebFileUpdater_UpdateFiles_DownLoadFailPleaseRetry)
                {
                    // An error box is shown only outside batch mode, and only when ErrorInfo
                    // equals the retry resource text exactly; the file name is looked up from the
                    // grid by id.
                    var message = string.Format(Properties.Resources.WebFileUpdater_UpdateForm_WebUpdater_ProgressChanged_FileDownLoadFailSingleFormat, "\r\n",dgvFileList.GetFileNameById(e.CurrentFileId.ToString()));
                    Invoke(new Action(() =>
                     {
                         this._flashWindow = true;
                         FlashWindow(this.Handle, true);
                         MsgBoxUtility.ShowError(message, null, false,this);
                         this._flashWindow = false;
                     }));
                }
            }
            AlterAllProgress((int)e.AllFileProcess);
            if (100 == e.AllFileProcess)
            {
                UpdateDone(DialogResult.OK, 0);
            }
        }

        /// <summary>
        /// Re-posts itself with BeginInvoke so the raising thread does not wait, then closes with
        /// the result of the refused close; FormClosing then sees isCanceld already set and clears
        /// the updater's files.
        /// </summary>
        void updater_OnCanceld()
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new Action(updater_OnCanceld));
                return;
            }
            this.DialogResult = canceldResult;
            this.Close();
        }
        #region 公有方法
        /// <summary>
        /// 更新方式
        /// </summary>
        internal UpdateMode UpdateMode { get; set; }

        /// <summary>
        /// Position in needUpdateFilelist of the file the next T2 callback is about; it advances
        /// once for each file that completes or fails.
        /// </summary>
        public int CurrentFileIndex { get; set; }

        /// <summary>
        /// Size of needUpdateFilelist at the start of a pass; once CurrentFileIndex equals it,
        /// every file in the pass has been reported.
        /// </summary>
        public int UpdateFileCount { get; set; }

        public int FailedCount
        {
            get
            {
                if (failedFilelist != null)
                {
                    return failedFilelist.Count;
                }
                return 0;
            }
        }

        public int RetryCount
        {
            set { retryCount = value; }
            get { return retryCount; }
        }

        public int RetryCountDown
        {
            set { retryCountDown = value; }
            get { return retryCountDown; }
        }

        public int RestartCountDown
        {
            set { restartCountDown = value; }
            get { return restartCountDown; }
        }

        /// <summary>
        /// When false, WebUpdater_ProgressChanged shows an error box for each single file that
        /// fails with the retry message.
        /// </summary>
        public bool DownloadAllFiles { get; set; }//是否批量升级

        public UpgradeDGV DGV
        {
            get { return dgvFileList; }
        }
        /// <summary>
        /// 300秒是否强制升级
        /// </summary>
        public bool ForceUpdate
        {
            get { return forceUpdate; }
            set { forceUpdate = value; }
        }

        /// <summary>
        /// 20秒是否自动开始升级
        /// </summary>
        public bool AutoBegin
        {
            get { return autoBegin; }
            set { autoBegin = value; }
        }
        #endregion


        #region 私有方法
        /// <summary>
        /// Puts each listed file's row back to the wait-for-download text; a null or empty list
        /// does nothing.
        /// </summary>
        private void ResetState(List<T2UpdateFileInfo> filelist)
        {
            if (filelist == null || filelist.Count == 0)
            {
                return;
            }
            foreach (var file in filelist)
            {
                SetUpdateState(file.FileId, UpdateState.Wait);
            }
        }

        /// <summary>
        /// Rebuilds the grid with delete rows first, marked wait-to-delete, then one row per update
        /// file. startIndex skips leading entries, e.g. 2 on a list of 5 keeps the last 3. When
        /// both lists are empty the grid is just left cleared.
        /// </summary>
        private void InitUpdate(List<T2UpdateFileInfo> filelist, int startIndex = 0)
        {
            updateFilelist.Clear();
            CopyFilelist(filelist, updateFilelist, startIndex);
            dgvFileList.Reset();
            if ((updateFilelist == null || updateFilelist.Count == 0)
                 && (deleteFilelist == null || deleteFilelist.Count == 0))
            {
                return;
            }
            // Example: 2 deletes and 4 updates give 6 rows, so the column is widened; 3 and 4 give
            // 7 and it is not.
            if (updateFilelist.Count + deleteFilelist.Count < 7)
            {
                dgvFileList.FilenameColwidth = dgvFileList.OriginalFilenameColwidth + 17;
            }
            foreach (var file in deleteFilelist)
            {
                dgvFileList.AddData(file.FileId.ToString(), file.FileName,
                    file.FileSize, Properties.Resources.stateWaitDelete);
            }
            foreach (var file in updateFilelist)
            {
                dgvFileList.AddData(file.FileId.ToString(), file.FileName,
                    file.FileSize, "");
            }
        }

        /// <summary>
        /// 把soure中从StartIndex开始到最后的文件列表复制到dest中
        /// </summary>
        /// <param name="soure"></param>
        /// <param name="dest"></param>
        /// <param name="startIndex"></param>
        private void CopyFilelist(List<T2UpdateFileInfo> soure, List<T2UpdateFileInfo> dest, int startIndex = 0)
        {
            // dest is emptied before copying, so a null or empty source leaves it empty; a
            // startIndex at or past the source count copies nothing, and a negative one makes the
            // list indexer throw.
            if (dest == null)
            {
                return;
            }
            dest.Clear();
            if (soure == null || soure.Count == 0)
            {
                return;
            }
            for (int i = startIndex; i < soure.Count; i++)
            {
                dest.Add(soure[i].Clone());
            }
        }

        /// <summary>
        /// Marshals to the UI thread synchronously, then sets the bar and the label together, e.g.
        /// 45 shows 45%.
        /// </summary>
        private void AlterAllProgress(int allFileProgress)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(AlterAllProgress), allFileProgress);
                return;
            }

            this.prgAllFile.Value = allFileProgress;
            this.lblProgress.Text = allFileProgress.ToString() + "%";
        }

        /// <summary>
        /// From a worker thread it waits a second and re-posts itself. On the UI thread OK disables
        /// every button and asks the finish question on a new thread, which closes through
        /// DoneClose; any other result is stored, and Abort leaves only Cancel enabled.
        /// </summary>
        private void UpdateDone(DialogResult result, int errorNo = 0)
        {
            if (this.InvokeRequired)
            {
                // Blocks the calling worker thread for one second before the UI thread handles the
                // result.
                Thread.Sleep(1000);
                this.BeginInvoke(new Action<DialogResult, int>(UpdateDone), result, errorNo);
                return;
            }

            // OK 由 DoneClose 设置: mono 设置 DialogResult 时立即关闭模式窗体, 提问结束前窗体须保持打开
            if (result != DialogResult.OK)
            {
                this.DialogResult = result;
            }
            if (result == DialogResult.OK)
            {
                this.btnUpdate.Enabled = false;
                this.btnHide.Enabled = false;
                this.btnCancel.Enabled = false;

                // The question box is raised from a separate thread through Invoke, so UpdateDone
                // returns to the message loop without waiting for the user.
                new Thread(new ThreadStart(() =>
                {
                    InitUICulture(language);
                    this._flashWindow = true;
                    Invoke(new Action(() =>
                    {
                        FlashWindow(this.Handle, true);
                        // -1 skips the question and closes with OK at once.
                        if (this.RestartCountDown == -1)
                        {
                            DoneClose();
                        }
                        else
                        {
                            if (MsgBoxUtility.ShowConfirmYesNo(
                                string.Format("{0}", Properties.Resources.tipUpdateDone),
                                    this.RestartCountDown))
                            {
                                DoneClose();
                            }
                            else
                            {
                                // Declining turns the result into Cancel before closing, so in T2
                                // mode FormClosing treats it as a cancel rather than a finished
                                // update.
                                this.DialogResult = DialogResult.Cancel;
                                this.CancelClose();
                            }
                        }
                    }));
                    this._flashWindow = false;
                })).Start();
            }
            else if (result == DialogResult.Abort)
            {
                this.btnUpdate.Enabled = false;
                this.btnHide.Enabled = false;
                this.btnCancel.Enabled = true;
            }
        }

        /// <summary>
        /// T2 progress callback. The file it concerns is taken from needUpdateFilelist at
        /// CurrentFileIndex, not from the arguments. A oneFileProgress below -1 or above 100, or an
        /// allFileProgress of -1, counts as a failure; any other value is shown as that row's
        /// percent, and 100 completes the file.
        /// </summary>
        void updater_OnProgressChange(int oneFileProgress, int allFileProgress, string errorInfo)
        {
            string module = "updater_OnProgressChange(int , int , string )";
            string log_i = string.Empty;
            // Applies the captured culture to whichever thread raised the callback, before any
            // resource string is read.
            InitUICulture(language);
            if (isCanceld || isPaused)
            {
                return;
            }
            // Example: (-162, 40, "") is a failure and also starts the system-error path; (-1, 40,
            // "") is not a failure and only writes -1 into the row's progress.
            T2UpdateFileInfo updatefile = needUpdateFilelist[CurrentFileIndex];
            //下载文件失败的情况
            if ((oneFileProgress < -1 || oneFileProgress > 100)
               || allFileProgress == -1)
            {
                if (string.IsNullOrEmpty(errorInfo))
                {
                    // With no text from the caller, the updater turns the numeric code into a
                    // message.
                    errorInfo = T2Updater.GetErrorInfo(oneFileProgress);
                }
                log_i = string.Format("{0}\"{1}\\{2}\"{3} ([{4}]{5})",
                    Properties.Resources.logDownloadFile, updatefile.SubPath, updatefile.FileName, Properties.Resources.logFail,oneFileProgress, errorInfo);
                log.LogError(log_i, module);
                SetUpdateState(updatefile.FileId, UpdateState.Failed, 
                    string.Format("{0}: [{1}]{2}", Properties.Resources.stateDownloadFail, oneFileProgress, errorInfo));
                // Cloned before the index moves on, because the retry pass rebuilds the grid from
                // this list.
                failedFilelist.Add(needUpdateFilelist[CurrentFileIndex].Clone());
                CurrentFileIndex++;
                //发生系统故障
                if (oneFileProgress == -162)
                {
                    OccurSystemError(oneFileProgress, errorInfo);
                }
            }
            #region 下载成功更新进度
            else
            {
                dgvFileList.UpdateData(updatefile.FileId.ToString(), oneFileProgress);
                SetUpdateState(updatefile.FileId, UpdateState.Updating);
                if (oneFileProgress == 100)
                {
                    log_i = string.Format("{0}\"{1}\\{2}\"{3}",
                        Properties.Resources.logDownloadFile, updatefile.SubPath, updatefile.FileName, Properties.Resources.logSuccess);
                    log.LogInfo(log_i, module);
                    SetUpdateState(updatefile.FileId, UpdateState.Success, Properties.Resources.stateDownloadDone);
                    CurrentFileIndex++;
                    AlterAllProgress(allFileProgress);
                }
                // Checked even when the current file has not reached 100, so the overall value
                // alone can finish the form.
                if (allFileProgress == 100)
                {
                    UpdateDone(DialogResult.OK);

                }
            }
            #endregion
            //添加一个是否发生系统故障的判断
            if (CurrentFileIndex == UpdateFileCount && FailedCount > 0 && !isPaused && !isCanceld)
            {
                //所下载的文件都遍历过后,若有失败的则排到最前面，再次重新更新
                // Reached once the last file of the pass has been reported with at least one
                // failure and no pause or cancel; failed rows are sorted first and the view
                // scrolls back to the top, on the UI thread.
                this.Invoke(new Action(() =>
                {
                    dgvFileList.DGV.Sort(DgvRowComparer.Instance);
                    dgvFileList.DGV.FirstDisplayedScrollingRowIndex = 0;
                }));
                // With retryCount 5, after the fifth retry pass retryedTime is 5, so any more
                // failures end with Abort instead of another question.
                if (retryedTime >= retryCount)
                {
                    UpdateDone(DialogResult.Abort);
                }
                else
                {
                    log_i = string.Format("{0} {1}({2}-{3})",
                         FailedCount, Properties.Resources.tipReUpdate, retryedTime, retryCount);
                    log.LogWarn(log_i, module);
                    InquireReUpdate();
                }
            }
        }

        /// <summary>
        /// On a worker thread it sets isPaused before the synchronous Invoke, so callbacks arriving
        /// meanwhile return early. On the UI thread it keeps Abort as the result the cancelling close
        /// carries, leaves only Cancel enabled, flashes, and asks whether to close.
        /// </summary>
        private void OccurSystemError(int errorNo, string errorInfo)
        {
            if (this.InvokeRequired)
            {

                isPaused = true;
                this.Invoke(new Action<int, string>(OccurSystemError), errorNo, errorInfo);
                return;
            }
            btnUpdate.Enabled = false;
            btnHide.Enabled = false;
            btnCancel.Enabled = true;
            // 不设置 DialogResult: mono 设置时立即关闭模式窗体, 选"否"时窗体须保持打开
            canceldResult = DialogResult.Abort;

            this._flashWindow = true;
            FlashWindow(this.Handle, true);

            // Yes closes through CancelClose; No leaves the form open with only Cancel enabled.
            if (MsgBoxUtility.ShowErrorYesNo(
                string.Format("{0}\r\n{1}", Properties.Resources.tipOccurSystemError, errorInfo), restartCountDown))
            {
                CancelClose();
            }

            this._flashWindow = false;
        }

        /// <summary>
        /// Sleeps a second on the calling thread, aborts any earlier question thread, then asks on
        /// a new thread so the caller is not held while the box is open. Yes runs ReUpdate; No, or
        /// a limit already reached, leaves the form as it is.
        /// </summary>
        private void InquireReUpdate()
        {
            Thread.Sleep(1000);
            AbortThread(this.inquireT);
            this.inquireT = new Thread(new ThreadStart(() =>
            {
                InitUICulture(language);
                this._flashWindow = true;
                Invoke(new Action(() =>
                {
                    FlashWindow(this.Handle, true);
                }));
                // The limit is tested before the box, so at the limit no question is shown at all.
                if (retryedTime >= retryCount
                    || !MsgBoxUtility.ShowErrorYesNo(
                    string.Format("{0} {1}({2}-{3})", FailedCount,
                    Properties.Resources.tipReUpdate, retryedTime, retryCount), retryCountDown))
                {
                    return;
                }
                ReUpdate();
                this._flashWindow = false;
            }));
            this.inquireT.Start();
        }

        /// <summary>
        /// Aborts only a thread that exists and is still running; a null or finished thread is
        /// ignored.
        /// </summary>
        private void AbortThread(Thread t)
        {
            if (t != null && t.IsAlive)
            {
                t.Abort();
            }
        }

        /// <summary>
        /// On the UI thread it logs the retry using the count before the increment, re-enables the
        /// buttons, rebuilds the grid from failedFilelist and starts a new pass through
        /// btnUpdate_Click.
        /// </summary>
        private void ReUpdate()
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new Action(ReUpdate));
                return;
            }
            string log_i = string.Format("{0}...({1}-{2})", Properties.Resources.logRetry, retryedTime, retryCount);
            log.LogInfo(log_i, "ReUpdate()");
            retryedTime++;

            btnUpdate.Enabled = true;
            btnHide.Enabled = true;
            btnCancel.Enabled = true;

            // Has to copy the failed list before btnUpdate_Click clears it; deleteFilelist is
            // already empty, so every new row is an update row.
            InitUpdate(failedFilelist);
            btnUpdate_Click(null, null);
        }

        /// <summary>
        /// 单文件进度采用进程百分比显示，第一次出现错误则将文件名移到最前面，重新更新
        /// 所有文件进度采用百分比完成文件数，全部下载完成则下载完成，出现错误则提示是否重新更新,并检查下载是否完整
        /// 每个文件都会保存一份临时备份文件，setup.exe保存为setup.exe.C#UCF_TEMP,完整更新完成则立即删除
        /// 取消则全部删除临时备份文件，恢复原始版本，非批量更新把其他文件的进度设为0
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            this._flashWindow = false;
            btnUpdate.Enabled = false;
            btnHide.Enabled = true;
            btnCancel.Enabled = true;

            if (this.UpdateMode == UpdateMode.T2)
            {
                needUpdateFilelist.Clear();
                // The first deleteFilelist.Count rows are delete rows and are skipped; each
                // checked row after them takes its own entry from updateFilelist.
                for (int i = 0; i < dgvFileList.RowCount; i++)
                {
                    //无需删除的文件
                    if (i >= deleteFilelist.Count)
                    {
                        DataGridViewRow row = dgvFileList.DGV.Rows[i];
                        DataGridViewCheckBoxCell checkcell =
                         (row.Cells["checkColumn"] as DataGridViewCheckBoxCell);
                        if ((bool)checkcell.Value)
                        {
                            needUpdateFilelist.Add(updateFilelist[i - deleteFilelist.Count]);
                        }
                    }
                }

                // The counters and the failure list are reset before deleting, so callbacks from
                // the new download start at the first checked file.
                CurrentFileIndex = 0;
                UpdateFileCount = needUpdateFilelist.Count;
                failedFilelist.Clear();
                AlterAllProgress(0);

                //下载之前都要先删掉需要删除的文件
                DeleteFiles(deleteFilelist);
                deleteFilelist.Clear();//更新失败也会用deleteFilelist放失败后需要再次删除的文件，所以每次更新完毕后必须清空DeleteFilelist

                //无需更新的情况
                if (needUpdateFilelist.Count == 0)
                {
                    // With nothing to download the pass is already complete, so the bar is set to
                    // 100 and the form finishes with OK.
                    AlterAllProgress(100);
                    UpdateDone(DialogResult.OK, 0);
                    return;
                }

                try
                {
                    T2Updater.UpdateFile(needUpdateFilelist);
                }
                catch (T2FileUpdateException ex)
                {
                    // A failure to start the download re-enables Update so the user can try again;
                    // the other buttons keep their state.
                    this.btnUpdate.Enabled = true;
                    this._flashWindow = true;
                    FlashWindow(this.Handle, true);
                    MsgBoxUtility.ShowError(ex.ToShortString());
                    this._flashWindow = false;
                }
            }
            else
            {
                // Web mode ignores the grid selection and the delete list; WebUpdater runs the
                // whole update.
                this.WebUpdater.UpdateFiles();
            }
        }

        /// <summary>
        /// Handles each delete row. Files this process or its companions use are only listed for
        /// later deletion, others are removed through DeleteFile, and each row ends as done,
        /// postponed or failed. The postponed list is then written to UCF_LaterDeleteFilelist.dat
        /// in the current directory; any error while writing it is ignored.
        /// </summary>
        private void DeleteFiles(List<T2UpdateFileInfo> deleteFilelist)
        {
            string module = this.module + "DeleteFiles(List<T2UpdateFileInfo>)";
            string log_i = "";
            string mySelf = Path.GetFileName(Application.ExecutablePath);
            string mySelfConfig = mySelf + ".config";
            // Executable name read through AppconfigManager under the key "manager"; it and its
            // .config file are postponed as well.
            string manager = AppconfigManager.GetAppSetting("manager", "TORREBEX.UpdateManager.exe");
            string managerConfig = manager + ".config";
            string sharpZipLib = "ICSharpCode.SharpZipLib.dll";
            foreach (var file in deleteFilelist)
            {
                SetUpdateState(file.FileId, UpdateState.Deleting);
                // Matching compares FileName alone, exactly and case-sensitively, without SubPath.
                if (file.FileName == mySelf
                    || file.FileName == mySelfConfig
                    || file.FileName == manager
                    || file.FileName == managerConfig
                    || file.FileName == sharpZipLib)
                {
                    laterDeleteFilelist.Add(file.Clone());
                    // A postponed file still shows 100 and success, with the delete-later text.
                    dgvFileList.UpdateData(file.FileId.ToString(), 100);
                    SetUpdateState(file.FileId, UpdateState.Success, Properties.Resources.stateDeleteLater);
                    log_i = string.Format("{0}《{1}》{2}, {3}", Properties.Resources.logDeleteFile,
                        file.SubPath + file.FileName, Properties.Resources.logFail, Properties.Resources.stateDeleteLater);
                    log.LogWarn(log_i, module);
                }
                else if (DeleteFile(file.SubPath + file.FileName))
                {
                    dgvFileList.UpdateData(file.FileId.ToString(), 100);
                    SetUpdateState(file.FileId, UpdateState.Success, Properties.Resources.stateDeleteDone);
                    log_i = string.Format("{0}《{1}》{2}", Properties.Resources.logDeleteFile,
                        file.SubPath + file.FileName, Properties.Resources.logSuccess);
                    log.LogInfo(log_i, module);
                }
                else
                {
                    SetUpdateState(file.FileId, UpdateState.Failed, Properties.Resources.stateDeleteFail);
                    log_i = string.Format("{0}《{1}》{2}", Properties.Resources.logDeleteFile,
                        file.SubPath + file.FileName, Properties.Resources.logFail);
                    log.LogError(log_i, module);
                }
            }
            try
            {
                SaveLaterDelete(laterDeleteFilelist, "UCF_LaterDeleteFilelist.dat");
            }
            catch { }
        }

        /// <summary>
        /// 保存需要退出时删除的文件
        /// </summary>
        /// <param name="filelist"></param>
        /// <param name="filename"></param>
        private void SaveLaterDelete(List<T2UpdateFileInfo> filelist, string filename)
        {
            // The list file is rewritten on each call: the old one is removed, one line per file
            // ending in \n is appended, and the result is hidden; an empty list leaves no file.
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            foreach (var file in filelist)
            {
                File.AppendAllText(filename, file.SubPath + file.FileName + "\n");
            }
            if (File.Exists(filename))
            {
                File.SetAttributes(filename, FileAttributes.Hidden);
            }
            // Empties the caller's list, so the next call writes only files postponed since then.
            filelist.Clear();
        }

        /// <summary>
        /// 删除文件,失败则循环
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private bool DeleteFile(String fileName)
        {
            string log_i = string.Empty;
            string module = "bool DeleteFile(string)";
            // A path that resolves outside the current directory is refused and reported as a
            // failure without touching the file, e.g. ..\x.dll resolves into the parent folder and
            // returns false.
            if (!IsInsideFolder(fileName, Directory.GetCurrentDirectory()))
            {
                log_i = string.Format("{0}【{1}】{2}!", Properties.Resources.logDeleteFile, fileName,
                    Properties.Resources.logFail);
                log.LogWarn(log_i, module);
                return false;
            }
            // Tries a plain delete first; if it throws, any old temp copy is removed and the file
            // is renamed to the temp name, which also counts as success. Only when the rename
            // fails too is the user asked: Retry repeats the whole attempt, Cancel returns false.
            // A missing file counts as deleted, since File.Delete does not throw for it.
            while (true)
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    log_i = string.Format("{0}【{1}】{2}! ({3})", Properties.Resources.logDeleteFile, fileName,
                        Properties.Resources.logFail, ex.ToString());
                    log.LogWarn(log_i, module);
                    string tmp = fileName + "." + TempFileSuffix;
                    try
                    {
                        //删掉已经存在的
                        File.Delete(tmp);
                        File.Move(fileName, tmp);
                    }
                    catch (Exception ex1)
                    {
                        log_i = string.Format("{0}【{1}】{2}! ({3})", Properties.Resources.logRenameFile, fileName,
                           Properties.Resources.logFail, ex1.ToString());
                        log.LogWarn(log_i, module);
                        string message = string.Format("{0}【{1}】{2}!",
                            Properties.Resources.logDeleteFile, fileName, Properties.Resources.logFail);
                        if (MessageBox.Show(message,
                         Properties.Resources.ShowWarning,
                         MessageBoxButtons.RetryCancel,
                         MessageBoxIcon.Warning) == DialogResult.Retry)
                        {
                            continue;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                break;
            }
            return true;
        }

        /// <summary>
        /// 判断路径是否位于指定目录之内
        /// </summary>
        /// <param name="path"></param>
        /// <param name="baseFolder"></param>
        /// <returns></returns>
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            // Both paths are made absolute and the base gets a trailing separator, so C:\App\sub
            // passes for base C:\App while C:\AppOld does not. An absolute path replaces the base
            // in Path.Combine and is checked as it is; case is ignored and any path error returns
            // false.
            try
            {
                string fullBase = Path.GetFullPath(baseFolder);
                if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    fullBase += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(Path.Combine(baseFolder, path));
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion


        #region 窗体手动事件
        private void btnCancel_Click(object sender, EventArgs e)
        {
            CancelClose();
        }

        /// <summary>
        /// Minimises the form, removes it from the taskbar and shows the tray icon; clicking the
        /// icon restores the first two and leaves the icon visible.
        /// </summary>
        private void btnHide_Click(object sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            ntiTaskIcon.Visible = true;
        }

        private void ntiTaskIcon_MouseClick(object sender, MouseEventArgs e)
        {
            this.ShowInTaskbar = true;
            this.WindowState = FormWindowState.Normal;
            ntiTaskIcon.Visible = true;
        }
        #endregion

        /// <summary>
        /// Aborts a pending retry question before closing, so no question box is left waiting after
        /// the form closes.
        /// </summary>
        private void CancelClose()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(CancelClose));
                return;
            }
            AbortThread(inquireT);
            this.Close();
        }

        /// <summary>
        /// Sets OK before Close so FormClosing skips the T2 cancel and cleanup.
        /// </summary>
        private void DoneClose()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(DoneClose));
                return;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// A close with reason None is always refused. In T2 mode a close without OK first cancels
        /// the updater and refuses the close; a later close, such as the one updater_OnCanceld
        /// makes, runs ClearFiles. Every close that goes through disposes the tray icon so it does
        /// not linger.
        /// </summary>
        private void UpdateForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.None)
            {
                e.Cancel = true;
                return;
            }
            if (this.UpdateMode == UpdateMode.T2 && this.DialogResult != DialogResult.OK)
            {
                if (!isCanceld)
                {
                    isCanceld = true;
                    if (canceldResult == DialogResult.None)
                    {
                        canceldResult = this.DialogResult;
                    }
                    try
                    {
                        T2Updater.CancelUpdateFile();
                    }
                    catch (T2FileUpdateException ex)
                    {
                        MessageBox.Show(ex.ToShortString());
                    }
                    e.Cancel = true;
                    return;
                }

                T2Updater.ClearFiles();
            }

            this.ntiTaskIcon.Dispose();
        }

        /// <summary>
        /// Hides Cancel when the update is forced; with AutoBegin a thread waits one second and
        /// then runs btnUpdate_Click on the UI thread.
        /// </summary>
        private void UpdateForm_Load(object sender, EventArgs e)
        {
            lblProgress.Text = "0%";
            ntiTaskIcon.Text = this.Text;
            if (forceUpdate)
            {
                btnCancel.Visible = false;
            }
            if (AutoBegin)
            {
                new Thread(new ThreadStart(() =>
                {
                    Thread.Sleep(1000);
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new Action<object, EventArgs>(btnUpdate_Click), null, null);
                        return;
                    }
                    btnUpdate_Click(null, null);
                })).Start();
            }
        }

        /// <summary>
        /// Changes only the calling thread's UI culture, and only when the name differs.
        /// </summary>
        private void InitUICulture(string language)
        {
            if (Thread.CurrentThread.CurrentUICulture.Name != language)
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
            }
        }

        private enum UpdateState
        {
            Wait,
            Updating,
            Deleting,
            Failed,
            Success,
        }

        /// <summary>
        /// Writes the state text into the row keyed by file id. For Failed and Success a non-empty
        /// errorInfo replaces the default text, e.g. Success with stateDeleteLater shows that text
        /// in black; Failed rows turn red.
        /// </summary>
        private void SetUpdateState(int fileId, UpdateState state, string errorInfo = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int, UpdateState, string>(SetUpdateState), fileId, state, errorInfo);
                return;
            }
            switch (state)
            {
                case UpdateState.Wait:
                    dgvFileList.UpdateData(fileId.ToString(), Properties.Resources.stateWaitDownload);
                    break;
                case UpdateState.Updating:
                    dgvFileList.UpdateData(fileId.ToString(), Properties.Resources.stateUpdating);
                    break;
                case UpdateState.Deleting:
                    dgvFileList.UpdateData(fileId.ToString(), Properties.Resources.stateDeleting);
                    break;
                case UpdateState.Failed:
                    dgvFileList.UpdateData(fileId.ToString(),
                        errorInfo.Length > 0 ? errorInfo : Properties.Resources.stateDownloadFail);
                    dgvFileList.UpdateColor(fileId.ToString(), Color.Red);
                    break;
                case UpdateState.Success:
                    dgvFileList.UpdateData(fileId.ToString(),
                        errorInfo.Length > 0 ? errorInfo : Properties.Resources.stateDownloadDone);
                    dgvFileList.UpdateColor(fileId.ToString(), Color.Black);
                    break;
                default:
                    dgvFileList.UpdateData(fileId.ToString(), Properties.Resources.stateDownloadDone);
                    break;
            }
        }

        /// <summary>
        /// Flashes again each time the form loses focus while _flashWindow is on.
        /// </summary>
        private void UpdateForm_Deactivate(object sender, EventArgs e)
        {
            if (_flashWindow)
            {
                FlashWindow(this.Handle, true);
            }
        }

        /// <summary>
        /// Once the handle exists, removes the Size command from the system menu; flag 0 selects
        /// the item by command id.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IntPtr hMenu = GetSystemMenu(this.Handle, false);
            RemoveMenu(hMenu, SC_SIZE, 0);
        }
    }
}
