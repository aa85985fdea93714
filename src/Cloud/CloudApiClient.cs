using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HamsterInput.Cloud
{
    internal static class CloudHttp
    {
        public static HttpClient Create(TimeSpan timeout)
        {
            var http = new HttpClient(CreateHandler(), disposeHandler: true)
            {
                Timeout = timeout,
            };
            http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            return http;
        }

        /// <summary>
        /// Windows 优先走系统 WinHTTP，其余平台使用 SocketsHttpHandler。
        /// </summary>
        public static HttpMessageHandler CreateHandler()
        {
            if (OperatingSystem.IsWindows())
            {
                return new WinHttpHandler
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                           | System.Net.DecompressionMethods.Deflate
                                           | System.Net.DecompressionMethods.Brotli,
                };
            }

            return new SocketsHttpHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.All,
            };
        }

        /// <summary>尽量保留异常链（TLS/代理等），否则只会显示笼统的「无法连接」。</summary>
        public static string Describe(Exception ex)
        {
            var parts = new List<string>();
            for (Exception? cur = ex; cur != null; cur = cur.InnerException)
            {
                if (!string.IsNullOrWhiteSpace(cur.Message))
                {
                    if (parts.Count == 0 || parts[parts.Count - 1] != cur.Message)
                    {
                        parts.Add(cur.Message);
                    }
                }
            }

            return parts.Count == 0 ? ex.GetType().Name : string.Join(" → ", parts);
        }
    }

    /// <summary>
    /// 云端运行时接口：心跳、长轮询拉取手机消息、下线通知。
    /// HTTP 错误或 ok=false 返回 Ok=false 与云端的 message；连接失败等传输异常抛给调用方。
    /// </summary>
    public class CloudApiClient
    {
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
            new(System.Text.Json.JsonSerializerDefaults.Web);

        // 超时须远大于 12 秒的长轮询
        private readonly HttpClient _http = CloudHttp.Create(TimeSpan.FromSeconds(60));

        public Task<ApiResult<RuntimeHeartbeatData>> RuntimeHeartbeatAsync(HeartbeatRequest request, CancellationToken ct) =>
            SendAsync<RuntimeHeartbeatData>(HttpMethod.Post, "/api/runtime/heartbeat", request, ct);

        public Task<ApiResult<RuntimePullData>> RuntimePullAsync(string code, int waitSeconds, CancellationToken ct) =>
            SendAsync<RuntimePullData>(HttpMethod.Get, $"/api/runtime/pull?code={Uri.EscapeDataString(code)}&wait={waitSeconds}", null, ct);

        public Task<ApiResult<object>> RuntimeOfflineAsync(string code, CancellationToken ct) =>
            SendAsync<object>(HttpMethod.Post, "/api/runtime/offline", new { code }, ct);

        private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(method, CloudEndpoints.ApiUri(path));
            if (body != null)
            {
                request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
            }

            using var resp = await _http.SendAsync(request, ct);
            ApiResult<T>? result = null;
            try
            {
                result = await resp.Content.ReadFromJsonAsync<ApiResult<T>>(JsonOptions, ct);
            }
            catch (System.Text.Json.JsonException)
            {
                // 非 JSON 应答（如网关错误页）
            }

            if (resp.IsSuccessStatusCode && result != null)
            {
                return result;
            }

            return new ApiResult<T>
            {
                Ok = false,
                Message = string.IsNullOrWhiteSpace(result?.Message) ? $"HTTP {(int)resp.StatusCode}" : result.Message,
            };
        }
    }

    public class ApiResult<T>
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public T? Data { get; set; }
    }

    public class RuntimeGateInfo
    {
        public bool Allowed { get; set; }
        public string Status { get; set; } = "";
        public string? Expiry { get; set; }
        public string Reason { get; set; } = "";
    }

    public class RuntimeOwnerInfo
    {
        public bool Bound { get; set; }
        public string Label { get; set; } = "";
        public string BoundAt { get; set; } = "";
    }

    public class RuntimeHeartbeatData
    {
        public RuntimeGateInfo? Gate { get; set; }
        public RuntimeOwnerInfo? Owner { get; set; }

        /// <summary>云端识别的 LAN 兜底地址。</summary>
        public string LanHint { get; set; } = "";
    }

    public class HeartbeatRequest
    {
        public string Code { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public int Port { get; set; }
        public List<string> LanIps { get; set; } = new();
        public string PreferredIp { get; set; } = "";
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public double MouseSpeed { get; set; } = 1.5;
        public List<CustomComboDto> Combos { get; set; } = new();
        public List<LauncherDto> Launchers { get; set; } = new();
        public string PairToken { get; set; } = "";
        public bool RebindPending { get; set; }
    }

    public class CustomComboDto
    {
        public string Name { get; set; } = "";
        public List<string> Keys { get; set; } = new();
        public string DisplayKeys { get; set; } = "";
    }

    public class LauncherDto
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
    }

    public class RuntimePullData
    {
        public bool PhoneOnline { get; set; }
        public List<string> Messages { get; set; } = new();
    }
}
