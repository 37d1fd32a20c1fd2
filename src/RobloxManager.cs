/*
 * Finds the newest installed RobloxPlayerBeta.exe, writes a fixed settings file beside it, starts
 * the client, clears login-related folders, moves the download cache to a persistent folder joined
 * by a directory junction, and ends client processes. GetRobloxExecutable is the shared first
 * step: settings writing and launching both reach it, and its answer is kept in one static field.
 * ClearCacheAndFixLogin ends processes before deleting folders. It and SetupPersistentMapCache
 * both rewrite the settings file last, then report through an OperationResult.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;

namespace SybeRel.Core
{
    public static class RobloxManager
    {
        /// <summary>
        /// Holds the last search result for the whole process. A null result is stored too, but the
        /// check at the start of GetRobloxExecutable treats it as a miss, so the disk is searched
        /// again on every call until an executable is found.
        /// </summary>
        private static string _cachedExePath = null;

        public static string GetRobloxExecutable()
        {
            // A cached path is reused only while the file still exists, so an uninstalled or
            // replaced version folder triggers a fresh search instead of returning a stale path.
            if (!string.IsNullOrEmpty(_cachedExePath) && File.Exists(_cachedExePath))
            {
                return _cachedExePath;
            }

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            // The roots are scanned in this order. The special-folder entries can equal a literal
            // entry, such as Program Files on drive C, and then that root is scanned twice; the
            // strict comparison below keeps the first hit, so the result does not change.
            List<string> searchPaths = new List<string>
            {
                Path.Combine(localAppData, "Roblox", "Versions"),
                Path.Combine(programFiles, "Roblox", "Versions"),
                Path.Combine(programFilesX86, "Roblox", "Versions"),
                @"C:\Program Files\Roblox\Versions",
                @"D:\Roblox\Versions",
                @"E:\Roblox\Versions",
                @"D:\Games\Roblox\Versions",
                @"E:\Games\Roblox\Versions",
                @"D:\Online Games\Roblox\Versions",
                @"E:\Online Games\Roblox\Versions"
            };

            string bestMatch = null;
            // Starting at MinValue lets the first executable found win, since any real write time
            // is later.
            DateTime latestUpdate = DateTime.MinValue;

            foreach (string basePath in searchPaths)
            {
                if (!Directory.Exists(basePath))
                {
                    continue;
                }

                try
                {
                    // Only subfolders whose names start with "version-" count; an executable
                    // placed directly under Versions is never considered.
                    string[] versionFolders = Directory.GetDirectories(basePath, "version-*");
                    foreach (string vFolder in versionFolders)
                    {
                        string exePath = Path.Combine(vFolder, "RobloxPlayerBeta.exe");
                        if (File.Exists(exePath))
                        {
                            DateTime writeTime = File.GetLastWriteTime(exePath);
                            // Picks the executable with the newest write time across all roots.
                            // For example, an exe written at 10:00 in one root loses to one
                            // written at 11:00 in another. An exact tie keeps the one found first.
                            if (writeTime > latestUpdate)
                            {
                                latestUpdate = writeTime;
                                bestMatch = exePath;
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore drives or permissions errors
                }
            }

            // Returns null when nothing was found under any root.
            _cachedExePath = bestMatch;
            return _cachedExePath;
        }

        /// <summary>
        /// Returns true only when an executable was found and the file was written. A missing
        /// executable, a failure to create the folder, or a failure to write all give false.
        /// </summary>
        public static bool OptimizeRobloxPerformance()
        {
            try
            {
                string exePath = GetRobloxExecutable();
                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                {
                    string versionDir = Path.GetDirectoryName(exePath);
                    // The settings live in a ClientSettings folder inside the chosen version
                    // folder, so a newer version folder starts without them until this runs again.
                    string clientSettingsDir = Path.Combine(versionDir, "ClientSettings");

                    if (!Directory.Exists(clientSettingsDir))
                    {
                        Directory.CreateDirectory(clientSettingsDir);
                    }

                    string settingsFile = Path.Combine(clientSettingsDir, "ClientAppSettings.json");
                    string fflags = "{\n" +
                                    "  \"DFIntTaskSchedulerTargetFps\": 144,\n" +
                                    "  \"DFIntTextureCompositorActiveJobs\": 4,\n" +
                                    "  \"FFlagDisablePostFx\": \"False\",\n" +
                                    "  \"FIntRenderShadowIntensity\": \"60\",\n" +
                                    "  \"FFlagFastLoadingFastFlags\": \"True\",\n" +
                                    "  \"FIntHttpCacheCleanMaxFilesToKeep\": 200000,\n" +
                                    "  \"FIntHttpCacheCleanScheduleAfterMs\": 86400000\n" +
                                    "}";

                    // Overwrites any existing ClientAppSettings.json completely; keys written by
                    // other tools in that file are lost.
                    File.WriteAllText(settingsFile, fflags);
                    return true;
                }
            }
            catch
            {
                // Failsafe
            }
            return false;
        }

        /// <summary>
        /// True means a start was requested without an exception; it does not confirm that the
        /// client is running.
        /// </summary>
        public static bool LaunchRobloxSafe()
        {
            // The settings result is ignored, so the launch goes ahead even when the settings
            // could not be written.
            OptimizeRobloxPerformance();

            // Try explicit exe launch
            try
            {
                string exePath = GetRobloxExecutable();
                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                {
                    // Starts the executable through explorer.exe with the path quoted so spaces
                    // survive. Only the handle is disposed; the started process keeps running.
                    Process.Start("explorer.exe", $"\"{exePath}\"")?.Dispose();
                    return true;
                }
            }
            catch
            {
                // Fall back to protocol launch
            }

            // Fallback protocol launch
            try
            {
                Process.Start("roblox://")?.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears login-related folders while keeping the http download cache. The result is false
        /// only if an exception escapes the steps that are not guarded one by one.
        /// </summary>
        public static OperationResult ClearCacheAndFixLogin()
        {
            // Counts only folders removed without error. For example, if three of the five targets
            // exist and one is locked, the message reports 2.
            int deletedDirs = 0;
            try
            {
                // Ensure Roblox is closed
                KillRobloxProcesses();

                // Flush DNS and resync the clock
                try
                {
                    ProcessStartInfo dnsPs = new ProcessStartInfo("ipconfig", "/flushdns")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    // The command is started but not awaited; disposing releases only the handle,
                    // so the DNS flush may still be running while deletion continues. A start
                    // failure is ignored.
                    Process.Start(dnsPs)?.Dispose();
                }
                catch { }

                try
                {
                    ProcessStartInfo timePs = new ProcessStartInfo("w32tm", "/resync /force")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    // Also not awaited; the clock resync may fail, for example without
                    // administrator rights, and that failure is not reported.
                    Process.Start(timePs)?.Dispose();
                }
                catch { }

                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string tempPath = Path.GetTempPath();
                
                // We strictly avoid deleting the "http" folder where downloaded maps and textures are cached!
                string[] targets = new[] {
                    Path.Combine(localAppData, "Roblox", "LocalStorage"),
                    Path.Combine(localAppData, "Roblox", "WebView2"),
                    Path.Combine(localAppData, "Roblox", "Cookies"),
                    Path.Combine(localAppData, "Roblox", "Logs"),
                    Path.Combine(tempPath, "Roblox", "logs")
                };

                foreach (string target in targets)
                {
                    if (Directory.Exists(target))
                    {
                        try
                        {
                            // Recursive delete. A folder that fails partway may be partly emptied
                            // yet is not counted.
                            Directory.Delete(target, true);
                            deletedDirs++;
                        }
                        catch
                        {
                            // Ignore locked files
                        }
                    }
                }

                // Rewrites the settings file after cleanup, and its result does not affect the
                // returned success.
                OptimizeRobloxPerformance();

                return new OperationResult(
                    true,
                    $"تم إصلاح مشاكل تسجيل الدخول وتحديث الشبكة مع الحفاظ على خرائط اللعبة المحملة ({deletedDirs} مجلدات)."
                );
            }
            catch (Exception ex)
            {
                return new OperationResult(false, "خطأ أثناء تنظيف الكاش: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves the http download cache to a persistent folder and replaces the temp cache folder
        /// with a directory junction to it. When a link already exists, only the settings are
        /// rewritten.
        /// </summary>
        public static OperationResult SetupPersistentMapCache()
        {
            try
            {
                // Find the best drive for cache (secondary drive with most free space, fallback to C:)
                string bestDrive = null;
                // Starting at zero means drives with no free space are never chosen.
                long maxFreeSpace = 0;
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo d in drives)
                {
                    // Only ready, fixed drives whose letter is not C qualify. The one with the
                    // most free space wins. For example, with D at 50 GB and E at 120 GB free, E
                    // is chosen; on equal free space, the drive listed first stays.
                    if (d.IsReady && d.DriveType == DriveType.Fixed && !string.Equals(d.Name.Substring(0, 1), "C", StringComparison.OrdinalIgnoreCase))
                    {
                        if (d.AvailableFreeSpace > maxFreeSpace)
                        {
                            maxFreeSpace = d.AvailableFreeSpace;
                            bestDrive = d.RootDirectory.FullName;
                        }
                    }
                }

                if (string.IsNullOrEmpty(bestDrive))
                {
                    // Used when no other fixed drive qualifies, so the store then sits at
                    // C:\Roblox_Maps_Cache\http.
                    bestDrive = "C:\\";
                }

                string persistentStorePath = Path.Combine(bestDrive, "Roblox_Maps_Cache", "http");
                if (!Directory.Exists(persistentStorePath))
                {
                    Directory.CreateDirectory(persistentStorePath);
                }

                string tempPath = Path.GetTempPath();
                string robloxTempPath = Path.Combine(tempPath, "Roblox");
                // The parent must exist because mklink does not create missing parent folders for
                // the link.
                if (!Directory.Exists(robloxTempPath))
                {
                    Directory.CreateDirectory(robloxTempPath);
                }

                string tempHttpPath = Path.Combine(robloxTempPath, "http");

                bool junctionExists = false;
                if (Directory.Exists(tempHttpPath))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(tempHttpPath);
                    // An existing reparse point is taken as a working link and left as is,
                    // whatever it points to.
                    if ((dirInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        junctionExists = true;
                    }
                    else
                    {
                        // Move current cache files to persistent store
                        try
                        {
                            string[] files = Directory.GetFiles(tempHttpPath, "*", SearchOption.AllDirectories);
                            foreach (string file in files)
                            {
                                // Strips the temp root prefix to get the relative path. For
                                // example, ...\Roblox\http\ab\cd becomes ab\cd under the
                                // persistent store.
                                string relative = file.Substring(tempHttpPath.Length).TrimStart('\\', '/');
                                string dest = Path.Combine(persistentStorePath, relative);
                                string destDir = Path.GetDirectoryName(dest);
                                if (!Directory.Exists(destDir))
                                {
                                    Directory.CreateDirectory(destDir);
                                }
                                // A file already present in the store is not moved. The temp copy
                                // is then discarded by the recursive delete, so the stored copy
                                // wins.
                                if (!File.Exists(dest))
                                {
                                    File.Move(file, dest);
                                }
                            }
                            // Delete temp directory
                            Directory.Delete(tempHttpPath, true);
                        }
                        catch (Exception ex)
                        {
                            // Leaves any files already moved in the store and the rest in the temp
                            // folder; no junction is made on this path.
                            return new OperationResult(false, "حدث خطأ أثناء نقل كاش الخرائط: " + ex.Message);
                        }
                    }
                }

                // The junction is made only when no link exists and the folder is gone; a failed
                // move or delete above has already returned its error.
                if (!junctionExists && !Directory.Exists(tempHttpPath))
                {
                    // Use CMD to create junction (Symbolic link for folders)
                    ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", $"/c mklink /J \"{tempHttpPath}\" \"{persistentStorePath}\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    // Waits at most three seconds. The order of checks avoids reading ExitCode on
                    // a process that has not exited, which would throw.
                    using (Process p = Process.Start(psi))
                    {
                        // Waits up to three seconds for mklink; a timeout or a failing exit code
                        // means the link was not made.
                        if (p == null || !p.WaitForExit(3000) || p.ExitCode != 0)
                        {
                            return new OperationResult(false, "تعذر إنشاء رابط مجلد كاش الخرائط على القرص الثابت.");
                        }
                    }
                }

                // Settings are rewritten only after the link step succeeded or was skipped, and
                // the settings result is not checked.
                OptimizeRobloxPerformance();

                return new OperationResult(
                    true,
                    $"✅ تم تفعيل الحفظ الدائم للخرائط على القرص الثابت ({persistentStorePath}) بنجاح!\n\n" +
                    "مزايا هذا التفعيل:\n" +
                    "• لن يتم إعادة تحميل الخرائط مجدداً عبر الإنترنت.\n" +
                    "• توفير هائل في باقة النت (الخرائط تُحمل مرة واحدة فقط).\n" +
                    "• فتح اللعبة والخرائط فوراً خلال ثوانٍ وبأعلى سرعة."
                );
            }
            catch (Exception ex)
            {
                return new OperationResult(false, "حدث خطأ أثناء ضبط كاش الخرائط: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends every process with one of the listed names, then WebView2 processes whose image
        /// path mentions the client. All errors are swallowed, so nothing reports which processes
        /// survived.
        /// </summary>
        public static void KillRobloxProcesses()
        {
            string[] processesToKill = new[] {
                "RobloxPlayerBeta",
                "RobloxPlayerLauncher",
                "RobloxCrashHandler",
                "RobloxInstaller",
                "RobloxStudioBeta",
                "Windows10Universal",
                "RobloxApp",
                "RobloxBeta",
                "Roblox"
            };

            foreach (string name in processesToKill)
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // Kill can throw when the process has already exited or access is denied.
                        // The wait gives each process up to one second to exit before the next one
                        // is handled.
                        process.Kill();
                        process.WaitForExit(1000);
                    }
                    catch { }
                    finally { process.Dispose(); }
                }
            }

            // Kill webview2 instances running inside Roblox's folders
            try
            {
                var webview2Processes = Process.GetProcessesByName("msedgewebview2");
                foreach (var process in webview2Processes)
                {
                    try
                    {
                        // Check if it is Roblox's webview2
                        string imagePath = "";
                        try {
                            // Reading MainModule can throw for processes of another bitness or
                            // higher privilege. It is caught here so that one unreadable process
                            // does not stop the loop.
                            imagePath = process.MainModule?.FileName ?? "";
                        } catch { }

                        // Only paths containing "Roblox" in any case match; a process whose image
                        // path cannot be read belongs to another application and is left running.
                        if (imagePath.IndexOf("Roblox", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            process.Kill();
                            // A shorter wait than above, since there can be many WebView2
                            // processes and each is handled in turn.
                            process.WaitForExit(500);
                        }
                    }
                    catch { }
                    finally { process.Dispose(); }
                }
            }
            catch { }
        }
    }
}
