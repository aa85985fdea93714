using System;
using System.IO;
using HamsterInput.Utils;
using Newtonsoft.Json.Linq;

namespace HamsterInput.Cloud
{
    /// <summary>
    /// 云端接口地址配置。
    /// 优先级：应用数据目录下的 cloud-endpoints.json → EXE 同目录 → 内置默认。
    /// </summary>
    public static class CloudEndpoints
    {
        public const string ConfigFileName = "cloud-endpoints.json";

        /// <summary>后端 Base URL，无尾斜杠（正式环境）。</summary>
        public const string ProductionApiBase = "https://api.pocket-relay.example";

        /// <summary>管理后台 Base URL，无尾斜杠（与页面同源 /admin）。</summary>
        public const string ProductionAdminBase = "https://api.pocket-relay.example/admin";

        /// <summary>
        /// 版本更新检查地址。
        /// </summary>
        public const string ProductionUpdateUrl = ProductionApiBase + "/api/update/latest";

        private static readonly Lazy<CloudEndpointSettings> _settings = new(Load);

        /// <summary>当前环境:production | develop。</summary>
        public static string EnvironmentName => _settings.Value.Environment;

        /// <summary>后端 Base URL，无尾斜杠。</summary>
        public static string ApiBase => _settings.Value.ApiBase;

        /// <summary>管理后台 Base URL，无尾斜杠。</summary>
        public static string AdminBase => _settings.Value.AdminBase;

        /// <summary>升级 manifest 绝对 URL（来自配置文件）。</summary>
        public static string UpdateManifestUrl => _settings.Value.UpdateManifestUrl;

        /// <summary>拼绝对 API 地址。</summary>
        public static Uri ApiUri(string relativePath)
        {
            var path = relativePath.StartsWith("/") ? relativePath : "/" + relativePath;
            return new Uri(ApiBase.TrimEnd('/') + path);
        }

        /// <summary>非正式环境。</summary>
        public static bool IsDevEnvironment =>
            !string.Equals(EnvironmentName, "production", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 码请求：开发环境拼 <c>?env=develop</c>；正式环境不加参数。
        /// </summary>
        public static Uri MpCodeUri(string relativePath)
        {
            var path = relativePath.StartsWith("/") ? relativePath : "/" + relativePath;
            if (IsDevEnvironment)
            {
                path += path.Contains('?') ? "&env=develop" : "?env=develop";
            }

            return new Uri(ApiBase.TrimEnd('/') + path);
        }

        /// <summary>当前实际使用的配置文件路径（未找到时为 "(production-defaults)"）。</summary>
        public static string ConfigPathUsed => _settings.Value.LoadedFrom;

        private static CloudEndpointSettings Load()
        {
            // 发行版开箱即用；如需切环境可将 environment 改为 "develop"。
            var candidates = new[]
            {
                Path.Combine(AppPaths.AppDataDirectory, ConfigFileName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName),
            };

            foreach (var path in candidates)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }

                    var json = JObject.Parse(File.ReadAllText(path));
                    var settings = new CloudEndpointSettings
                    {
                        Environment = json.Value<string>("environment") ?? "production",
                        ApiBase = NormalizeBase(json.Value<string>("apiBase"), ProductionApiBase),
                        AdminBase = NormalizeBase(json.Value<string>("adminBase"), ProductionAdminBase),
                        UpdateManifestUrl = NormalizeUpdateUrl(json.Value<string>("updateManifestUrl")),
                        LoadedFrom = path,
                    };
                    MigrateRetiredEndpoints(settings);

                    Logger.Info($"已加载云端配置: {path} → API={settings.ApiBase}");
                    return settings;
                }
                catch (Exception ex)
                {
                    Logger.Error("读取 " + path + " 失败", ex);
                }
            }

            Logger.Info($"未找到 {ConfigFileName}，使用正式接口 {ProductionApiBase}");
            return CloudEndpointSettings.ProductionDefaults();
        }

        private static void MigrateRetiredEndpoints(CloudEndpointSettings settings)
        {
            if (!IsRetiredApiBase(settings.ApiBase))
            {
                return;
            }

            Logger.Info($"云端地址已停用 ({settings.ApiBase})，自动改用 {ProductionApiBase}");
            settings.ApiBase = ProductionApiBase;

            if (IsRetiredApiBase(settings.AdminBase) || string.IsNullOrWhiteSpace(settings.AdminBase))
            {
                settings.AdminBase = ProductionAdminBase;
            }

            settings.UpdateManifestUrl = NormalizeUpdateUrl(settings.UpdateManifestUrl);
        }

        private static string NormalizeUpdateUrl(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)
                || value.Contains("YOUR_OSS_BUCKET", StringComparison.OrdinalIgnoreCase)
                // 旧版静态 latest.json 发现器已下线，统一走动态检查接口
                || value.Contains("latest.json", StringComparison.OrdinalIgnoreCase))
            {
                return ProductionUpdateUrl;
            }

            return value.Trim();
        }

        private static bool IsRetiredApiBase(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            var normalized = value.Trim().TrimEnd('/').ToLowerInvariant();
            return normalized.Contains(":8080")
                   && (normalized.Contains("127.0.0.1")
                       || normalized.Contains("localhost")
                       || normalized.Contains("203.0.113.10"));
        }

        private static string NormalizeBase(string? value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            return value.Trim().TrimEnd('/');
        }

        private sealed class CloudEndpointSettings
        {
            public static CloudEndpointSettings ProductionDefaults() => new()
            {
                LoadedFrom = "(production-defaults)",
                UpdateManifestUrl = ProductionUpdateUrl,
            };

            public string Environment { get; set; } = "production";
            public string ApiBase { get; set; } = ProductionApiBase;
            public string AdminBase { get; set; } = ProductionAdminBase;
            public string UpdateManifestUrl { get; set; } = ProductionUpdateUrl;
            public string LoadedFrom { get; set; } = "(defaults)";
        }
    }
}
