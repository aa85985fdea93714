using HamsterInput.Cloud;
using HamsterInput.Services;
using Xunit;

namespace HamsterInput.Tests
{
    public class LinkTests
    {
        [Fact]
        public async Task PhoneDrivesThePcThroughTheCloud()
        {
            CloudStubHost.Start();
            using var x = new XEvents();
            var entitlement = new EntitlementService();
            var link = new RuntimeLinkService(new CloudApiClient(), new ConfigService(), new InputService(), entitlement);
            var pairToken = RuntimeLinkService.CreatePairToken();
            link.Start(() => new HeartbeatRequest
            {
                Code = link.MachineCode,
                DeviceId = DeviceIdHelper.GetDeviceId(),
                DeviceName = DeviceIdHelper.GetDeviceName(),
                PairToken = pairToken,
            });

            Wait.Until(() => link.CloudReachable);
            Assert.False(entitlement.IsEntitled);
            Assert.Equal("unpaid", entitlement.CurrentGate?.Status);

            var code = link.MachineCode;
            Assert.True(CloudStubHost.Post("/api/phone/bind", new { code, pairToken, label = "小明的手机" }).Value<bool>("ok"));
            Assert.False(CloudStubHost.Post("/api/phone/bind", new { code, pairToken = "WRONG", label = "冒充者" }).Value<bool>("ok"));

            var (x0, y0) = XEvents.Pointer();
            Assert.True(CloudStubHost.Post("/api/phone/send", new { code, message = "{\"type\":\"move\",\"dx\":7,\"dy\":3}" }).Value<bool>("ok"));
            Wait.Until(() => XEvents.Pointer() == (x0 + 7, y0 + 3));

            Wait.Until(() => link.OwnerBound);
            Assert.Equal("小明的手机", link.OwnerLabel);

            link.Stop();
            await link.OfflineNotice;
            Assert.False(CloudStubHost.Post("/api/phone/send", new { code, message = "{}" }).Value<bool>("ok"));
        }

        [Fact]
        public async Task CloudRefusalComesBackAsNotOk()
        {
            CloudStubHost.Start();
            var pull = await new CloudApiClient().RuntimePullAsync("NOSUCH00", 0, CancellationToken.None);

            Assert.False(pull.Ok);
            Assert.Equal("未知的机器码", pull.Message);
        }

        [Fact]
        public void EntitlementFollowsTheGate()
        {
            var entitlement = new EntitlementService();
            Assert.True(entitlement.IsEntitled); // 尚无心跳：放行

            entitlement.ApplyHeartbeat(new RuntimeGateInfo { Allowed = false, Status = "unpaid" });
            entitlement.ApplyHeartbeatFailure();
            Assert.False(entitlement.IsEntitled);

            entitlement.ApplyHeartbeat(new RuntimeGateInfo { Allowed = true, Status = "paid" });
            entitlement.ApplyHeartbeatFailure();
            Assert.True(entitlement.IsEntitled);
        }
    }
}
