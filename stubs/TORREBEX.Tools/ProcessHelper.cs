/*
 * Stand-in for the maker's TORREBEX.Tools library, which cannot be had. ProcessHelper lists the
 * running processes with their executable paths; for a program that mono runs, the path is the .exe
 * on mono's command line, read from /proc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace TORREBEX.Tools
{
    public class UcfProcessInfo
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string ExePath { get; set; }
    }

    public static class ProcessHelper
    {
        /// <summary>
        /// 获取所有进程信息
        /// </summary>
        public static List<UcfProcessInfo> GetProcessInfos()
        {
            var infos = new List<UcfProcessInfo>();
            foreach (Process p in Process.GetProcesses())
            {
                string exePath = GetExePath(p);
                string name;
                try
                {
                    name = string.IsNullOrEmpty(exePath) ? p.ProcessName : Path.GetFileName(exePath);
                }
                catch (InvalidOperationException)
                {
                    // 列出之后已结束的进程
                    continue;
                }
                infos.Add(new UcfProcessInfo
                {
                    ProcessId = p.Id,
                    ProcessName = name,
                    ExePath = exePath,
                });
            }
            return infos;
        }

        public static UcfProcessInfo FindProcessInfo(List<UcfProcessInfo> processInfos, int processId)
        {
            return processInfos.FirstOrDefault(p => p.ProcessId == processId);
        }

        private static string GetExePath(Process p)
        {
            try
            {
                string proc = "/proc/" + p.Id;
                if (!Directory.Exists(proc))
                {
                    return p.MainModule.FileName;
                }
                string[] args = File.ReadAllText(proc + "/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                string program = args.Length > 0 && Path.GetFileName(args[0]).StartsWith("mono")
                    ? args.Skip(1).FirstOrDefault(a => !a.StartsWith("-"))
                    : args.FirstOrDefault();
                if (program == null)
                {
                    return null;
                }
                return Path.GetFullPath(Path.Combine(ReadLink(proc + "/cwd"), program));
            }
            catch (Exception)
            {
                return null;
            }
        }

        [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            int length = readlink(path, buffer, buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : path;
        }
    }
}
