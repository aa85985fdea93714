using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HamsterInput.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HamsterInput.Cloud
{
    public class UpdateService
    {
        private readonly HttpClient _http = CloudHttp.Create(TimeSpan.FromMinutes(10));

        // 串行化更新下载（防止重复下载）
        private static readonly SemaphoreSlim DownloadLock = new SemaphoreSlim(1, 1);

        private sealed class PendingUpdate
        {
            public string Version { get; set; } = "";
            public int VersionCode { get; set; }
            public string SetupPath { get; set; } = "";
            public string Sha256 { get; set; } = "";
        }

        private static string PendingDir =>
            Path.Combine(AppPaths.AppDataDirectory, "pending");
        private static string PendingJsonPath => Path.Combine(PendingDir, "pending.json");

        public static string GetLocalVersion()
        {
            try
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                if (v == null) return "1.7.2";
                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { return "1.7.2"; }
        }

        public static int GetLocalVersionCode()
        {
            try
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                if (v == null) return 172;
                return v.Major * 100 + v.Minor * 10 + v.Build;
            }
            catch { return 172; }
        }

        public async Task<(bool available, UpdateManifest manifest, string message)> CheckAsync(CancellationToken ct = default)
        {
            string url = CloudEndpoints.UpdateManifestUrl;
            if (string.IsNullOrWhiteSpace(url) || url.Contains("YOUR_OSS_BUCKET", StringComparison.OrdinalIgnoreCase))
                return (false, null, "更新地址尚未配置");

            try
            {
                using (HttpResponseMessage resp = await _http.GetAsync(url, ct))
                {
                    string json = await resp.Content.ReadAsStringAsync(ct);
                    // 约定：HTTP 404 = 无新版本
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                        return (false, null, "已是最新版本");

                    if (!resp.IsSuccessStatusCode)
                        return (false, null, FormatCheckFailure(resp.StatusCode, json));

                    UpdateManifest manifest = ParseManifest(json);
                    if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
                        return (false, null, "已是最新版本");

                    bool newer = IsNewer(manifest);
                    string msg = newer ? $"发现新版本 {manifest.Version}" : "已是最新版本";
                    return (newer, manifest, msg);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("检查更新失败", ex);
                return (false, null, "检查更新失败，请稍后重试");
            }
        }

        private static string FormatCheckFailure(HttpStatusCode status, string json)
        {
            // 后端已返回 message 时优先展示
            string apiMessage = TryReadApiMessage(json);
            if (!string.IsNullOrWhiteSpace(apiMessage))
                return apiMessage;

            int code = (int)status;
            if (code == 401 || code == 403)
                return "检查更新失败：没有权限";
            if (code >= 500)
                return "检查更新失败：服务器暂时不可用";
            return "检查更新失败，请稍后重试";
        }

        private static string TryReadApiMessage(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                JObject root = JObject.Parse(json);
                return root.Value<string>("message");
            }
            catch { return null; }
        }

        /// <summary>
        /// 下载安装包到本地 pending 目录（静默模式：不启动安装程序）
        /// </summary>
        public async Task<(bool ok, string message)> DownloadToPendingAsync(
            UpdateManifest manifest,
            IProgress<double> progress = null,
            CancellationToken ct = default)
        {
            if (!await DownloadLock.WaitAsync(0, ct))
                return (false, "已有更新正在下载");

            try
            {
                if (HasPendingFor(manifest))
                    return (true, "新版本已就绪");

                (bool ok, string pathOrErr) = await DownloadAsync(manifest, progress, ct);
                if (!ok)
                    return (false, pathOrErr);

                Directory.CreateDirectory(PendingDir);
                string targetName = Path.GetFileName(pathOrErr);
                string targetPath = Path.Combine(PendingDir, targetName);
                if (File.Exists(targetPath))
                    File.Delete(targetPath);
                File.Move(pathOrErr, targetPath);

                PendingUpdate pending = new PendingUpdate
                {
                    Version = manifest.Version,
                    VersionCode = manifest.VersionCode,
                    SetupPath = targetPath,
                    Sha256 = manifest.Sha256 ?? ""
                };
                File.WriteAllText(PendingJsonPath, JsonConvert.SerializeObject(pending));
                Logger.Info($"更新已下载到 pending: {targetPath} ({manifest.Version})");
                return (true, $"新版本 {manifest.Version} 已下载完成");
            }
            catch (Exception ex)
            {
                Logger.Error("保存待安装更新失败", ex);
                return (false, "保存更新失败，请稍后重试");
            }
            finally
            {
                DownloadLock.Release();
            }
        }

        public static bool HasPendingFor(UpdateManifest manifest)
        {
            PendingUpdate pending = ReadPending();
            if (pending == null || !File.Exists(pending.SetupPath))
                return false;
            if (manifest.VersionCode > 0)
                return pending.VersionCode == manifest.VersionCode;
            return string.Equals(pending.Version, manifest.Version, StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryGetReadyPending(out string version, out string setupPath)
        {
            version = "";
            setupPath = "";
            PendingUpdate pending = ReadPending();
            if (pending == null || !File.Exists(pending.SetupPath))
                return false;
            UpdateManifest m = new UpdateManifest { Version = pending.Version, VersionCode = pending.VersionCode };
            if (!IsNewer(m))
            {
                ClearPending();
                return false;
            }
            version = pending.Version;
            setupPath = pending.SetupPath;
            return true;
        }

        /// <summary>
        /// 关程序后台静默覆盖安装并重启。
        /// 优先解压安装包内嵌的 Payload.zip 直接覆盖文件（不弹窗），否则启动安装程序静默升级。
        /// </summary>
        public static bool TryStartPendingInstall()
        {
            try
            {
                if (!TryGetReadyPending(out _, out string setupPath))
                    return false;

                string installDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
                if (TryStartSilentFileApply(setupPath, installDir))
                    return true;

                if (TryStartExternalSetup(setupPath))
                    return true;

                Logger.Error("安装包无法静默解压也无法直接启动，已放弃安装");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("启动静默安装失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 从 EXE 内嵌的托管资源读取 Payload.zip
        /// </summary>
        private static byte[] TryReadEmbeddedPayloadZip(string exePath)
        {
            try
            {
                using (FileStream fs = File.OpenRead(exePath))
                using (PEReader reader = new PEReader(fs))
                {
                    if (!reader.HasMetadata)
                        return null;

                    CorHeader corHeader = reader.PEHeaders.CorHeader;
                    if (corHeader == null || corHeader.ResourcesDirectory.RelativeVirtualAddress == 0)
                        return null;

                    MetadataReader metadataReader = reader.GetMetadataReader();
                    PEMemoryBlock block = reader.GetSectionData(
                        corHeader.ResourcesDirectory.RelativeVirtualAddress);

                    foreach (ManifestResourceHandle handle in metadataReader.ManifestResources)
                    {
                        ManifestResource res = metadataReader.GetManifestResource(handle);
                        if (!res.Implementation.IsNil)
                            continue;

                        string name = metadataReader.GetString(res.Name);
                        if (!name.EndsWith("Payload.zip", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(name, "Payload.zip", StringComparison.OrdinalIgnoreCase))
                            continue;

                        int offset = (int)res.Offset;
                        if (offset < 0 || offset + 4 > block.Length)
                            return null;

                        BlobReader blobReader = block.GetReader(offset, block.Length - offset);
                        int size = blobReader.ReadInt32();
                        if (size <= 0 || size > blobReader.RemainingBytes)
                            return null;

                        return blobReader.ReadBytes(size);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("读取安装包内嵌资源失败", ex);
            }
            return null;
        }

        /// <summary>
        /// 解压 zip 后由 PowerShell 等待主进程结束，覆盖到安装目录并重启（用户端全程静默）
        /// </summary>
        private static bool TryStartSilentFileApply(string setupPath, string installDir)
        {
            byte[] payloadZip = TryReadEmbeddedPayloadZip(setupPath);
            if (payloadZip == null || payloadZip.Length < 64)
                return false;

            string workDir = Path.Combine(Path.GetTempPath(), "HamsterInputApply_" + Guid.NewGuid().ToString("N"));
            string sourceDir = Path.Combine(workDir, "files");
            Directory.CreateDirectory(sourceDir);

            string zipPath = Path.Combine(workDir, "payload.zip");
            File.WriteAllBytes(zipPath, payloadZip);
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, sourceDir, true);

            if (!File.Exists(Path.Combine(sourceDir, "仓鼠口袋键鼠.exe")))
            {
                Logger.Error("安装包解压后未找到主程序");
                return false;
            }

            string scriptPath = Path.Combine(workDir, "apply.ps1");
            File.WriteAllText(scriptPath, BuildApplyScript(sourceDir, installDir, workDir), new UTF8Encoding(true));

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process.Start(psi);
            Logger.Info($"已安排静默覆盖安装 {setupPath} → {installDir}");
            return true;
        }

        private static bool TryStartExternalSetup(string setupPath)
        {
            try
            {
                string args = "/SILENT /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS";
                Process.Start(new ProcessStartInfo
                {
                    FileName = setupPath,
                    Arguments = args,
                    UseShellExecute = true
                });
                Logger.Info("已启动外部安装程序静默升级: " + setupPath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("启动外部安装程序失败", ex);
                return false;
            }
        }

        private static string BuildApplyScript(string sourceDir, string installDir, string workDir)
        {
            string Quote(string path) => "'" + path.Replace("'", "''") + "'";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("param(");
            sb.AppendLine("  [string]$src = " + Quote(sourceDir) + ",");
            sb.AppendLine("  [string]$dst = " + Quote(installDir) + ",");
            sb.AppendLine("  [string]$work = " + Quote(workDir) + ",");
            sb.AppendLine("  [string]$pending = " + Quote(PendingJsonPath));
            sb.AppendLine(")");
            sb.AppendLine("$ErrorActionPreference = 'Continue'");
            // 安装目录在 Program Files 等保护路径时需要管理员权限才能覆盖。
            // 优先尝试普通覆盖（目录可写则静默完成）；写入失败再请求一次 UAC 提权完成覆盖。
            sb.AppendLine("$isAdmin = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)");
            sb.AppendLine("if (-not $isAdmin) {");
            sb.AppendLine("  $canWrite = $true");
            sb.AppendLine("  try {");
            sb.AppendLine("    $probe = Join-Path $dst ('.__hw_' + [guid]::NewGuid().ToString('N') + '.tmp')");
            sb.AppendLine("    [IO.File]::WriteAllText($probe, 'x')");
            sb.AppendLine("    Remove-Item -LiteralPath $probe -Force -ErrorAction SilentlyContinue");
            sb.AppendLine("  } catch { $canWrite = $false }");
            sb.AppendLine("  if (-not $canWrite) {");
            sb.AppendLine("    $self = $MyInvocation.MyCommand.Path");
            sb.AppendLine("    $psArgs = @('-NoProfile','-ExecutionPolicy','Bypass','-WindowStyle','Hidden','-File', ('\"' + $self + '\"'), '-src', ('\"' + $src + '\"'), '-dst', ('\"' + $dst + '\"'), '-work', ('\"' + $work + '\"'), '-pending', ('\"' + $pending + '\"'))");
            sb.AppendLine("    try { Start-Process -FilePath 'powershell.exe' -Verb RunAs -Wait -ArgumentList $psArgs } catch { }");
            sb.AppendLine("    if (Test-Path -LiteralPath $pending) { Remove-Item -LiteralPath $pending -Force -ErrorAction SilentlyContinue }");
            sb.AppendLine("    Remove-Item -LiteralPath $work -Recurse -Force -ErrorAction SilentlyContinue");
            sb.AppendLine("    exit");
            sb.AppendLine("  }");
            sb.AppendLine("}");
            sb.AppendLine("$deadline = (Get-Date).AddSeconds(45)");
            sb.AppendLine("while (Get-Process -Name '仓鼠口袋键鼠' -ErrorAction SilentlyContinue) {");
            sb.AppendLine("  if ((Get-Date) -gt $deadline) { break }");
            sb.AppendLine("  Start-Sleep -Milliseconds 300");
            sb.AppendLine("}");
            sb.AppendLine("Get-Process -Name '仓鼠口袋键鼠' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue");
            sb.AppendLine("Start-Sleep -Milliseconds 600");
            sb.AppendLine("Copy-Item -Path (Join-Path $src '*') -Destination $dst -Recurse -Force");
            sb.AppendLine("$exe = Join-Path $dst '仓鼠口袋键鼠.exe'");
            sb.AppendLine("if (Test-Path -LiteralPath $exe) { Start-Process -FilePath $exe -WorkingDirectory $dst }");
            sb.AppendLine("if (Test-Path -LiteralPath $pending) { Remove-Item -LiteralPath $pending -Force -ErrorAction SilentlyContinue }");
            sb.AppendLine("Start-Sleep -Seconds 2");
            sb.AppendLine("Remove-Item -LiteralPath $work -Recurse -Force -ErrorAction SilentlyContinue");
            return sb.ToString();
        }

        private static PendingUpdate ReadPending()
        {
            try
            {
                if (!File.Exists(PendingJsonPath))
                    return null;
                return JsonConvert.DeserializeObject<PendingUpdate>(File.ReadAllText(PendingJsonPath));
            }
            catch { return null; }
        }

        private static void ClearPending()
        {
            try
            {
                if (File.Exists(PendingJsonPath))
                    File.Delete(PendingJsonPath);
            }
            catch { }
        }

        private static UpdateManifest ParseManifest(string json)
        {
            // 兼容 { data: {...} } 包装与直接顶层 JSON
            JToken token = JToken.Parse(json);
            if (token is JObject wrapped && wrapped["data"] is JObject data && data["version"] != null)
                token = data;

            UpdateManifest m = token.ToObject<UpdateManifest>();
            if (m == null)
                return null;

            // 兼容 version_code、change_log 字段名
            if (m.VersionCode <= 0 && token is JObject root)
                m.VersionCode = root.Value<int?>("version_code") ?? 0;
            if (string.IsNullOrWhiteSpace(m.Changelog) && token is JObject root2)
                m.Changelog = root2.Value<string>("change_log") ?? "";

            return m;
        }

        private static bool IsNewer(UpdateManifest m)
        {
            if (m.VersionCode > 0)
                return m.VersionCode > GetLocalVersionCode();

            if (Version.TryParse(NormalizeVersion(m.Version), out Version remote) &&
                Version.TryParse(NormalizeVersion(GetLocalVersion()), out Version local))
                return remote > local;

            return false;
        }

        private static string NormalizeVersion(string v)
        {
            string[] parts = (v ?? "0").Split('.');
            while (parts.Length < 3)
                Array.Resize(ref parts, parts.Length + 1);
            for (int i = 0; i < parts.Length; i++)
            {
                if (string.IsNullOrEmpty(parts[i])) parts[i] = "0";
            }
            return string.Join(".", parts[0], parts[1], parts[2]);
        }

        /// <summary>
        /// 在安装包 URL 上附加 v=版本号，避免代理/CDN 缓存旧的安装包。
        /// </summary>
        private static string AppendVersionQuery(string url, string version)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(version))
                return url;
            try
            {
                Uri uri = new Uri(url);
                string existing = uri.Query.TrimStart('?');
                // 避免重复追加导致极长查询串
                if (!string.IsNullOrEmpty(existing))
                {
                    foreach (string pair in existing.Split('&'))
                    {
                        if (pair.StartsWith("v=", StringComparison.OrdinalIgnoreCase) ||
                            pair.Equals("v", StringComparison.OrdinalIgnoreCase))
                            return url;
                    }
                }

                UriBuilder builder = new UriBuilder(uri);
                builder.Query = string.IsNullOrEmpty(existing)
                    ? "v=" + Uri.EscapeDataString(version)
                    : existing + "&v=" + Uri.EscapeDataString(version);
                return builder.Uri.ToString();
            }
            catch
            {
                return url;
            }
        }

        public async Task<(bool ok, string pathOrError)> DownloadAsync(
            UpdateManifest manifest,
            IProgress<double> progress = null,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(manifest.Url))
                return (false, "安装包地址为空");

            try
            {
                string requestUrl = AppendVersionQuery(manifest.Url, manifest.Version);
                string dir = Path.Combine(Path.GetTempPath(), "HamsterInputUpdate");
                Directory.CreateDirectory(dir);
                string fileName;
                try
                {
                    fileName = Path.GetFileName(new Uri(requestUrl).LocalPath);
                }
                catch { fileName = ""; }
                if (string.IsNullOrEmpty(fileName))
                    fileName = "HamsterInput_Setup.exe";
                string target = Path.Combine(dir, fileName);

                using (HttpResponseMessage resp = await _http.GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    resp.EnsureSuccessStatusCode();
                    long? total = resp.Content.Headers.ContentLength;
                    using (Stream input = await resp.Content.ReadAsStreamAsync(ct))
                    using (FileStream output = File.Create(target))
                    {
                        byte[] buffer = new byte[81920];
                        long readTotal = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, ct);
                            readTotal += read;
                            if (total.HasValue && total.Value > 0)
                                progress?.Report(readTotal * 100.0 / total.Value);
                        }

                        await output.FlushAsync(ct);
                    }

                    // 清单带 SHA256 时校验安装包，不符即删除，防止被篡改的安装包被解压运行
                    if (!string.IsNullOrWhiteSpace(manifest.Sha256))
                    {
                        string actual;
                        using (FileStream check = File.OpenRead(target))
                            actual = Convert.ToHexString(SHA256.HashData(check));
                        if (!string.Equals(actual, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(target);
                            return (false, "安装包校验失败，请稍后重试");
                        }
                    }

                    return (true, target);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("下载更新失败", ex);
                return (false, "下载更新失败，请稍后重试");
            }
        }
    }
}
