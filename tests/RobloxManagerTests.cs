/*
 * Exercises RobloxManager on fake installs. InstallClient copies a native program to
 * LocalAppData/Roblox/Versions/version-X/RobloxPlayerBeta.exe, so the code finds it and it runs
 * under the client's process name. The tests cover picking the client by last write time, writing
 * ClientAppSettings.json beside it, and launching and killing it. They also cover clearing the
 * login folders while keeping the temp http map cache, and moving that cache into
 * /Roblox_Maps_Cache/http behind a link. IsolatedFolders deletes the app-data folder and the temp
 * Roblox folder after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SybeRel.Core.Tests
{
    public class RobloxManagerTests : IsolatedFolders
    {
        /// <summary>Installs a copy of a native program as the client, so that it runs under the client's process name.</summary>
        private string InstallClient(string version, string program = "/bin/sleep")
        {
            string folder = Path.Combine(LocalAppData, "Roblox", "Versions", "version-" + version);
            Directory.CreateDirectory(folder);
            string exe = Path.Combine(folder, "RobloxPlayerBeta.exe");
            File.Copy(program, exe);
            return exe;
        }

        private static string SettingsFile(string exe)
        {
            return Path.Combine(Path.GetDirectoryName(exe), "ClientSettings", "ClientAppSettings.json");
        }

        [Fact]
        public void GetRobloxExecutable_PicksNewestClient_AndSearchesAgainWhenItIsRemoved()
        {
            // With nothing installed the lookup returns null.
            Assert.Null(RobloxManager.GetRobloxExecutable());

            string newer = InstallClient("aaa");
            string older = InstallClient("bbb");
            // "aaa" is given the later write time although it sorts first by name, so the choice
            // must rest on the time.
            File.SetLastWriteTime(newer, DateTime.Now.AddDays(-1));
            File.SetLastWriteTime(older, DateTime.Now.AddDays(-2));
            Assert.Equal(newer, RobloxManager.GetRobloxExecutable());

            // Deleting the chosen file must make the next call search again instead of returning
            // the old path.
            File.Delete(newer);
            Assert.Equal(older, RobloxManager.GetRobloxExecutable());
        }

        [Fact]
        public void OptimizeRobloxPerformance_WritesSettingsBesideTheClient_OnlyWhenOneIsInstalled()
        {
            Assert.False(RobloxManager.OptimizeRobloxPerformance());
            // Failing without a client must also leave no Roblox folder behind.
            Assert.False(Directory.Exists(Path.Combine(LocalAppData, "Roblox")));

            string exe = InstallClient("a");
            Assert.True(RobloxManager.OptimizeRobloxPerformance());
            string settings = File.ReadAllText(SettingsFile(exe));
            Assert.Contains("\"DFIntTaskSchedulerTargetFps\": 144", settings);
            Assert.Contains("\"FIntHttpCacheCleanMaxFilesToKeep\": 200000", settings);
        }

        [Fact]
        public void LaunchRobloxSafe_StartsTheInstalledClient_ElseFails()
        {
            Assert.False(RobloxManager.LaunchRobloxSafe());

            // "yes" runs until it is killed, with no arguments, as the client is started.
            string exe = InstallClient("a", "/usr/bin/yes");
            try
            {
                Assert.True(RobloxManager.LaunchRobloxSafe());
                // The process appears asynchronously, so its name is polled for up to ten seconds.
                Assert.True(WaitFor(() => Process.GetProcessesByName("RobloxPlayerBeta").Length > 0));
                // Launching also leaves the settings file beside the client.
                Assert.True(File.Exists(SettingsFile(exe)));
            }
            finally
            {
                // The kill runs in finally so yes never outlives the test.
                RobloxManager.KillRobloxProcesses();
            }
        }

        [Fact]
        public void ClearCacheAndFixLogin_RemovesLoginFolders_AndKeepsTheMapCache()
        {
            // Four login folders sit under app data and one log folder under the temp Roblox
            // folder, and the message must count all five.
            string[] targets =
            {
                Path.Combine(LocalAppData, "Roblox", "LocalStorage"),
                Path.Combine(LocalAppData, "Roblox", "WebView2"),
                Path.Combine(LocalAppData, "Roblox", "Cookies"),
                Path.Combine(LocalAppData, "Roblox", "Logs"),
                Path.Combine(TempRoblox, "logs")
            };
            foreach (string target in targets)
            {
                // Each target gets a nested file, so only a recursive delete removes it.
                Directory.CreateDirectory(Path.Combine(target, "inner"));
                File.WriteAllText(Path.Combine(target, "inner", "file.txt"), "x");
            }
            // The map cache sits in the temp http folder and must survive the clean-up.
            string map = Path.Combine(TempRoblox, "http", "map.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(map));
            File.WriteAllText(map, "map");

            OperationResult result = RobloxManager.ClearCacheAndFixLogin();

            Assert.True(result.Success);
            Assert.Contains("(5 مجلدات)", result.Message);
            Assert.All(targets, target => Assert.False(Directory.Exists(target)));
            Assert.True(File.Exists(map));
        }

        [Fact]
        public void SetupPersistentMapCache_MovesMapsToTheStore_AndLinksTheTempFolderToIt()
        {
            // An absolute path at the file system root, removed again in finally.
            const string store = "/Roblox_Maps_Cache/http";
            string http = Path.Combine(TempRoblox, "http");
            Directory.CreateDirectory(Path.Combine(http, "maps"));
            File.WriteAllText(Path.Combine(http, "maps", "new.bin"), "new");
            // kept.bin exists on both sides, and the store's copy must win over the temp one.
            File.WriteAllText(Path.Combine(http, "kept.bin"), "temp copy");
            Directory.CreateDirectory(store);
            File.WriteAllText(Path.Combine(store, "kept.bin"), "store copy");
            try
            {
                OperationResult result = RobloxManager.SetupPersistentMapCache();

                Assert.True(result.Success);
                Assert.Contains(store, result.Message);
                Assert.Equal("new", File.ReadAllText(Path.Combine(store, "maps", "new.bin")));
                Assert.Equal("store copy", File.ReadAllText(Path.Combine(store, "kept.bin")));
                // The temp http folder must now be a reparse point, and reading through it reaches
                // the store's files.
                Assert.True(new DirectoryInfo(http).Attributes.HasFlag(FileAttributes.ReparsePoint));
                Assert.Equal("new", File.ReadAllText(Path.Combine(http, "maps", "new.bin")));

                // A second run keeps the link and the files in the store.
                Assert.True(RobloxManager.SetupPersistentMapCache().Success);
                Assert.Equal("new", File.ReadAllText(Path.Combine(store, "maps", "new.bin")));
                Assert.True(new DirectoryInfo(http).Attributes.HasFlag(FileAttributes.ReparsePoint));
            }
            finally
            {
                Directory.Delete("/Roblox_Maps_Cache", true);
            }
        }

        [Fact]
        public void KillRobloxProcesses_ClosesARunningClient()
        {
            // The client is started directly with argument 60, so the copied sleep runs a minute
            // unless killed.
            Process client = Process.Start(InstallClient("a"), "60");
            Assert.True(WaitFor(() => Process.GetProcessesByName("RobloxPlayerBeta").Length > 0));

            RobloxManager.KillRobloxProcesses();

            // Exiting within five seconds shows the kill reached it.
            Assert.True(client.WaitForExit(5000));
        }
    }
}
