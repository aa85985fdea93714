using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace HamsterInput.Cloud
{
    public static class DeviceIdHelper
    {
        public static string GetDeviceId()
        {
            try
            {
                var raw = string.Join("|", GetMachineGuid(), Environment.MachineName, Environment.UserName);
                using var sha = SHA256.Create();
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                return Convert.ToHexString(bytes).ToLowerInvariant();
            }
            catch
            {
                var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName));
                return Convert.ToHexString(bytes).ToLowerInvariant();
            }
        }

        public static string GetDeviceName() => Environment.MachineName;

        private static string GetMachineGuid()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
