using System;
using System.IO;
using HamsterInput.Models;
using HamsterInput.Utils;
using Newtonsoft.Json;

namespace HamsterInput.Services
{
    /// <summary>配置读写：应用数据目录下的 config.json。</summary>
    public class ConfigService
    {
        private static string ConfigPath => Path.Combine(AppPaths.AppDataDirectory, "config.json");

        public AppConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    return JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("读取配置失败，使用默认配置", ex);
            }

            return new AppConfig();
        }

        public void Save(AppConfig config)
        {
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    }
}
