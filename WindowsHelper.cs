using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

static class WindowsHelper {
    /// <summary>
    /// Both constants, and any verifiedHash, must be lowercase hex SHA-256 with no separators,
    /// because IsTrustedHelper compares them to Digest output with ordinal equality.
    /// </summary>
    private const string OfficialLegacyHash = "ef7d8bb3342f091a935eae77978da5a9cdc60a42636b3544047268d846e76171";
    private const string CurrentHelperHash = "2c5eac8b8f4395fde30dbe7adcbd811c427993fd07bdbfd03dcb81aa12115812";
    private const uint QueryLimited = 0x1000, Terminate = 0x1, Synchronize = 0x00100000;
    [DllImport("kernel32.dll", SetLastError=true)] static extern SafeFileHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(SafeFileHandle process, uint flags, StringBuilder path, ref int size);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool TerminateProcess(SafeFileHandle process, uint exitCode);
    [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(SafeFileHandle process, uint timeout);
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern bool OpenProcessToken(SafeFileHandle process, uint access, out SafeFileHandle token);
    [DllImport("userenv.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool GetUserProfileDirectory(SafeFileHandle token, StringBuilder path, ref int size);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint sharing, IntPtr security,
        uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint length, uint flags);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref byte disposition, uint length);

    private static bool IsTrustedHelper(string hash, string verifiedHash) {
        // A null verifiedHash matches nothing, since Digest never returns null.
        return hash == OfficialLegacyHash || hash == CurrentHelperHash || hash == verifiedHash;
    }

    // Ask Windows for the running process's own account.  `USERPROFILE` is
    // inherited by child processes and may point at an administrator hidden
    // by UAC instead of the user who launched the timed-out host.
    private static string OwnerProfile(SafeFileHandle process) {
        SafeFileHandle token;
        // 0x8 is TOKEN_QUERY, the only right needed to read the profile directory.
        if (!OpenProcessToken(process, 0x8, out token))
            throw new UnauthorizedAccessException(
                "Windows 需要管理员授权才能检查联网助手的账户。");
        using (token) {
            StringBuilder profile = new StringBuilder(32768);
            int size = profile.Capacity;
            if (!GetUserProfileDirectory(token, profile, ref size))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return profile.ToString();
        }
    }

    private static string ImagePath(SafeFileHandle process) {
        StringBuilder path = new StringBuilder(32768);
        int size = path.Capacity;
        // size goes in as the buffer capacity in characters and comes back as the written length.
        // A null result means the image could not be read.
        if (!QueryFullProcessImageName(process, 0, path, ref size)) return null;
        return path.ToString();
    }

    private static string Digest(string file) {
        using (FileStream stream = File.OpenRead(file))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    // Current and retained legacy versions share the deliberately leaked
    // per-user cache.  Their digest is the stable product identity, unlike
    // the installation directory name, whose build metadata may differ.
    internal static IEnumerable<string> CacheHashes(IEnumerable<string> installations, string verifiedHash) {
        // Installations sharing identical helper bytes produce one cache hash.
        HashSet<string> hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string installation in installations) {
            string helper = Path.Combine(installation, "helper", "ZenlarixNetworkHelper.exe");
            if (!File.Exists(helper)) continue;
            string hash = Digest(helper);
            if (IsTrustedHelper(hash, verifiedHash))
                hashes.Add(hash);
        }
        return hashes;
    }

    // A copied helper stops at EOF once its parent exits.  Removing only
    // after stopping all Photoshop hosts prevents deleting another host's
    // running copy, while this still leaves no stale helper for a new host.
    private const uint FileDeleteAccess = 0x00010000;
    internal static void RemoveCachedCopy(string profile, string digest) {
        string dir = Path.Combine(profile, ".shunjing-ai-bridge-" + digest);
        string requested = Path.Combine(dir, "瞬境网络助手.exe");
        using (SafeFileHandle file = CreateFile(requested,
            FileDeleteAccess | 0x80000000u, 0x1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero)) {
            if (file.IsInvalid) {
                int error = Marshal.GetLastWin32Error();
                // File or path not found means there is no cached copy to remove.
                if (error == 2 || error == 3) return;
                throw new Win32Exception(error);
            }
            StringBuilder actual = new StringBuilder(32768);
            // Flags 0 returns the normalized DOS path with a \\?\ prefix. A length at or above the
            // capacity means the buffer was too small.
            uint actualLength = GetFinalPathNameByHandle(file, actual, (uint)actual.Capacity, 0);
            // Any mismatch means a link or junction redirected the open, so the handle is not the
            // requested file.
            if (actualLength == 0 || actualLength >= actual.Capacity ||
                    !string.Equals(actual.ToString(), "\\\\?\\" + Path.GetFullPath(requested),
                        StringComparison.OrdinalIgnoreCase))
                throw new IOException("联网助手缓存的实际路径无法确认。");
            // The hash is read through the same handle that will delete the file, so the verified
            // bytes are the deleted bytes.
            using (FileStream stream = new FileStream(file, FileAccess.Read))
            using (SHA256 sha = SHA256.Create()) {
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant()
                        != digest)
                    return; // Leave changed data untouched for manual review.
                byte enabled = 1;
                // Class 4 is FileDispositionInfo. The file is removed when the last handle to it
                // closes.
                if (!SetFileInformationByHandle(file, 4, ref enabled, 1))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }

    private static bool PendingRequest(string bridge) {
        if (!Directory.Exists(bridge)) return false;
        if ((File.GetAttributes(bridge) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("无法核实联网助手的工作目录。");
        // Only this process's JavaScript deadline and safety margin bound an
        // active request.  Once both elapse, skipping is the stated recovery.
        DateTime staleBefore = DateTime.UtcNow.AddSeconds(-185);
        foreach (string request in Directory.GetDirectories(bridge)) {
            Guid ignored;
            // Only 32-hex-digit GUID names count as requests. Other entries are ignored.
            if (!Guid.TryParseExact(Path.GetFileName(request), "N", out ignored)) continue;
            try {
                if ((File.GetAttributes(request) & FileAttributes.ReparsePoint) != 0)
                    continue;
            } catch (FileNotFoundException) {
                continue;
            } catch (DirectoryNotFoundException) {
                continue;
            }
            // A completed or cancelled request carries its queue-slot
            // tombstone.  Never let its stale directory timestamp extend a
            // later shutdown or block the reclamation timer.
            if (File.Exists(Path.Combine(request, "response.json")) ||
                    File.Exists(Path.Combine(request, "cancel")))
                continue;
            // A request created inside the window is treated as active.
            if (Directory.GetCreationTimeUtc(request) > staleBefore) return true;
            string[] owned = new string[] { "ready", "working" };
            foreach (string name in owned) {
                string file = Path.Combine(request, name);
                // A missing marker reports a 1601 timestamp, so only a marker written recently
                // keeps the request active.
                if (File.GetLastWriteTimeUtc(file) > staleBefore) return true;
            }
        }
        return false;
    }

    private static string FinalExecutablePath(string path) {
        if (string.IsNullOrEmpty(path)) return null;
        // Zero access with full sharing resolves links without blocking other users of the file.
        using (SafeFileHandle file = CreateFile(path, 0, 7, IntPtr.Zero, 3, 0, IntPtr.Zero)) {
            if (file.IsInvalid) return null;
            StringBuilder result = new StringBuilder(32768);
            uint length = GetFinalPathNameByHandle(file, result, (uint)result.Capacity, 0);
            return length > 0 && length < result.Capacity ? result.ToString() : null;
        }
    }

    internal static bool AnotherHostUsesBridge(string plugins) {
        string ownHost = Path.Combine(Directory.GetParent(plugins).FullName, "Photoshop.exe");
        foreach (Process process in Process.GetProcessesByName("Photoshop")) {
            using (process) {
                using (SafeFileHandle handle = OpenProcess(QueryLimited, false, process.Id)) {
                    // A host that cannot be inspected counts as another user of the bridge.
                    if (handle.IsInvalid) return true; // Cannot prove exclusivity.
                    string image = ImagePath(handle);
                    // An identical path string means this plugin's own host.
                    if (string.Equals(ownHost, image, StringComparison.OrdinalIgnoreCase)) continue;
                    // Ask Windows for both files' real paths instead of
                    // treating every differing path as safe.
                    if (FinalExecutablePath(ownHost) == null ||
                            !string.Equals(FinalExecutablePath(ownHost),
                                FinalExecutablePath(image), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
        }
        return false;
    }

    internal static bool CanStopDuringUpdate(string plugins, IEnumerable<string> installed) {
        Process[] hosts = Process.GetProcessesByName("Photoshop");
        DateTime oldest = DateTime.MaxValue;
        // Records the earliest start time among running hosts. Any unreadable start time refuses
        // the stop.
        foreach (Process process in hosts) using (process) {
            try {
                DateTime started = process.StartTime.ToUniversalTime();
                if (started < oldest) oldest = started;
            } catch (SystemException) {
                return false;
            }
        }
        // With no running host, nothing can be using the helper.
        if (hosts.Length == 0) return true;
        if (AnotherHostUsesBridge(plugins)) return false;
        foreach (string installation in installed) {
            string library = Path.Combine(installation, "lib", "file-bridge.js");
            // Each installed bridge library must predate every running host and contain the
            // install lock marker. Otherwise the stop is refused.
            if (!File.Exists(library) || File.GetLastWriteTimeUtc(library) > oldest ||
                    !File.ReadAllText(library).Contains(".sj-install.lock"))
                return false;
        }
        return true;
    }

    // Only release helpers already proven to belong to this plugin's
    // authorized pipe set.  Do not accept a stray copy in the leaked
    // [USERPROFILE]\.shunjing-ai-bridge\* directory, which may be another
    // account's directory when Photoshop runs elevated.
    internal static void StopForUpdate(IEnumerable<string> installations, string verifiedHash, string profile) {
        // Both the installed helper and its cached launcher copy map to the same bridge directory.
        Dictionary<string, string> helperToBridge = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> legacy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string installation in installations) {
            string helper = Path.Combine(installation, "helper", "ZenlarixNetworkHelper.exe");
            if (!File.Exists(helper)) continue;
            string hash = Digest(helper);
            if (!IsTrustedHelper(hash, verifiedHash)) continue;
            string bridge = Path.Combine(profile, ".shunjing-ai-bridge-" + hash);
            // Holds only the directory names, which the legacy fallback below matches against.
            legacy.Add(Path.GetFileName(bridge));
            helperToBridge[helper] = bridge;
            helperToBridge[Path.Combine(bridge, "瞬境网络助手.exe")] = bridge;
        }
        // No trusted helper was found, so there is nothing to stop.
        if (helperToBridge.Count == 0) return;
        int session;
        using (Process self = Process.GetCurrentProcess()) session = self.SessionId;
        string[] names = new string[] { "ZenlarixNetworkHelper", "瞬境网络助手" };
        foreach (string name in names) {
            foreach (Process process in Process.GetProcessesByName(name)) {
                using (process) {
                    try {
                        // Only helpers in this session are considered. An exited process throws
                        // and is skipped.
                        if (process.SessionId != session) continue;
                    } catch (InvalidOperationException) { continue; }
                    using (SafeFileHandle handle = OpenProcess(QueryLimited, false, process.Id)) {
                        if (handle.IsInvalid) continue;
                        string image = ImagePath(handle);
                        if (image == null) continue;
                        string bridge;
                        if (!helperToBridge.TryGetValue(image, out bridge)) {
                            // A pre-trust-marker retired release may have
                            // been copied into the exact directory-shaped
                            // cache path with different bytes.  Sanction only
                            // that per-user cache name shape — never an
                            // arbitrary leaked process elsewhere on the drive.
                            if (name != "瞬境网络助手" ||
                                    !string.Equals(profile, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                        StringComparison.OrdinalIgnoreCase))
                                continue;
                            // The name of the launcher's parent directory must be one of the
                            // trusted cache names.
                            string cache = Path.GetFileName(Path.GetDirectoryName(image));
                            if (!legacy.Contains(cache)) continue;
                            bridge = Path.Combine(OwnerProfile(handle), cache);
                            // Exact launcher shape only: never accept an
                            // arbitrary file anywhere under the cache path.
                            if (!string.Equals(image, Path.Combine(bridge, "瞬境网络助手.exe"),
                                    StringComparison.OrdinalIgnoreCase)) continue;
                        }
                        // Strips the prefix, leaving the 64-character hash. The running image's
                        // digest must equal it.
                        string expectedName = Path.GetFileName(bridge).Substring(".shunjing-ai-bridge-".Length);
                        if (Digest(image) != expectedName) continue;
                        // The image path names the account that has to own
                        // the request.  Never trust inherited USERPROFILE:
                        // its administrator may differ from the actual user.
                        // The retired obfuscated helper is copied into the
                        // plain leaked name, so do not insist that this
                        // running process's account also name the cache.
                        if (name == "ZenlarixNetworkHelper")
                            bridge = Path.Combine(OwnerProfile(handle), ".shunjing-ai-bridge-" + expectedName);
                        Stopwatch wait = Stopwatch.StartNew();
                        // Polls every 400 ms for up to 185 seconds, then aborts the update rather
                        // than cutting a transfer.
                        while (PendingRequest(bridge)) {
                            if (wait.Elapsed.TotalSeconds >= 185)
                                throw new IOException("联网助手仍有传输任务，请等待任务完成后再安装。");
                            System.Threading.Thread.Sleep(400);
                        }
                        // Reopens with terminate and wait rights only after the helper has been
                        // verified.
                        using (SafeFileHandle stop = OpenProcess(QueryLimited | Terminate | Synchronize, false, process.Id)) {
                            if (stop.IsInvalid) {
                                int error = Marshal.GetLastWin32Error();
                                // 87 (invalid parameter) means the process id no longer exists.
                                if (error == 87) continue; // The process already exited.
                                if (error == 5)
                                    throw new UnauthorizedAccessException(
                                        "Windows 需要管理员授权才能结束正在运行的瞬境联网助手。");
                                throw new Win32Exception(error);
                            }
                            // Check exact process identity again at the time
                            // of the stop.
                            if (!string.Equals(image, ImagePath(stop), StringComparison.OrdinalIgnoreCase))
                                throw new IOException("联网助手状态已改变，请重试。");
                            // A failed terminate is tolerated only if the process is already
                            // signalled as exited.
                            if (!TerminateProcess(stop, 0) && WaitForSingleObject(stop, 0) != 0)
                                throw new IOException("无法结束此插件的联网助手，请重试。");
                            // Waits up to 8 seconds for the exit, so the helper files are no
                            // longer held when the caller continues.
                            if (WaitForSingleObject(stop, 8000) != 0)
                                throw new IOException("联网助手正在退出，请稍后重试。");
                        }
                    }
                }
            }
        }
    }
}
