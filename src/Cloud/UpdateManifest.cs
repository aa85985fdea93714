using Newtonsoft.Json;

namespace HamsterInput.Cloud
{
    public class UpdateManifest
    {
        [JsonProperty("versionCode")]
        public int VersionCode { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; } = "";

        [JsonProperty("url")]
        public string Url { get; set; } = "";

        [JsonProperty("sha256")]
        public string Sha256 { get; set; } = "";

        [JsonProperty("changelog")]
        public string Changelog { get; set; } = "";

        [JsonProperty("force")]
        public bool Force { get; set; }
    }
}
