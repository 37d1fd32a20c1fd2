using System;
using System.IO;
using System.Threading;
using Xunit;

// The tests share static state in src/ (cached paths, the heartbeat timer), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SybeRel.Core.Tests
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME under Mono) at a new folder for each test and
    /// removes it and the temp path's Roblox folder afterwards. Mono reads TMPDIR only once, so the
    /// test command points the temp path at a new folder for the whole run.
    /// </summary>
    public abstract class IsolatedFolders : IDisposable
    {
        protected readonly string LocalAppData = Path.Combine(Path.GetTempPath(), "appdata-" + Guid.NewGuid().ToString("N"));
        protected readonly string TempRoblox = Path.Combine(Path.GetTempPath(), "Roblox");

        protected IsolatedFolders()
        {
            Directory.CreateDirectory(LocalAppData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
        }

        public void Dispose()
        {
            Directory.Delete(LocalAppData, true);
            if (Directory.Exists(TempRoblox)) Directory.Delete(TempRoblox, true);
        }

        protected static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (condition()) return true;
            }
            return condition();
        }
    }
}
