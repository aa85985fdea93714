using System;
using System.Threading.Tasks;
using HamsterInput.Cloud;
using HamsterInput.Services;

namespace HamsterInput
{
    internal static class Program
    {
        private static async Task Main()
        {
            var configService = new ConfigService();
            var inputService = new InputService();
            var entitlement = new EntitlementService();
            var api = new CloudApiClient();
            var link = new RuntimeLinkService(api, configService, inputService, entitlement);
            var pairToken = RuntimeLinkService.CreatePairToken();

            link.CloudReachableChanged += () => Console.WriteLine(link.CloudReachable ? "云端已连接" : "云端不可达");
            link.PhonePresenceChanged += () => Console.WriteLine(link.PhoneOnline ? "手机已在线" : "手机已离线");
            link.LinkInfoChanged += () =>
                Console.WriteLine($"绑定: {(link.OwnerBound ? link.OwnerLabel : "未绑定")}，局域网地址: {link.LanHint}");
            entitlement.Changed += () => Console.WriteLine(entitlement.IsEntitled
                ? "授权有效"
                : $"未授权: {entitlement.CurrentGate?.Status} {entitlement.CurrentGate?.Reason}");

            link.Start(() => new HeartbeatRequest
            {
                Code = link.MachineCode,
                DeviceId = DeviceIdHelper.GetDeviceId(),
                DeviceName = DeviceIdHelper.GetDeviceName(),
                PairToken = pairToken,
            });
            Console.WriteLine($"机器码: {link.MachineCode}");
            Console.WriteLine($"配对令牌: {pairToken}");
            Console.WriteLine("按回车退出");

            var updates = new UpdateService();
            var (available, manifest, message) = await updates.CheckAsync();
            Console.WriteLine(message);
            if (available)
            {
                Console.WriteLine((await updates.DownloadToPendingAsync(manifest)).message);
            }

            Console.ReadLine();
            link.Stop();
            Console.WriteLine(UpdateService.TryStartPendingInstall() ? "已启动静默安装" : "没有待安装的更新");
            await link.OfflineNotice;
        }
    }
}
