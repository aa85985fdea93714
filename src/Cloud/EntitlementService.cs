using System;
using HamsterInput.Services;
using HamsterInput.Utils;

namespace HamsterInput.Cloud
{
    public class EntitlementService
    {
        /// <summary>离线缓存宽限期。</summary>
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromHours(24);

        private RuntimeGateInfo? _gate;
        private DateTime? _lastAllowedUtc;

        public RuntimeGateInfo? CurrentGate => _gate;
        public DateTime? LastAllowedUtc => _lastAllowedUtc;

        public bool IsEntitled => Evaluate();
        public bool IsOfflineGraceExceeded =>
            _lastAllowedUtc.HasValue && DateTime.UtcNow - _lastAllowedUtc.Value > OfflineGrace;

        public event Action? Changed;

        public void ApplyHeartbeat(RuntimeGateInfo? gate)
        {
            _gate = gate;
            if (gate == null || gate.Allowed)
            {
                _lastAllowedUtc = DateTime.UtcNow;
            }

            Changed?.Invoke();
        }

        public void ApplyHeartbeatFailure()
        {
            // 连接失败不清 gate，仅依赖 grace 判断
            Changed?.Invoke();
        }

        private bool Evaluate()
        {
            if (_gate != null && !_gate.Allowed)
            {
                return false;
            }

            if (!_lastAllowedUtc.HasValue)
            {
                // 首次启动尚未连上云端时放行（避免断网时直接不可用）
                return true;
            }

            return DateTime.UtcNow - _lastAllowedUtc.Value <= OfflineGrace;
        }
    }
}
