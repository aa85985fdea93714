using System;
using System.IO;

namespace HamsterInput.Utils
{
    public static class AppPaths
    {
        /// <summary>用户应用数据目录下的程序目录，不存在时创建。</summary>
        public static string AppDataDirectory
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HamsterInput");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
