// 替身：NovaLCT 自有的日志库 Nova.LCT.GigabitSystem.Log（不公开发布），只含本项目调用的 Error 与 Info。
// 每次调用向程序目录下 Log 文件夹里当天的日志文件追加一行：时间、级别、内容。
using System;
using System.IO;

namespace Nova.LCT.GigabitSystem.Log
{
    public static class SystemLogCtrl
    {
        private static readonly object _lock = new object();

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        private static void Write(string level, string message)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            lock (_lock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
    }
}
