using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HamsterInput.Services;
using HamsterInput.Utils;

namespace HamsterInput.Cloud
{
    public class RuntimeLinkService : IDisposable
    {
        public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

        private readonly CloudApiClient _api;
        private readonly ConfigService _configService;
        private readonly InputService _inputService;
        private readonly EntitlementService _entitlement;
        private CancellationTokenSource? _cts;
        private Task? _loop;

        public string MachineCode { get; private set; } = "";
        public bool PhoneOnline { get; private set; }
        public bool HeartbeatChecked { get; private set; }
        public bool CloudReachable { get; private set; }
        public bool OwnerBound { get; private set; }
        public string OwnerLabel { get; private set; } = "";
        /// <summary>云端识别的局域网兜底地址，作为主地址的备用。</summary>
        public string LanHint { get; private set; } = "";
        /// <summary>最近一次下线通知（自带 4 秒时限），退出时等它送达云端。</summary>
        public Task OfflineNotice { get; private set; } = Task.CompletedTask;
        public event Action? PhonePresenceChanged;
        public event Action? CloudReachableChanged;
        public event Action? LinkInfoChanged;

        public RuntimeLinkService(
            CloudApiClient api,
            ConfigService configService,
            InputService inputService,
            EntitlementService entitlement)
        {
            _api = api;
            _configService = configService;
            _inputService = inputService;
            _entitlement = entitlement;
        }

        public string EnsureMachineCode()
        {
            var cfg = _configService.Load();
            if (string.IsNullOrWhiteSpace(cfg.MachineCode) || cfg.MachineCode.Length < 8)
            {
                cfg.MachineCode = CreateMachineCode();
                _configService.Save(cfg);
            }

            MachineCode = cfg.MachineCode;
            return MachineCode;
        }

        public static string CreateMachineCode()
        {
            var bytes = RandomNumberGenerator.GetBytes(8);
            var sb = new StringBuilder(8);
            for (var i = 0; i < 8; i++)
            {
                sb.Append(Alphabet[bytes[i] % Alphabet.Length]);
            }

            return sb.ToString();
        }

        public static string CreatePairToken()
        {
            var bytes = RandomNumberGenerator.GetBytes(24);
            var sb = new StringBuilder(24);
            for (var i = 0; i < 24; i++)
            {
                sb.Append(Alphabet[bytes[i] % Alphabet.Length]);
            }

            return sb.ToString();
        }

        public void Start(Func<HeartbeatRequest> buildHeartbeat)
        {
            StopInternal(notifyOffline: false);
            EnsureMachineCode();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _loop = Task.Run(() => RunAsync(buildHeartbeat, ct), ct);
        }

        public void Stop() => StopInternal(notifyOffline: true);

        private void StopInternal(bool notifyOffline)
        {
            try
            {
                _cts?.Cancel();
            }
            catch
            {
                // ignore
            }

            _cts?.Dispose();
            _cts = null;
            _loop = null;

            HeartbeatChecked = false;
            CloudReachable = false;
            if (PhoneOnline)
            {
                PhoneOnline = false;
                PhonePresenceChanged?.Invoke();
            }

            if (notifyOffline)
            {
                NotifyOffline();
            }
        }

        /// <summary>服务层下线 / 应用退出时主动告知云端，立即让手机显示「未启动服务端」。</summary>
        private void NotifyOffline()
        {
            var code = MachineCode;
            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }

            OfflineNotice = Task.Run(async () =>
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                    var result = await _api.RuntimeOfflineAsync(code, cts.Token);
                    if (!result.Ok)
                    {
                        Logger.Info($"通知云端下线失败: {result.Message}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Info($"通知云端下线异常: {CloudHttp.Describe(ex)}");
                }
            });
        }

        private async Task RunAsync(Func<HeartbeatRequest> buildHeartbeat, CancellationToken ct)
        {
            var lastBeat = DateTime.MinValue;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if ((DateTime.UtcNow - lastBeat).TotalSeconds >= 8)
                    {
                        var beat = buildHeartbeat();
                        var hb = await _api.RuntimeHeartbeatAsync(beat, ct);
                        if (!hb.Ok)
                        {
                            // 记录心跳失败原因
                            Logger.Info("运行时心跳失败: " + hb.Message);
                        }

                        lastBeat = DateTime.UtcNow;
                        SetCloudReachable(hb.Ok);
                        if (hb.Ok)
                        {
                            _entitlement.ApplyHeartbeat(hb.Data?.Gate);
                            ApplyLinkInfo(hb.Data);
                        }
                        else
                        {
                            _entitlement.ApplyHeartbeatFailure();
                        }
                    }

                    var pull = await _api.RuntimePullAsync(MachineCode, 12, ct);
                    if (pull.Ok && pull.Data != null)
                    {
                        var online = pull.Data.PhoneOnline;
                        if (online != PhoneOnline)
                        {
                            PhoneOnline = online;
                            PhonePresenceChanged?.Invoke();
                        }

                        if (pull.Data.Messages != null)
                        {
                            foreach (var msg in pull.Data.Messages)
                            {
                                if (string.IsNullOrWhiteSpace(msg))
                                {
                                    continue;
                                }

                                // 手机心跳回显与在线事件不是输入指令
                                if (msg.Contains("\"type\":\"pong\"", StringComparison.Ordinal)
                                    || msg.Contains("\"type\":\"__peer__\"", StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                _inputService.ProcessMessage(msg);
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Error("运行时链路异常", ex);
                    SetCloudReachable(false);
                    try
                    {
                        await Task.Delay(2000, ct);
                    }
                    catch
                    {
                        break;
                    }
                }
            }
        }

        private void ApplyLinkInfo(RuntimeHeartbeatData? data)
        {
            if (data == null)
            {
                return;
            }

            var label = data.Owner != null && data.Owner.Bound ? data.Owner.Label ?? "" : "";
            var bound = data.Owner?.Bound ?? false;
            var hint = data.LanHint ?? "";

            if (label == OwnerLabel && bound == OwnerBound && hint == LanHint)
            {
                return;
            }

            OwnerLabel = label;
            OwnerBound = bound;
            LanHint = hint;
            LinkInfoChanged?.Invoke();
        }

        private void SetCloudReachable(bool reachable)
        {
            var firstCheck = !HeartbeatChecked;
            HeartbeatChecked = true;
            if (!firstCheck && reachable == CloudReachable)
            {
                return;
            }

            CloudReachable = reachable;
            CloudReachableChanged?.Invoke();
        }

        public void Dispose() => Stop();
    }
}
