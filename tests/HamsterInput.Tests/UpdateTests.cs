using HamsterInput.Cloud;
using Xunit;

namespace HamsterInput.Tests
{
    public class UpdateTests
    {
        private readonly string ManifestPath = Path.Combine(CloudStubHost.UpdatesDir, "manifest.json");

        [Fact]
        public async Task NewerVersionIsDownloadedToPending()
        {
            var setup = Path.Combine(CloudStubHost.UpdatesDir, "HamsterInput_Setup.exe");
            File.WriteAllBytes(setup, [1, 2, 3, 4]);
            File.WriteAllText(ManifestPath,
                $"{{\"data\":{{\"version\":\"1.7.3\",\"version_code\":173,\"url\":\"{CloudEndpoints.ApiBase}/files/HamsterInput_Setup.exe\"}}}}");
            var updates = new UpdateService();

            var (available, manifest, _) = await updates.CheckAsync();
            Assert.True(available);
            Assert.Equal(173, manifest.VersionCode);

            // 清单的 SHA256 与安装包不符：不留作待安装
            manifest.Sha256 = "00";
            Assert.False((await updates.DownloadToPendingAsync(manifest)).ok);
            Assert.False(UpdateService.TryGetReadyPending(out _, out _));

            manifest.Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(setup)));
            Assert.True((await updates.DownloadToPendingAsync(manifest)).ok);

            Assert.True(UpdateService.TryGetReadyPending(out var version, out var path));
            Assert.Equal("1.7.3", version);
            Assert.Equal(File.ReadAllBytes(setup), File.ReadAllBytes(path));
            File.Delete(ManifestPath);
        }

        [Fact]
        public async Task NoManifestOrServerErrorIsReported()
        {
            Assert.Equal("已是最新版本", (await new UpdateService().CheckAsync()).message);

            // 清单读不出（是个目录）：替身答 500 并带 message
            Directory.CreateDirectory(ManifestPath);
            try
            {
                Assert.StartsWith("读取更新清单失败", (await new UpdateService().CheckAsync()).message);
            }
            finally
            {
                Directory.Delete(ManifestPath);
            }
        }
    }
}
