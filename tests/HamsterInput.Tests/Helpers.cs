using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using HamsterInput.Cloud;
using Newtonsoft.Json.Linq;
using Xunit;

// 测试共用同一个 X 显示、指针和云端替身，须依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HamsterInput.Tests
{
    internal static class Wait
    {
        public static void Until(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition());
        }
    }

    /// <summary>在 DISPLAY 的根窗口上挂一个 xev，收集它打印的事件。</summary>
    internal sealed class XEvents : IDisposable
    {
        private readonly Process _xev;
        private readonly StringBuilder _output = new();

        public XEvents()
        {
            _xev = Process.Start(new ProcessStartInfo("xev", ["-root", "-event", "mouse", "-event", "keyboard"])
            {
                RedirectStandardOutput = true,
            })!;
            _xev.OutputDataReceived += (_, e) =>
            {
                lock (_output)
                {
                    _output.AppendLine(e.Data);
                }
            };
            _xev.BeginOutputReadLine();
            Wait.Until(() =>
            {
                Xdotool("mousemove_relative", "1", "1");
                return Output.Contains("MotionNotify");
            });
        }

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        public static (int X, int Y) Pointer()
        {
            var shell = Xdotool("getmouselocation", "--shell").Split('\n');
            int Read(string name) => int.Parse(shell.First(l => l.StartsWith(name + "="))[(name.Length + 1)..]);
            return (Read("X"), Read("Y"));
        }

        public static string Xdotool(params string[] args)
        {
            using var p = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            _xev.Kill();
            _xev.Dispose();
        }
    }

    /// <summary>在测试进程内启动云端替身，端口取自测试输出目录的 cloud-endpoints.json。</summary>
    internal static class CloudStubHost
    {
        public static readonly string UpdatesDir = Directory.CreateTempSubdirectory("hamster-updates-").FullName;

        private static readonly HttpClient Http = new() { BaseAddress = new Uri(CloudEndpoints.ApiBase) };

        static CloudStubHost()
        {
            var main = Assembly.Load("CloudStub").EntryPoint!;
            string[] args = ["--urls", CloudEndpoints.ApiBase, "--updates", UpdatesDir];
            new Thread(() => main.Invoke(null, [args])) { IsBackground = true }.Start();
            Wait.Until(() =>
            {
                try
                {
                    Http.GetAsync("/api/update/latest").Wait();
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>首次调用触发静态构造，即启动替身。</summary>
        public static void Start()
        {
        }

        /// <summary>以手机身份调用替身，返回 {ok, message, data}。</summary>
        public static JObject Post(string path, object body)
        {
            using var resp = Http.PostAsJsonAsync(path, body).Result;
            return JObject.Parse(resp.Content.ReadAsStringAsync().Result);
        }
    }
}
