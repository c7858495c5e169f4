/*
 * Produces a stable, anonymous device identifier and a readable device label. GetHardwareId reads
 * the system MachineGuid, or falls back to machine and user names, and returns its SHA-256 hash.
 * GetDeviceModel builds a Windows version label that ends with the computer name.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace MyVpnWindows
{
    public static class HardwareId
    {
        public static string GetHardwareId()
        {
            string machineGuid = null;

            // وصول به 64-bit registry از اپ 32/64 بیتی
            try
            {
                // The 64-bit registry view is opened explicitly so that a 32-bit process reads the
                // real key instead of the redirected WOW64 copy.
                using (var baseKey = RegistryKey.OpenBaseKey(
                           RegistryHive.LocalMachine,
                           RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(
                           @"SOFTWARE\Microsoft\Cryptography",
                           writable: false))
                {
                    if (key != null)
                    {
                        var v = key.GetValue("MachineGuid");
                        var s = v?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(s))
                        {
                            machineGuid = s;
                        }
                    }
                }
            }
            catch
            {
                // در صورت خطا، می‌ریزیم روی حالت fallback پایین
            }

            // fallback در صورت نبودن MachineGuid
            if (string.IsNullOrEmpty(machineGuid))
            {
                // The fallback includes the user name, so without MachineGuid each user on the
                // same PC gets a different id.
                machineGuid = (Environment.MachineName ?? "PC") + "_" +
                              (Environment.UserName ?? "User");
            }

            // هش SHA256 روی GUID / fallback
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(machineGuid);
                var hash = sha.ComputeHash(bytes);
                // SHA-256 yields 32 bytes, and each byte becomes two lowercase hex digits, giving
                // a 64-character string.
                var sb = new StringBuilder(64);

                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }

        public static string GetDeviceModel()
        {
            string pcName = Environment.MachineName;
            if (string.IsNullOrWhiteSpace(pcName))
            {
                pcName = "Desktop";
            }

            int major = CoreManager.DetectWindowsMajorVersion();

            if (major >= 10)
            {
                return "Windows 10/11 x64 (" + pcName + ")";
            }

            // The minor-version checks run only when the major version is below 10.
            var ver = Environment.OSVersion.Version;
            if (ver.Major == 6 && ver.Minor == 1)
            {
                return "Windows 7 SP1 x64 (" + pcName + ")";
            }
            if (ver.Major == 6 &&
                (ver.Minor == 2 || ver.Minor == 3))
            {
                return "Windows 8/8.1 x64 (" + pcName + ")";
            }

            // For example, version 6.0 falls through both checks and gives "Windows NT 6.x x64
            // (name)".
            return $"Windows NT {major}.x x64 ({pcName})";
        }
    }
}
