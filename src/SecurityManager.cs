/*
 * Supplies a machine fingerprint for license requests and a background watchdog that ends the
 * application when it finds a debugger or a blocked process name. GetHardwareId hashes board,
 * processor and product identifiers read through WMI into a 32-character hex string, cached for
 * the life of the process. StartSecurityWatchdog starts one low-priority background thread that
 * checks every three seconds, and a hit goes through OnThreat to ForceKillAll, which kills the
 * named processes, shows a message box and exits. LicenseManager also calls ForceKillAll directly
 * when a license is revoked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace SybeRel.Core
{
    public static class SecurityManager
    {
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        private static extern bool IsDebuggerPresent();

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, ref bool isDebuggerPresent);

        /// <summary>
        /// Set on the first GetHardwareId call and returned unchanged afterwards.
        /// </summary>
        private static string _cachedHwid = null;
        private static Thread _watchdogThread = null;
        /// <summary>
        /// Volatile so the loop thread sees OnThreat clearing it; while it is true,
        /// StartSecurityWatchdog returns early.
        /// </summary>
        private static volatile bool _watchdogRunning = false;

        public static event Action<string> ThreatDetected;

        /// <summary>
        /// Reads at most one value from each of three WMI classes in order, skips empty and
        /// placeholder values, and joins the rest. A WMI exception abandons the remaining queries
        /// and appends the machine and user names to whatever was already collected. The SHA-256
        /// hash, as uppercase hex, is cut to its first 32 characters, so the ID is always 32 hex
        /// digits whatever the input length.
        /// </summary>
        public static string GetHardwareId()
        {
            if (!string.IsNullOrEmpty(_cachedHwid)) return _cachedHwid;

            var sb = new StringBuilder();
            try
            {
                // 1. Motherboard Serial
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        var s = mo["SerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(s) && s.ToLower() != "none" && s.ToLower() != "to be filled by o.e.m.")
                        {
                            sb.Append(s);
                            break;
                        }
                    }
                }

                // 2. Processor ID
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        var s = mo["ProcessorId"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(s))
                        {
                            sb.Append(s);
                            break;
                        }
                    }
                }

                // 3. System product UUID
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        var s = mo["UUID"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(s) && s.ToLower() != "none")
                        {
                            sb.Append(s);
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Fallback to machine name if WMI fails
                sb.Append(Environment.MachineName);
                sb.Append(Environment.UserName);
            }

            string rawHwid = sb.ToString();
            // An empty result is replaced by a fixed string, so every machine with no readable
            // identifiers hashes to the same ID.
            if (string.IsNullOrEmpty(rawHwid)) rawHwid = "FALLBACK_SECURE_HARDWARE_TOKEN_2026";

            // Create a stable HWID (first 32 characters of SHA256 hash)
            using (var sha256 = SHA256.Create())
            {
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawHwid));
                var hexSb = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes)
                {
                    hexSb.AppendFormat("{0:X2}", b);
                }
                _cachedHwid = hexSb.ToString().Substring(0, 32);
            }

            return _cachedHwid;
        }

        /// <summary>
        /// The thread is a background thread, so it does not keep the process alive when the
        /// application closes.
        /// </summary>
        public static void StartSecurityWatchdog()
        {
            if (_watchdogRunning) return;
            _watchdogRunning = true;

            _watchdogThread = new Thread(WatchdogLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.Lowest
            };
            _watchdogThread.Start();
        }

        /// <summary>
        /// Each pass checks the local debugger flag, then the remote debugger flag for this
        /// process, then compares every running process name, lowercased, with the list. A debugger
        /// hit leaves the loop, while a name hit calls OnThreat, which ends the process. Exceptions
        /// in a pass are ignored, and each pass sleeps three seconds before the next.
        /// </summary>
        private static void WatchdogLoop()
        {
            string[] blockedProcesses = { "x64dbg", "x32dbg", "ida", "ida64", "ghidra", "fiddler", "wireshark", "processhacker", "cheatengine", "httpdebuggerui", "dnspy", "ilspy", "de4dot" };

            while (_watchdogRunning)
            {
                try
                {
                    // Check standard API
                    if (IsDebuggerPresent())
                    {
                        OnThreat("تم رصد محاولة تشغيل مصحح أخطاء (Debugger).");
                        break;
                    }

                    bool isRemoteDebuggerPresent = false;
                    using (Process self = Process.GetCurrentProcess())
                    {
                        CheckRemoteDebuggerPresent(self.Handle, ref isRemoteDebuggerPresent);
                    }
                    if (isRemoteDebuggerPresent)
                    {
                        OnThreat("تم رصد محاولة تتبع عن بعد (Remote Debugger).");
                        break;
                    }

                    // Scan running processes for blacklisted tools
                    Process[] activeProcesses = Process.GetProcesses();
                    foreach (var proc in activeProcesses)
                    {
                        try
                        {
                            string pName = proc.ProcessName.ToLower();
                            foreach (var blocked in blockedProcesses)
                            {
                                // Matching is by the whole lowercased name, so a process whose name
                                // only contains a short entry such as "ida" is not flagged.
                                if (pName == blocked)
                                {
                                    OnThreat($"تم رصد أداة تتبع محظورة: {proc.ProcessName}");
                                    break;
                                }
                            }
                        }
                        catch { }
                        finally { proc.Dispose(); }
                    }
                }
                catch { }

                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Clears the flag first so the loop stops, raises ThreatDetected, then exits through
        /// ForceKillAll.
        /// </summary>
        private static void OnThreat(string reason)
        {
            _watchdogRunning = false;
            ThreatDetected?.Invoke(reason);
            ForceKillAll("خرق أمني", reason);
        }

        /// <summary>
        /// Kills every process with the listed names and ignores any that cannot be killed. It then
        /// shows a blocking error box when a message is given, and last calls Environment.Exit(0),
        /// so it never returns to its caller.
        /// </summary>
        public static void ForceKillAll(string title, string message)
        {
            try
            {
                // Kill sing-box
                foreach (var p in Process.GetProcessesByName("sing-box"))
                {
                    try { p.Kill(); } catch { }
                }

                // Kill Roblox
                string[] robloxNames = { "RobloxPlayerBeta", "RobloxPlayerLauncher", "RobloxCrashHandler" };
                foreach (var name in robloxNames)
                {
                    foreach (var p in Process.GetProcessesByName(name))
                    {
                        try { p.Kill(); } catch { }
                    }
                }
            }
            catch { }

            // An empty message skips the box and exits at once.
            if (!string.IsNullOrEmpty(message))
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            Environment.Exit(0);
        }
    }
}
