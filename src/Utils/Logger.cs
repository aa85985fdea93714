using System;
using System.IO;

namespace HamsterInput.Utils
{
    /// <summary>带时间戳的日志：写入应用数据目录下的 hamster.log，并输出到控制台。</summary>
    public static class Logger
    {
        private static readonly object Sync = new();

        public static void Info(string message) => Write("INFO", message);

        public static void Error(string message) => Write("ERROR", message);

        public static void Error(string message, Exception ex) => Write("ERROR", $"{message}: {ex.Message}");

        private static void Write(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (Sync)
            {
                Console.WriteLine(line);
                try
                {
                    File.AppendAllText(Path.Combine(AppPaths.AppDataDirectory, "hamster.log"), line + Environment.NewLine);
                }
                catch
                {
                    // 日志写入失败不影响主流程
                }
            }
        }
    }
}
