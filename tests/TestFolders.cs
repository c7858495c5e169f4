using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyVpnWindows.Tests
{
    /// <summary>
    /// Under Mono the per-user application data folder is $XDG_CONFIG_HOME, so each test points
    /// it at a new temporary folder and never touches a real user's settings.
    /// </summary>
    public static class TestFolders
    {
        public static string UseFreshAppData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "myvpn-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            return dir;
        }
    }
}
