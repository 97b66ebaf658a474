/*
 * Appends timestamped lines to ErrorLog.txt in the application's base directory. The lock keeps
 * lines from concurrent callers in this process from interleaving, and AppendAllText creates the
 * file on first use.
 */
using System;
using System.IO;

namespace Nova.Correct.Log
{
    /// <summary>
    /// 错误日志：每条消息加上时间，追加到程序目录下的日志文件
    /// </summary>
    public static class ErrMessageWrite
    {
        private static readonly object logLock = new object();

        public static void OutputErrorString(string message)
        {
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }
}
