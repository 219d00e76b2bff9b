/*
 * Finds Photoshop installations that meet a minimum version, and installs, updates or removes the
 * plug-in folder in a chosen Plug-ins directory. Detect gathers candidate paths from running
 * processes, the registry and Program Files, and ReadTarget turns each one into a PhotoshopTarget
 * or drops it. InstallInto and UninstallFrom each hold an exclusive lock file while they work.
 * Both move old plug-in folders into a backup directory and move them back if a later step throws.
 * The static package must be set before installing, because extraction, the helper hash and
 * pruning all read it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// One detected Photoshop installation, whose Path is the folder holding Photoshop.exe in the form
/// ReadTarget produces.
/// </summary>
public class PhotoshopTarget
{
    public string Path { get; set; }
    public string Label { get; set; }
    public bool IsRunning { get; set; }
    /// <summary>
    /// Adds a running marker to Label when IsRunning is set, for display in a picker.
    /// </summary>
    public string ChoiceLabel { get { return Label + (IsRunning ? "（正在运行）" : ""); } }
}

internal static class CompatBackend
{
    /// <summary>
    /// Name of the plug-in folder created under Plug-ins; IsInstalledCurrent accepts an install
    /// only when its single detected folder has this name.
    /// </summary>
    private const string Folder = "ZenlarixAI";
    /// <summary>
    /// Set elsewhere. While it is null, installs fail in ExtractAndVerify and the newer-version
    /// check in InstallInto is skipped.
    /// </summary>
    internal static OnlinePackage package;

    /// <summary>
    /// Native rename used by ReplaceFile; SetLastError lets failures be turned into exceptions
    /// afterwards.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string source, string target, uint flags);

    /// <summary>
    /// Example: 23.3 and 24.0 pass, while 23.2 and 22.5 fail.
    /// </summary>
    internal static bool SupportsHost(int major, int minor)
    {
        // Photoshop releases occupy separate major-version lines. A newer major may add SDK features
        // after this module's minimum, so validating the lower bound is both sufficient and inclusive.
        return major > 23 || (major == 23 && minor >= 3);
    }

    /// <summary>
    /// Accepts either Photoshop.exe or its folder. It returns a target only when the executable
    /// exists, is version 23.3 or later, and has a product name that mentions Photoshop; any
    /// exception, such as one from a malformed path, yields null.
    /// </summary>
    internal static PhotoshopTarget ReadTarget(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            if (File.Exists(path))
            {
                // A file path, such as one from a running process, is reduced to its folder so
                // that both forms end up as the same Path.
                path = Path.GetDirectoryName(path);
            }

        // Trailing separators are removed so that one folder reached from different sources
        // compares equal when Detect groups by Path.
        path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A drive root legitimately ends in DirectorySeparatorChar. Removing it changes drive-relative paths such as X: into
        // X:Photoshop.exe, which makes Combine and later comparisons operate on the current directory of drive X.
        if (path.EndsWith(":"))
        {
            path += Path.DirectorySeparatorChar;
        }
        var executable = Path.Combine(path, "Photoshop.exe");
            if (!File.Exists(executable))
            {
                return null;
            }

            // Major and minor come from the executable's file version resource.
            var info = FileVersionInfo.GetVersionInfo(executable);
            if (!SupportsHost(info.FileMajorPart, info.FileMinorPart))
            {
                return null;
            }

            if ((info.ProductName ?? "").IndexOf("Photoshop", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }

            // The year in the label is the major version plus 1999, so file version 25.4 gives
            // "Photoshop 2024 · 25.4".
            return new PhotoshopTarget { Path = path, Label = "Photoshop " + (info.FileMajorPart + 1999) + " · " + info.FileMajorPart + "." + info.FileMinorPart };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Collects candidate paths from several sources without validating them, then lets ReadTarget
    /// filter and normalize each one. It returns unique targets with the running ones first.
    /// </summary>
    internal static List<PhotoshopTarget> Detect()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int session;
        // Only processes in this logon session are considered, so a Photoshop run by another user
        // is not marked as running.
        using (var self = Process.GetCurrentProcess()) { session = self.SessionId; }
        foreach (var candidate in Process.GetProcessesByName("Photoshop"))
        {
            using (candidate)
            {
                try
                {
                    if (candidate.SessionId != session)
                    {
                        continue;
                    }
                    // MainModule can throw for processes that exit or cannot be inspected; the two
                    // catch clauses skip those processes.
                    var executable = candidate.MainModule.FileName;
                    paths.Add(executable);
                    // The running set holds folders, which matches the folder form that ReadTarget
                    // gives to Path.
                    running.Add(Path.GetDirectoryName(executable));
                }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
            }
        }

        // Both hives and both registry views are searched, so 32-bit and 64-bit registrations are
        // both seen. A failure inside one combination skips only the rest of that combination.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (var key = baseKey.OpenSubKey(@"SOFTWARE\Adobe\Photoshop"))
                    {
                        if (key != null)
                        {
                            foreach (var name in key.GetSubKeyNames())
                            {
                                using (var child = key.OpenSubKey(name))
                                {
                                    // A version subkey may record its location under any of these
                                    // three values, and every string found is added as a
                                    // candidate.
                                    foreach (var value in new[] { "ApplicationPath", "ApplicationPath64", "InstallPath" })
                                    {
                                        var path = child.GetValue(value) as string;
                                        if (path != null)
                                        {
                                            paths.Add(path);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstall != null)
                        {
                            foreach (var name in uninstall.GetSubKeyNames())
                            {
                                using (var child = uninstall.OpenSubKey(name))
                                {
                                    // Uninstall entries whose DisplayName mentions Photoshop
                                    // contribute their InstallLocation.
                                    if ((child.GetValue("DisplayName") as string ?? "").IndexOf("Photoshop", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        var location = child.GetValue("InstallLocation") as string;
                                        if (location != null)
                                        {
                                            paths.Add(location);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }
        // Folders under Program Files\Adobe whose names contain Photoshop are also added as
        // candidates.
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            try
            {
                var adobe = Path.Combine(root, "Adobe");
                if (Directory.Exists(adobe))
                {
                    foreach (var directory in Directory.GetDirectories(adobe, "*Photoshop*"))
                    {
                        paths.Add(directory);
                    }
                }
            }
            catch { }
        }

        // The HashSet removes only exact text duplicates, so grouping by the normalized Path
        // removes the rest; for example, C:\A\Photoshop.exe and C:\A\ both become C:\A.
        var unique = paths.Select(ReadTarget).Where(t => t != null).GroupBy(t => t.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        foreach (var target in unique)
        {
            target.IsRunning = running.Contains(target.Path);
        }
        // Running installs sort first, then labels sort descending so later years come first, then
        // paths sort ascending.
        return unique.OrderByDescending(t => t.IsRunning).ThenByDescending(t => t.Label).ThenBy(t => t.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Picks a preselection: the only target, or the only running one. An empty list, several
    /// running targets, or several targets with none running all give null. Take(2) is enough to
    /// tell one from many.
    /// </summary>
    internal static PhotoshopTarget DefaultTarget(List<PhotoshopTarget> targets)
    {
        if (targets.Count == 1)
        {
            return targets[0];
        }
        var running = targets.Where(t => t.IsRunning).Take(2).ToArray();
        return running.Length == 1 ? running[0] : null;
    }

    /// <summary>
    /// True only when the plug-in folder passes the checks below and VerifyInstalled accepts it for
    /// the given version and ledger.
    /// </summary>
    internal static bool IsInstalledCurrent(string photoshop, string version, string expectedLedger)
    {
        if (string.IsNullOrEmpty(version))
        {
            return false;
        }
        try
        {
            var plugins = Path.Combine(photoshop, "Plug-ins");
            var existing = ExistingPlugins(plugins);
            // Exactly one plug-in folder must be found and it must be named Folder; a second copy
            // or a differently named folder counts as not current.
            if (existing.Count != 1 || !string.Equals(Path.GetFileName(existing[0]), Folder, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if ((File.GetAttributes(existing[0]) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
            // Any exception from VerifyInstalled, like any earlier failure such as a missing
            // Plug-ins folder, becomes false.
            OnlinePackage.VerifyInstalled(existing[0], version, expectedLedger);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Refuses to stage without a downloaded package; otherwise it extracts the package into dir.
    /// </summary>
    private static void ExtractAndVerify(string dir)
    {
        if (package == null)
        {
            throw new IOException("请先下载并校验最新版插件。");
        }
        package.Extract(dir);
    }
    /// <summary>
    /// Lists subfolders of Plug-ins that belong to this plug-in, either because the name contains
    /// zenlarix in any case or 手动安装, or because manifest.json has the matching id. Unreadable or
    /// malformed manifests are skipped, but a missing Plug-ins folder throws from GetDirectories.
    /// </summary>
    private static List<string> ExistingPlugins(string plugins)
    {
        var result = new List<string>();
        foreach (var dir in Directory.GetDirectories(plugins))
        {
            if (Path.GetFileName(dir).IndexOf("zenlarix", StringComparison.OrdinalIgnoreCase) >= 0 || Path.GetFileName(dir).Contains("手动安装"))
            {
                result.Add(dir);
                continue;
            }
            var identity = Path.Combine(dir, "manifest.json");
            if (File.Exists(identity))
            {
                try
                {
                    var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(identity));
                    object id;
                    if (parsed != null && parsed.TryGetValue("id", out id) && Convert.ToString(id) == "com.zenlarix.ps2023.rebuilt")
                    {
                        result.Add(dir);
                    }
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
        }
        return result;
    }
    /// <summary>
    /// Walks the whole tree and throws if any entry lies outside parent or is a reparse point.
    /// Later recursive moves and deletes therefore start only from trees whose entries are all
    /// plain and under parent.
    /// </summary>
    private static void ValidateDeletion(string path, string parent)
    {
        var full = Path.GetFullPath(path);
        // Appending a separator makes the prefix test exact: with parent C:\P, C:\Plug is rejected
        // while C:\P\x passes.
        var boundary = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("旧版路径不在插件目录内。");
        }
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("旧插件含有链接，请先手动处理：" + full);
        }
        if (Directory.Exists(full))
        {
            foreach (var child in Directory.GetFileSystemEntries(full))
            {
                ValidateDeletion(child, parent);
            }
        }
    }
    /// <summary>
    /// Deletes a retired tree only when every file in it is a path the current package also ships
    /// and none of them is read-only; otherwise the tree stays as a backup. A tree with no files is
    /// deleted.
    /// </summary>
    private static void PruneRetired(string root, string parent)
    {
        ValidateDeletion(root, parent);
        // Relative names for package.Includes are taken after root plus one separator.
        var prefix = root + Path.DirectorySeparatorChar;
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        // Keep the retired tree when it holds any file outside the current package or any read-only file.
        if (files.Any(f => !package.Includes(f.Substring(prefix.Length)) || (File.GetAttributes(f) & FileAttributes.ReadOnly) != 0))
        {
            return;
        }
        Directory.Delete(root, true);
    }
    /// <summary>
    /// A missing helper passes. Otherwise the helper is opened with no sharing, which fails while
    /// another handle to it is open; sharing or lock violations become a message asking the user to
    /// close the program, and other IO errors propagate unchanged.
    /// </summary>
    private static void CheckHelperUnlocked(string old)
    {
        var helper = Path.Combine(old, "helper", "ZenlarixNetworkHelper.exe");
        if (!File.Exists(helper))
        {
            return;
        }
        try
        {
            using (File.Open(helper, FileMode.Open, FileAccess.Read, FileShare.None)) { }
        }
        catch (IOException error)
        {
            if (IsSharingError(error))
            {
                throw new IOException("联网助手文件仍被其他程序占用，请关闭占用该文件的程序后重试。", error);
            }
            throw;
        }
    }

    // HResult equals 0x80070000 | Win32 error. Mask that Windows facility, not arbitrary bits from other COM/RPC facilities.
    // ERROR_SHARING_VIOLATION is 32 and ERROR_LOCK_VIOLATION is 33.
    internal static bool IsSharingError(IOException error)
    {
        // Example: HResult 0x80070020 masks to 0x20, which is 32, a sharing violation.
        int code = error.HResult & 0xffff;
        return code == 32 || code == 33;
    }

    // A same-volume rename replaces exactly one filesystem entry without publishing its children directly in the plug-in
    // folder. WRITE_THROUGH requests that the metadata operation be durable before the installer commits to a tree state.
    private static void ReplaceFile(string source, string target)
    {
        // Flag 1 lets the rename overwrite an existing target; the two flags combine to 9.
        const uint replaceExisting = 1, writeThrough = 8;
        if (MoveFileEx(source, target, replaceExisting | writeThrough))
        {
            return;
        }
        // Access denied (5) becomes UnauthorizedAccessException. Any other code becomes an
        // IOException whose HResult is built as 0x80070000 | code, so IsSharingError and
        // LockInstallation can read the code back.
        int error = Marshal.GetLastWin32Error();
        string message = new Win32Exception(error).Message;
        if (error == 5) { throw new UnauthorizedAccessException(message); }
        throw new IOException(message, unchecked((int)0x80070000 | error));
    }

    // Windows denies directory DELETE access while any process holds a handle below the directory, including its own file
    // manager window. Keep that handle open and update only the contents: every source file is staged first, old file
    // payloads move to the backup before publication, and any Windows failure restores the whole file set transactionally.
    private static void ReplaceInOpenDirectory(string target, string stage, string retired)
    {
        // Relative paths are made by cutting off target or stage plus one character, so both must
        // be given without a trailing separator.
        var oldPayload = Directory.GetFiles(target, "*", SearchOption.AllDirectories);
        var newPayload = Directory.GetFiles(stage, "*", SearchOption.AllDirectories);
        // unused starts as every old file, and each file the new payload also has is removed, so
        // what remains are the files the new version drops.
        var unused = new HashSet<string>(oldPayload.Select(f => f.Substring(target.Length + 1)), StringComparer.OrdinalIgnoreCase);
        var changed = new List<string>();
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in newPayload)
        {
            var relative = file.Substring(stage.Length + 1);
            var current = Path.Combine(target, relative);
            // Example: old {a.js, b.css} and new {a.js changed, c.js} leave unused as {b.css},
            // changed as [a.js, c.js] and added as {c.js}.
            if (!unused.Remove(relative))
            {
                added.Add(relative);
                changed.Add(relative);
            }
            else if (new FileInfo(current).Length != new FileInfo(file).Length || OnlinePackage.Digest(File.ReadAllBytes(current)) != OnlinePackage.Digest(File.ReadAllBytes(file)))
            {
                changed.Add(relative);
            }
        }

        var moved = new List<string>();
        var unusedMoved = new List<string>();
        var createdDirs = new List<string>();
        try
        {
            // Old versions of files about to be overwritten are copied, not moved, so the folder
            // keeps a working file until each ReplaceFile swaps it.
            foreach (var relative in changed.Where(n => !added.Contains(n)))
            {
                var backup = Path.Combine(retired, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                File.Copy(Path.Combine(target, relative), backup);
            }
            // Dropped files are moved out entirely and recorded, so rollback can move them back.
            foreach (var relative in unused)
            {
                var backup = Path.Combine(retired, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                File.Move(Path.Combine(target, relative), backup);
                unusedMoved.Add(relative);
            }
            foreach (var relative in changed)
            {
                var parent = Path.GetDirectoryName(Path.Combine(target, relative));
                var missing = new Stack<string>();
                // Missing parent folders are collected from the deepest upward, then created
                // shallowest first and recorded for rollback.
                while (!Directory.Exists(parent)) { missing.Push(parent); parent = Path.GetDirectoryName(parent); }
                while (missing.Count > 0)
                {
                    var path = missing.Pop();
                    Directory.CreateDirectory(path);
                    createdDirs.Add(path);
                }
                // Each staged file replaces its target with one rename; moved records only
                // completed swaps.
                ReplaceFile(Path.Combine(stage, relative), Path.Combine(target, relative));
                moved.Add(relative);
            }
        }
        catch
        {
            Exception rollback = null;
            // Undoes swaps in reverse order. Added files are deleted, and replaced files are
            // restored by renaming the backup copy back over them, which also takes the copy out
            // of retired.
            for (int i = moved.Count - 1; i >= 0; i--)
            {
                var relative = moved[i];
                try
                {
                    if (added.Contains(relative))
                    {
                        File.Delete(Path.Combine(target, relative));
                    }
                    else
                    {
                        ReplaceFile(Path.Combine(retired, relative), Path.Combine(target, relative));
                    }
                }
                catch (Exception error) { rollback = error; }
            }
            // Remove only directories this transaction created and that rollback left empty.
            for (int i = createdDirs.Count - 1; i >= 0; i--)
            {
                // Reverse order deletes child folders before the parents created earlier in the
                // same pass.
                try { Directory.Delete(createdDirs[i], false); }
                catch (Exception error) { rollback = error; }
            }
            foreach (var relative in unusedMoved)
            {
                try { File.Move(Path.Combine(retired, relative), Path.Combine(target, relative)); }
                catch (Exception error) { rollback = error; }
            }
            // Any failed restore keeps retired and reports its path. Otherwise retired holds only
            // leftover copies, so it is pruned before the original exception is rethrown.
            if (rollback != null)
            {
                throw new IOException("安装中断，请保留旧文件备份：" + retired, rollback);
            }
            // retired may not exist if nothing was copied or moved before the failure.
            if (Directory.Exists(retired))
            {
                PruneRetired(retired, Path.GetDirectoryName(retired));
            }
            throw;
        }
    }

    /// <summary>
    /// Creates a backup folder, named with the install tag, in the parent of Plug-ins, so that
    /// Directory.Move into it stays on the same volume.
    /// </summary>
    private static string CreateBackup(string plugins, string tag)
    {
        string name = "DALVOTO-安装备份-" + tag;
        try
        {
            return Directory.CreateDirectory(Path.Combine(Directory.GetParent(plugins).FullName, name)).FullName;
        }
        catch (UnauthorizedAccessException)
        {
            // A standard user may be able to replace a user-owned plug-ins tree while Photoshop itself is installed under
            // Program Files. Fall back to a same-drive backup under local application data.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The fallback is used only when local application data is on the same drive root,
            // since old folders are moved into it with Directory.Move; administrators get the
            // original error.
            if (string.IsNullOrEmpty(local) || !string.Equals(Path.GetPathRoot(local), Path.GetPathRoot(plugins), StringComparison.OrdinalIgnoreCase))
            { throw; }
            using (var identity = WindowsIdentity.GetCurrent())
            {
                if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) { throw; }
            }
            return Directory.CreateDirectory(Path.Combine(local, name)).FullName;
        }
    }

    /// <summary>
    /// Installs into plugins and passes the current user's profile folder on to the helper shutdown
    /// step.
    /// </summary>
    internal static string CopyPlugin(string plugins)
    {
        return InstallInto(plugins, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// <summary>
    /// Extracts the package into a stage folder, moves every existing plug-in folder into a backup,
    /// and then renames the stage to Folder. Any failure moves old folders back in reverse. It
    /// returns the backup path when old files are kept, or null otherwise.
    /// </summary>
    private static string InstallInto(string plugins, string profile)
    {
        plugins = Path.GetFullPath(plugins);
        Directory.CreateDirectory(plugins);
        if ((File.GetAttributes(plugins) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("所选 Plug-ins 是链接，请选择其实际安装目录。");
        }
        // Serialize the whole install transaction. A second installer blocks before staging any files.
        var guard = LockInstallation(plugins);
        try
        {
        // target is the canonical folder; an existing plug-in folder with another name is still
        // retired and replaced by this one.
        string target = Path.Combine(plugins, Folder);
        var existing = ExistingPlugins(plugins);
        foreach (var old in existing)
        {
            const string prefix = ".sj-stage-";
            var stale = Path.GetFileName(old);
            Guid parsedStale;
            // Leftover stage folders are named .sj-stage- followed by a 32-digit N-format GUID.
            // They skip only the version check, stay in existing, and are retired along with the
            // rest.
            if (stale.Length == prefix.Length + 32 && stale.StartsWith(prefix, StringComparison.Ordinal) && Guid.TryParseExact(stale.Substring(prefix.Length), "N", out parsedStale))
            {
                continue;
            }
            if (File.Exists(Path.Combine(old, "manifest.json")))
            {
                try
                {
                    var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(old, "manifest.json")));
                    object id, ver;
                    Version existingVersion;
                    // The IOException thrown here is not caught by the two handlers below. A newer
                    // installed version therefore aborts the install before anything is staged or
                    // moved. Without a package, ExtractAndVerify below asks for the download.
                    if (package != null && parsed != null && parsed.TryGetValue("id", out id) && Convert.ToString(id) == "com.zenlarix.ps2023.rebuilt" && parsed.TryGetValue("version", out ver) && Version.TryParse(Convert.ToString(ver), out existingVersion) && existingVersion > new Version(package.Version))
                    {
                        throw new IOException("已安装的插件更新，请使用同版或更新的安装包。");
                    }
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
        }
        // A plain file named Folder would block the final Directory.Move, so it is rejected before
        // anything is staged.
        if (File.Exists(target))
        {
            throw new IOException("目标位置被同名文件占用。");
        }
        // Every old tree is checked for links and containment before any move starts.
        foreach (var old in existing) { ValidateDeletion(old, plugins); }

        // One GUID names both the stage and the backup, which keeps leftovers of separate runs
        // distinct.
        string tag = Guid.NewGuid().ToString("N");
        string stage = Path.Combine(plugins, ".sj-stage-" + tag);
        string backup = null;
        var moved = new List<string>();
        bool replacedInPlace = false;
        try
        {
            ExtractAndVerify(stage);
            // A fresh install creates no backup folder, so backup stays null.
            if (existing.Count > 0)
            {
                backup = CreateBackup(plugins, tag);
            }
            if (WindowsHelper.CanStopDuringUpdate(plugins, existing))
            {
                WindowsHelper.StopForUpdate(existing, package.WindowsHelperHash, profile);
                // An open handle means another process kept the old helper running.
                foreach (var old in existing) { CheckHelperUnlocked(old); }
            }
            // The OrderBy puts the folder named Folder last. Only that folder can fall back to
            // in-place replacement, and the break after it leaves nothing unmoved.
            foreach (var old in existing.OrderBy(d => string.Equals(d, target, StringComparison.OrdinalIgnoreCase) ? 1 : 0))
            {
                // Each old folder keeps its name inside backup; moved lists only folders whose
                // move succeeded.
                var retired = Path.Combine(backup, Path.GetFileName(old));
                try
                {
                    Directory.Move(old, retired);
                }
                catch (Exception error)
                {
                    // Only an IO or access error on the canonical folder switches to in-place
                    // replacement; any other failure goes to rollback.
                    if (!(error is IOException || error is UnauthorizedAccessException) || !string.Equals(old, target, StringComparison.OrdinalIgnoreCase))
                    {
                        throw;
                    }
                    // Some Windows subsystems keep a root-directory delete handle even in hidden helper windows. Publish in
                    // place instead; the version-unique backup still provides a complete rollback and recoverable old tree.
                    ReplaceInOpenDirectory(old, stage, retired);
                    replacedInPlace = true;
                    break;
                }
                moved.Add(old);
            }
            if (!replacedInPlace)
            {
                // Once all old folders are out of the way, the staged tree becomes the plug-in
                // through one rename.
                Directory.Move(stage, target);
            }
        }
        catch
        {
            Exception rollback = null;
            // Moved folders are restored in reverse order. In-place replacement has its own
            // rollback and never adds target to moved.
            for (int i = moved.Count - 1; i >= 0; i--)
            {
                var old = moved[i];
                try { Directory.Move(Path.Combine(backup, Path.GetFileName(old)), old); }
                catch (IOException error) { rollback = error; }
                catch (UnauthorizedAccessException error) { rollback = error; }
            }
            // Leave the backup in place when rollback is partial.
            if (rollback != null)
            {
                throw new IOException("安装中断，旧插件保存在 " + backup + "。请保留该目录。", rollback);
            }
            // Only an empty backup is deleted; a failed in-place replacement can leave files in
            // it, and the folder then stays. A null backup makes Exists false.
            try { if (Directory.Exists(backup)) { Directory.Delete(backup, false); } }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
        finally
        {
            // The stage remains after an in-place update or any failure. It is deleted only after
            // ValidateDeletion passes, and delete errors are ignored.
            if (Directory.Exists(stage))
            {
                try { ValidateDeletion(stage, plugins); Directory.Delete(stage, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        // backup is null when no plug-in folder existed before the install.
        if (backup != null)
        {
            // Prune fully retired payloads before removing their now-empty shell, so normal updates do not accumulate.
            foreach (var old in existing)
            {
                var retiredFolder = Path.Combine(backup, Path.GetFileName(old));
                try { if (Directory.Exists(retiredFolder)) { PruneRetired(retiredFolder, backup); } }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // The shell is deleted only if pruning emptied it; setting backup to null then makes
            // the method return null.
            try { Directory.Delete(backup, false); backup = null; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return backup;
        }
        finally { guard.Dispose(); }
    }

    // Install, update and uninstall are exclusive; a second writer fails to create the lock file, which is removed on close.
    private static FileStream LockInstallation(string plugins)
    {
        try
        {
            return new FileStream(Path.Combine(plugins, ".sj-install.lock"), FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException error)
        {
            // Win32 codes 80 (file exists) and 183 (already exists), or a sharing or lock
            // violation, mean another run holds the lock; other errors propagate.
            int code = error.HResult & 0xffff;
            if (code == 80 || code == 183 || IsSharingError(error))
            {
                throw new IOException("另一项安装或卸载正在进行，请等它结束。", error);
            }
            throw;
        }
    }

    /// <summary>
    /// Moves every plug-in folder into a fresh backup, then deletes the retired trees. The helper
    /// is stopped and its cached copies removed unless another host uses the bridge. It returns
    /// null when Plug-ins is missing, nothing is installed, or cleanup completes, and the backup
    /// path when a delete fails.
    /// </summary>
    internal static string UninstallFrom(string plugins, string profile)
    {
        plugins = Path.GetFullPath(plugins);
        if (!Directory.Exists(plugins))
        {
            return null;
        }
        if ((File.GetAttributes(plugins) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("请先选择实际的 Plug-ins 目录。");
        }
        // Uninstall shares a lock with every install/update.
        var guard = LockInstallation(plugins);
        try
        {
        var existing = ExistingPlugins(plugins);
        if (existing.Count == 0)
        {
            return null;
        }
        foreach (var old in existing)
        {
            ValidateDeletion(old, plugins);
        }

        string backup = CreateBackup(plugins, Guid.NewGuid().ToString("N"));
        var moved = new List<string>();
        // When another host uses the bridge, the helper keeps running and its cached copies are
        // kept.
        bool anotherHost = WindowsHelper.AnotherHostUsesBridge(plugins);
        // A null package is accepted here, and null is then passed as the helper hash.
        string currentHelperHash = package == null ? null : package.WindowsHelperHash;
        // Read the cache hashes before stopping the helper; cache cleanup waits until the retirement move has succeeded.
        var cacheHashes = WindowsHelper.CacheHashes(existing, currentHelperHash).ToArray();
        try
        {
            if (!anotherHost)
            {
                WindowsHelper.StopForUpdate(existing, currentHelperHash, profile);
            }
            foreach (var old in existing)
            {
                Directory.Move(old, Path.Combine(backup, Path.GetFileName(old)));
                moved.Add(old);
            }
            if (!anotherHost)
            {
                foreach (var hash in cacheHashes) { WindowsHelper.RemoveCachedCopy(profile, hash); }
            }
        }
        catch
        {
            // Moves folders back in reverse order and deletes the backup, which is empty again,
            // before rethrowing.
            for (int i = moved.Count - 1; i >= 0; i--)
            {
                Directory.Move(Path.Combine(backup, Path.GetFileName(moved[i])), moved[i]);
            }
            Directory.Delete(backup, false);
            throw;
        }

        try
        {
            foreach (var old in moved)
            {
                var retired = Path.Combine(backup, Path.GetFileName(old));
                // Each retired tree is checked again against backup before the recursive delete.
                ValidateDeletion(retired, backup);
                Directory.Delete(retired, true);
            }
            Directory.Delete(backup, false);
            return null;
        }
        catch (IOException)
        {
            // A partial delete leaves the backup in place, and its path is returned so the user
            // can deal with it.
            return backup;
        }
        catch (UnauthorizedAccessException)
        {
            return backup;
        }
        }
        finally { guard.Dispose(); }
    }

}
