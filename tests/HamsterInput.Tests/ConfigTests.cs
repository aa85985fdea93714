using HamsterInput.Cloud;
using HamsterInput.Models;
using HamsterInput.Services;
using HamsterInput.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HamsterInput.Tests
{
    public class ConfigTests
    {
        private static RuntimeLinkService NewLink() =>
            new(new CloudApiClient(), new ConfigService(), new InputService(), new EntitlementService());

        [Fact]
        public void MachineCodeIsMadeOnceAndKept()
        {
            new ConfigService().Save(new AppConfig());
            var code = NewLink().EnsureMachineCode();

            Assert.Equal(8, code.Length);
            Assert.All(code, c => Assert.Contains(c, RuntimeLinkService.Alphabet));
            Assert.Equal(code, NewLink().EnsureMachineCode());
            Assert.Equal(code, new ConfigService().Load().MachineCode);
        }

        [Fact]
        public void ShortOrUnreadableMachineCodeIsReplaced()
        {
            new ConfigService().Save(new AppConfig { MachineCode = "ABC" });
            Assert.Equal(8, NewLink().EnsureMachineCode().Length);

            File.WriteAllText(Path.Combine(AppPaths.AppDataDirectory, "config.json"), "{ not json");
            Assert.Equal(8, NewLink().EnsureMachineCode().Length);
        }

        [Fact]
        public void EndpointsComeFromCloudEndpointsJson()
        {
            var path = Path.Combine(AppContext.BaseDirectory, CloudEndpoints.ConfigFileName);
            var apiBase = JObject.Parse(File.ReadAllText(path)).Value<string>("apiBase")!;

            Assert.Equal(path, CloudEndpoints.ConfigPathUsed);
            Assert.Equal(apiBase, CloudEndpoints.ApiBase);
            Assert.Equal(new Uri(apiBase + "/api/runtime/pull"), CloudEndpoints.ApiUri("api/runtime/pull"));
            Assert.Equal(new Uri(apiBase + "/api/mp/code?scene=1&env=develop"), CloudEndpoints.MpCodeUri("/api/mp/code?scene=1"));
        }
    }
}
