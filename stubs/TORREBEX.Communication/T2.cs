/*
 * Stand-in for the maker's TORREBEX.Communication (T2 middleware) library and its server, which
 * cannot be had. T2DataHandler.Connect reads an INI file whose [fileupdate] section names scanpath
 * (the application folder), savepath (the staging folder, relative to scanpath or absolute),
 * filterdir and storepath. The folder storepath stands for the server's file store: it holds the
 * server's current files in the application folder's layout, and deletelist.txt lists one relative
 * path a line of files to delete. T2FileUpdater compares the store with scanpath by MD5 and copies
 * files from the store into savepath + filterdir on a background thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace TORREBEX.Communication
{
    public delegate void OnRecvFileListEventHandler(object sender, List<T2UpdateFileInfo> filelist);
    public delegate void OnProgressChangeEventHandler(int oneFileProgress, int allFileProgress, string errorInfo);
    public delegate void OnCanceldEventHandler();

    public class T2CommunicationException : Exception
    {
        public T2CommunicationException(int errorNo, string errorInfo)
            : base(errorInfo)
        {
            ErrorNo = errorNo;
            ErrorInfo = errorInfo;
        }

        public int ErrorNo { get; private set; }
        public string ErrorInfo { get; private set; }

        public string ToShortString()
        {
            return string.Format("[{0}] {1}", ErrorNo, ErrorInfo);
        }
    }

    public class T2FileUpdateException : T2CommunicationException
    {
        public T2FileUpdateException(int errorNo, string errorInfo)
            : base(errorNo, errorInfo)
        {
        }
    }

    public class T2UpdateFileInfo
    {
        public int FileId { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// 相对 scanpath 的目录, 非空时以分隔符结束
        /// </summary>
        public string SubPath { get; set; }
        public long FileSize { get; set; }

        public T2UpdateFileInfo Clone()
        {
            return (T2UpdateFileInfo)MemberwiseClone();
        }
    }

    public class T2Configuration
    {
        private readonly T2DataHandler handler;

        internal T2Configuration(T2DataHandler handler)
        {
            this.handler = handler;
        }

        public string UpdateFilterDir
        {
            get { return handler.GetConfigItemString("fileupdate", "filterdir"); }
        }
    }

    public interface IT2DataHandler : IDisposable
    {
        bool Connected { get; }
        T2FileUpdater FileUpdater { get; }
        T2Configuration Configuration { get; }
        void Connect(string configFile, uint timeout);
        T2FileUpdater InitFileUpdater(int timeout);
        string GetConfigItemString(string section, string key);
    }

    public class T2DataHandler : IT2DataHandler
    {
        private readonly Dictionary<string, string> items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public T2DataHandler()
        {
            Configuration = new T2Configuration(this);
        }

        public bool Connected { get; private set; }
        public T2FileUpdater FileUpdater { get; private set; }
        public T2Configuration Configuration { get; private set; }

        /// <summary>
        /// 读取配置文件并检查文件存储是否存在
        /// </summary>
        public void Connect(string configFile, uint timeout)
        {
            if (!File.Exists(configFile))
            {
                throw new T2CommunicationException(-1, "配置文件不存在: " + configFile);
            }
            items.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configFile))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Contains("=") && !line.StartsWith(";") && !line.StartsWith("#"))
                {
                    int index = line.IndexOf('=');
                    items[section + "/" + line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
            string store = GetConfigItemString("fileupdate", "storepath");
            if (!Directory.Exists(store))
            {
                throw new T2CommunicationException(-2, "文件存储不存在: " + store);
            }
            Connected = true;
        }

        public T2FileUpdater InitFileUpdater(int timeout)
        {
            if (!Connected)
            {
                throw new T2FileUpdateException(-1, "T2 未连接");
            }
            FileUpdater = new T2FileUpdater(GetConfigItemString("fileupdate", "scanpath"),
                GetConfigItemString("fileupdate", "savepath"), Configuration.UpdateFilterDir,
                GetConfigItemString("fileupdate", "storepath"));
            return FileUpdater;
        }

        public string GetConfigItemString(string section, string key)
        {
            string value;
            return items.TryGetValue(section + "/" + key, out value) ? value : string.Empty;
        }

        public void Dispose()
        {
            Connected = false;
        }
    }

    public class T2FileUpdater
    {
        /// <summary>
        /// 文件存储中列出待删除文件的文件名
        /// </summary>
        public const string DeleteListName = "deletelist.txt";
        public const int ErrorFileNotInStore = -2;
        public const int ErrorCopyFile = -3;
        public const int ErrorSystem = -162;

        private readonly string storePath;
        private readonly string stagePath;
        private readonly List<string> stagedFiles = new List<string>();
        private readonly object sync = new object();
        private OnRecvFileListEventHandler receiveFileList;
        private bool running;
        private bool cancel;

        internal T2FileUpdater(string scanPath, string savePath, string filterDir, string storePath)
        {
            ScanPath = scanPath;
            SavePath = savePath;
            this.storePath = storePath;
            stagePath = Path.Combine(Path.Combine(scanPath, savePath), filterDir);
            Scan();
        }

        public string ScanPath { get; private set; }
        public string SavePath { get; private set; }
        public List<T2UpdateFileInfo> LastUpdateFilelist { get; private set; }
        public List<T2UpdateFileInfo> LastDeleteFilelist { get; private set; }

        /// <summary>
        /// 新的订阅者立即收到最近一次的文件列表(更新与删除)
        /// </summary>
        public event OnRecvFileListEventHandler OnReceiveFileList
        {
            add
            {
                receiveFileList += value;
                value(this, LastUpdateFilelist.Concat(LastDeleteFilelist).ToList());
            }
            remove { receiveFileList -= value; }
        }

        public event OnProgressChangeEventHandler OnProgressChange;
        public event OnCanceldEventHandler OnCanceld;

        /// <summary>
        /// 按顺序在后台把文件从存储复制到暂存目录
        /// </summary>
        public void UpdateFile(List<T2UpdateFileInfo> filelist)
        {
            lock (sync)
            {
                if (running)
                {
                    throw new T2FileUpdateException(-1, "上一次更新尚未结束");
                }
                running = true;
                cancel = false;
            }
            var files = filelist.Select(f => f.Clone()).ToList();
            new Thread(() => Run(files)) { IsBackground = true }.Start();
        }

        public void CancelUpdateFile()
        {
            lock (sync)
            {
                if (running)
                {
                    cancel = true;
                    return;
                }
            }
            ThreadPool.QueueUserWorkItem(state => RaiseCanceld());
        }

        /// <summary>
        /// 删除本更新器暂存的文件
        /// </summary>
        public void ClearFiles()
        {
            lock (stagedFiles)
            {
                foreach (string file in stagedFiles)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                    }
                }
                stagedFiles.Clear();
            }
        }

        public string GetErrorInfo(int errorNo)
        {
            switch (errorNo)
            {
                case ErrorFileNotInStore:
                    return "文件存储中没有该文件";
                case ErrorCopyFile:
                    return "复制文件失败";
                case ErrorSystem:
                    return "系统故障: 文件存储不可用";
                default:
                    return "未知错误";
            }
        }

        private void Scan()
        {
            int fileId = 0;
            LastUpdateFilelist = new List<T2UpdateFileInfo>();
            LastDeleteFilelist = new List<T2UpdateFileInfo>();
            string store = storePath.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(store, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string relative = file.Substring(store.Length);
                if (relative == DeleteListName)
                {
                    continue;
                }
                string local = Path.Combine(ScanPath, relative);
                if (!File.Exists(local) || Md5(local) != Md5(file))
                {
                    LastUpdateFilelist.Add(NewInfo(++fileId, relative, new FileInfo(file).Length));
                }
            }
            string deleteList = Path.Combine(store, DeleteListName);
            if (File.Exists(deleteList))
            {
                foreach (string line in File.ReadAllLines(deleteList))
                {
                    string relative = line.Trim().Replace('\\', Path.DirectorySeparatorChar);
                    string local = Path.Combine(ScanPath, relative);
                    if (relative.Length > 0 && File.Exists(local))
                    {
                        LastDeleteFilelist.Add(NewInfo(++fileId, relative, new FileInfo(local).Length));
                    }
                }
            }
        }

        private static T2UpdateFileInfo NewInfo(int fileId, string relative, long size)
        {
            string dir = Path.GetDirectoryName(relative);
            return new T2UpdateFileInfo
            {
                FileId = fileId,
                FileName = Path.GetFileName(relative),
                SubPath = dir.Length > 0 ? dir + Path.DirectorySeparatorChar : string.Empty,
                FileSize = size,
            };
        }

        private static string Md5(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
            {
                return BitConverter.ToString(md5.ComputeHash(stream));
            }
        }

        private void Run(List<T2UpdateFileInfo> files)
        {
            int done = 0;
            for (int i = 0; i < files.Count && !cancel; i++)
            {
                T2UpdateFileInfo file = files[i];
                string source = Path.Combine(storePath, file.SubPath + file.FileName);
                string target = Path.Combine(stagePath, file.SubPath + file.FileName);
                int allFileProgress = done * 100 / files.Count;
                if (!Directory.Exists(storePath))
                {
                    RaiseProgress(ErrorSystem, allFileProgress);
                    break;
                }
                if (!File.Exists(source))
                {
                    RaiseProgress(ErrorFileNotInStore, allFileProgress);
                    continue;
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    lock (stagedFiles)
                    {
                        stagedFiles.Add(target);
                    }
                    if (Copy(source, target, allFileProgress))
                    {
                        done++;
                        RaiseProgress(100, done * 100 / files.Count);
                    }
                }
                catch (Exception)
                {
                    RaiseProgress(ErrorCopyFile, allFileProgress);
                }
            }
            lock (sync)
            {
                running = false;
            }
            if (cancel)
            {
                RaiseCanceld();
            }
        }

        /// <summary>
        /// 分块复制并报告单个文件进度, 取消时返回 false
        /// </summary>
        private bool Copy(string source, string target, int allFileProgress)
        {
            using (var input = File.OpenRead(source))
            using (var output = File.Create(target))
            {
                var buffer = new byte[65536];
                long copied = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (cancel)
                    {
                        return false;
                    }
                    output.Write(buffer, 0, read);
                    copied += read;
                    if (copied < input.Length)
                    {
                        RaiseProgress((int)(copied * 100 / input.Length), allFileProgress);
                    }
                }
            }
            return true;
        }

        private void RaiseProgress(int oneFileProgress, int allFileProgress)
        {
            OnProgressChange?.Invoke(oneFileProgress, allFileProgress, string.Empty);
        }

        private void RaiseCanceld()
        {
            OnCanceld?.Invoke();
        }
    }
}
