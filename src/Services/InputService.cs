using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using HamsterInput.Utils;
using Newtonsoft.Json.Linq;

namespace HamsterInput.Services
{
    /// <summary>
    /// 把手机经云端发来的消息变成本机的鼠标、键盘与启动器动作。
    /// Windows 走 user32（mouse_event / keybd_event），其余平台走 DISPLAY 指向的 X 显示上的 xdotool。
    /// </summary>
    public class InputService
    {
        private const uint MOUSEEVENTF_MOVE = 0x0001;
        private const uint MOUSEEVENTF_WHEEL = 0x0800;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const int WHEEL_DELTA = 120;

        /// <summary>按钮名 → (Windows 按下标志, 抬起标志, X 按钮号)。</summary>
        private static readonly Dictionary<string, (uint Down, uint Up, int X)> Buttons = new()
        {
            ["left"] = (0x0002, 0x0004, 1),
            ["right"] = (0x0008, 0x0010, 3),
            ["middle"] = (0x0020, 0x0040, 2),
        };

        /// <summary>键名 → (Windows 虚拟键码, X keysym)。F1-F12、A-Z、0-9 见 TryMapKey。</summary>
        private static readonly Dictionary<string, (byte Vk, string X)> NamedKeys = new()
        {
            ["Ctrl"] = (0x11, "Control_L"),
            ["Shift"] = (0x10, "Shift_L"),
            ["Alt"] = (0x12, "Alt_L"),
            ["Win"] = (0x5B, "Super_L"),
            ["Enter"] = (0x0D, "Return"),
            ["Esc"] = (0x1B, "Escape"),
            ["Tab"] = (0x09, "Tab"),
            ["Space"] = (0x20, "space"),
            ["Backspace"] = (0x08, "BackSpace"),
            ["Delete"] = (0x2E, "Delete"),
            ["Up"] = (0x26, "Up"),
            ["Down"] = (0x28, "Down"),
            ["Left"] = (0x25, "Left"),
            ["Right"] = (0x27, "Right"),
            ["Home"] = (0x24, "Home"),
            ["End"] = (0x23, "End"),
            ["PageUp"] = (0x21, "Prior"),
            ["PageDown"] = (0x22, "Next"),
        };

        /// <summary>处理一条手机消息；无法识别的消息记日志后跳过，从不抛出。</summary>
        public void ProcessMessage(string message)
        {
            try
            {
                var msg = JObject.Parse(message);
                var type = msg.Value<string>("type");
                switch (type)
                {
                    case "move":
                        Move(msg.Value<int>("dx"), msg.Value<int>("dy"));
                        break;
                    case "click":
                        Click(msg.Value<string>("button") ?? "left");
                        break;
                    case "scroll":
                        Scroll(msg.Value<int>("delta"));
                        break;
                    case "keys":
                        PressKeys(msg["keys"]?.Values<string>().ToList() ?? new List<string?>());
                        break;
                    case "launch":
                        Launch(msg.Value<string>("path") ?? "");
                        break;
                    default:
                        Logger.Info($"未知的消息类型，已跳过: {type}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Info($"无法处理手机消息，已跳过: {ex.Message}");
            }
        }

        private static void Move(int dx, int dy)
        {
            if (OperatingSystem.IsWindows())
            {
                mouse_event(MOUSEEVENTF_MOVE, dx, dy, 0, UIntPtr.Zero);
                return;
            }

            Xdotool("mousemove_relative", "--", dx.ToString(), dy.ToString());
        }

        private static void Click(string button)
        {
            if (!Buttons.TryGetValue(button, out var b))
            {
                Logger.Info($"未知的鼠标按键，已跳过: {button}");
                return;
            }

            if (OperatingSystem.IsWindows())
            {
                mouse_event(b.Down, 0, 0, 0, UIntPtr.Zero);
                mouse_event(b.Up, 0, 0, 0, UIntPtr.Zero);
                return;
            }

            Xdotool("click", b.X.ToString());
        }

        /// <summary>滚轮格数，正数向上。</summary>
        private static void Scroll(int delta)
        {
            if (delta == 0)
            {
                return;
            }

            if (OperatingSystem.IsWindows())
            {
                mouse_event(MOUSEEVENTF_WHEEL, 0, 0, delta * WHEEL_DELTA, UIntPtr.Zero);
                return;
            }

            Xdotool("click", "--repeat", Math.Abs(delta).ToString(), delta > 0 ? "4" : "5");
        }

        /// <summary>按顺序按下，再逆序抬起：单键或组合键。</summary>
        private static void PressKeys(List<string?> names)
        {
            var keys = new List<(byte Vk, string X)>();
            foreach (var name in names)
            {
                if (!TryMapKey(name ?? "", out var key))
                {
                    Logger.Info($"未知的按键名，已跳过: {name}");
                    return;
                }

                keys.Add(key);
            }

            if (keys.Count == 0)
            {
                return;
            }

            if (OperatingSystem.IsWindows())
            {
                keys.ForEach(k => keybd_event(k.Vk, 0, 0, UIntPtr.Zero));
                for (var i = keys.Count - 1; i >= 0; i--)
                {
                    keybd_event(keys[i].Vk, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                }

                return;
            }

            var args = new List<string> { "keydown" };
            args.AddRange(keys.Select(k => k.X));
            args.Add("keyup");
            args.AddRange(keys.Select(k => k.X).Reverse());
            Xdotool(args.ToArray());
        }

        private static bool TryMapKey(string name, out (byte Vk, string X) key)
        {
            if (NamedKeys.TryGetValue(name, out key))
            {
                return true;
            }

            if (name.Length == 1 && (char.IsAsciiLetterUpper(name[0]) || char.IsAsciiDigit(name[0])))
            {
                key = ((byte)name[0], name.ToLowerInvariant());
                return true;
            }

            if (name.StartsWith('F') && int.TryParse(name.AsSpan(1), out var n) && n >= 1 && n <= 12 && name == "F" + n)
            {
                key = ((byte)(0x6F + n), name);
                return true;
            }

            return false;
        }

        private static void Launch(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                Logger.Info("启动器路径为空，已跳过");
                return;
            }

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Logger.Info($"已启动: {path}");
        }

        private static void Xdotool(params string[] args)
        {
            using var process = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false });
            process?.WaitForExit(5000);
        }

        [DllImport("user32.dll")]
        private static extern void mouse_event(uint dwFlags, int dx, int dy, int dwData, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
    }
}
