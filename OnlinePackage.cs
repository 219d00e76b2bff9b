/*
 * Downloads, checks and unpacks a plugin release. FetchAsync reads a small JSON metadata document,
 * either fetched online or embedded in the assembly, and picks the newer or matching release. It
 * then takes the zip archive from the embedded resource or downloads it, and passes both to
 * FromBytes. FromBytes checks the archive hash, every entry path and every size, and loads the
 * files into memory. VerifyContents then checks them against the manifest and the integrity
 * ledger. VerifyContents is also reused by VerifyInstalled to recheck files already on disk, and
 * Extract writes a verified package into a folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class OnlinePackage {
    /// <summary>
    /// Holds latest.json and one folder per version, each containing the versioned manual zip.
    /// </summary>
    private const string BaseUrl = "https://plugin-host.example/plugin-updates/v3/";
    internal readonly string Version;
    internal readonly string ArchiveHash;
    internal readonly Version MinimumHost;
    /// <summary>
    /// Keys are archive paths relative to the versioned root, always with '/' separators. The
    /// dictionary is case-insensitive, so lookups ignore case.
    /// </summary>
    private readonly Dictionary<string, byte[]> files;
    /// <summary>
    /// Backslashes are turned into '/' so Windows-style paths still find their entries.
    /// </summary>
    internal bool Includes(string relativePath) {
        return files.ContainsKey(relativePath.Replace('\\', '/'));
    }
    /// <summary>
    /// Throws KeyNotFoundException if the entry is absent; FromBytes already required this entry
    /// before building an instance.
    /// </summary>
    internal string LedgerHash { get { return Digest(files["release-integrity.json"]); } }
    internal string WindowsHelperHash { get { return Digest(files["helper/ZenlarixNetworkHelper.exe"]); } }
    private OnlinePackage(string version, string hash, Version minimum, Dictionary<string, byte[]> entries) {
        Version = version;
        ArchiveHash = hash;
        MinimumHost = minimum;
        files = entries;
    }
    /// <summary>
    /// Gives 64 lowercase hex characters, which is the format the metadata hash checks expect.
    /// </summary>
    internal static string Digest(byte[] data) {
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// No BOM, and invalid bytes throw instead of becoming replacement characters, so a corrupt
    /// JSON or main.js fails loudly.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private static Dictionary<string, object> Json(byte[] data) {
        var serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
        return serializer.Deserialize<Dictionary<string, object>>(Utf8.GetString(data));
    }
    /// <summary>
    /// Returns null when obj is null, the key is missing, or the value is not a string.
    /// </summary>
    private static string Text(Dictionary<string, object> obj, string key) {
        object value;
        return obj != null && obj.TryGetValue(key, out value) ? value as string : null;
    }
    /// <summary>
    /// Returns null if shouldDownload declines. That callback receives the version, the archive
    /// hash and the expected ledger digest, which may be null.
    /// </summary>
    internal static async Task<OnlinePackage> FetchAsync(IProgress<string> report, CancellationToken cancel, Func<string, string, string, Task<bool>> shouldDownload = null) {
        // Adds TLS 1.2 to the protocols already enabled rather than replacing them.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Assembly assembly = typeof(OnlinePackage).Assembly;
        byte[] bundledMetadata = null;
        using (var s = assembly.GetManifestResourceStream("release.json")) {
            if (s != null) {
                using (var m = new MemoryStream()) { s.CopyTo(m); bundledMetadata = m.ToArray(); }
            }
        }
        using (var client = new HttpClient()) {
            byte[] metadata;
            client.Timeout = TimeSpan.FromSeconds(75);
            report.Report("正在检查最新版本…");
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                // With an embedded fallback available, the online check gets only 6 seconds before
                // the code settles for the bundled data.
                if (bundledMetadata != null) timeout.CancelAfter(TimeSpan.FromSeconds(6));
                try {
                    // The tick query string defeats caches, and the 4096-byte cap matches
                    // ParseMetadata's limit.
                    metadata = await Download(client, BaseUrl + "latest.json?t=" + DateTime.UtcNow.Ticks, 4096, timeout.Token, null);
                }
                catch (Exception error) {
                    // A caller cancellation is rethrown. Only the 6-second timeout or a network/IO
                    // failure falls back to the embedded metadata.
                    if (bundledMetadata == null || cancel.IsCancellationRequested ||
                        !(error is HttpRequestException || error is OperationCanceledException || error is IOException)) throw;
                    metadata = bundledMetadata;
                }
            }
            metadata = ReadReleaseMetadata(metadata, bundledMetadata, out string version, out string hash);
            byte[] selectedMetadata = metadata;
            string selectedVersion = version, selectedHash = hash;
            bool useBundle = false;
            if (bundledMetadata != null) {
                ParseMetadata(bundledMetadata, out string localVersion, out string localHash);
                // The embedded copy wins when it is newer or carries the same archive hash, which
                // avoids a download. For example, embedded 3.270.0 beats online 3.269.5. A
                // two-part version like "3.268" has build -1, so it is lower than "3.268.0".
                if (new Version(localVersion) > new Version(selectedVersion) || localHash == selectedHash) {
                    selectedMetadata = bundledMetadata; selectedVersion = localVersion; selectedHash = localHash; useBundle = true;
                }
            }
            // Any selected version below this floor is refused, whether it came from online or
            // embedded metadata.
            if (new Version(selectedVersion) < new Version("3.268.34")) throw new IOException("线上仍是旧版。请使用本次分发的完整 Windows 安装程序。");
            cancel.ThrowIfCancellationRequested();
            if (shouldDownload != null && !await shouldDownload(selectedVersion, selectedHash, ExpectedLedger(selectedMetadata))) return null;
            report.Report("正在下载瞬境AI " + selectedVersion + "…");
            byte[] archive;
            if (useBundle) using (var s = assembly.GetManifestResourceStream("release.zip"))
                using (var m = new MemoryStream()) { s.CopyTo(m); archive = m.ToArray(); }
            else
                archive = await DownloadArchive(client, BaseUrl + selectedVersion + "/ZenlarixAI-" + selectedVersion + "-manual.zip", 33554432, cancel, report);
            report.Report("正在校验最新插件…");
            cancel.ThrowIfCancellationRequested();
            // Decompression and hashing run on the thread pool to keep them off the caller's
            // context.
            return await Task.Run(() => FromBytes(selectedMetadata, archive), cancel);
        }
    }
    /// <summary>
    /// Validates the online metadata, including its optional ledger digest. If the bundled copy
    /// exists and differs, parse and validation failures of the listed types switch to the bundled
    /// copy.
    /// </summary>
    private static byte[] ReadReleaseMetadata(byte[] metadata, byte[] bundled, out string version, out string hash) {
        try { ParseMetadata(metadata, out version, out hash); ExpectedLedger(metadata); return metadata; }
        catch (Exception error)
        {
            // metadata == bundled is a reference check, so a bundled copy that is already failing
            // is rethrown instead of retried.
            if (bundled == null || metadata == bundled || !(error is IOException || error is ArgumentException || error is InvalidOperationException)) throw;
        }
        ParseMetadata(bundled, out version, out hash); ExpectedLedger(bundled); return bundled;
    }
    /// <summary>
    /// Walks the InnerException chain, because HttpClient wraps socket and WebException failures.
    /// EndOfStreamException is the one Download throws for a short body.
    /// </summary>
    private static bool InterruptedDownload(Exception error) {
        for (; error != null; error = error.InnerException) {
            if (error is EndOfStreamException) return true;
            var web = error as WebException;
            if (web != null && (web.Status == WebExceptionStatus.ConnectionClosed ||
                web.Status == WebExceptionStatus.ReceiveFailure || web.Status == WebExceptionStatus.KeepAliveFailure)) return true;
            var socket = error as System.Net.Sockets.SocketException;
            if (socket != null && (socket.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset ||
                socket.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionAborted)) return true;
        }
        return false;
    }
    /// <summary>
    /// Retries exactly once, after 350 ms, and only for a dropped connection when no cancellation
    /// was requested. A second failure propagates.
    /// </summary>
    private static async Task<byte[]> DownloadArchive(HttpClient client, string url, int limit, CancellationToken token, IProgress<string> report) {
        try { return await Download(client, url, limit, token, report); }
        catch (Exception error) {
            if (!InterruptedDownload(error) || token.IsCancellationRequested) throw;
        }
        await Task.Delay(350, token);
        return await Download(client, url, limit, token, report);
    }
    private static async Task<byte[]> Download(HttpClient client, string url, int limit, CancellationToken token, IProgress<string> report) {
        // Each call gets its own 75-second limit, linked to the caller's token.
        using (var request = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            request.CancelAfter(TimeSpan.FromSeconds(75));
            CancellationToken cancel = request.Token;
            // ResponseHeadersRead streams the body, so the size limit is enforced while reading
            // rather than after buffering.
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel)) {
                response.EnsureSuccessStatusCode();
                if (response.RequestMessage.RequestUri.Scheme != "https") throw new IOException("下载地址必须使用 HTTPS。");
                long? length = response.Content.Headers.ContentLength;
                // A missing Content-Length compares false here; the loop below still enforces the
                // limit.
                if (length > limit) throw new IOException("安装资源超出大小限制。");
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var output = new MemoryStream()) {
                    byte[] buffer = new byte[16 * 1024];
                    int read, percent, reported = -1;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0) {
                        if (output.Length + read > limit) throw new IOException("安装资源超出大小限制。");
                        output.Write(buffer, 0, read);
                        // Reports only when the whole percent changes. For example, 5 MiB of 20
                        // MiB gives 5242880*100/20971520 = 25.
                        if (report != null && length > 0 && (percent = (int)(output.Length * 100 / length.Value)) != reported) {
                            report.Report("正在下载最新插件… " + percent + "%"); reported = percent;
                        }
                    }
                    // Skipped when a Content-Encoding is present, because the decoded length then
                    // differs from Content-Length. A short body throws EndOfStreamException so
                    // DownloadArchive retries.
                    if (length.HasValue && response.Content.Headers.ContentEncoding.Count == 0 && output.Length != length.Value) {
                        throw new EndOfStreamException("下载中断，尚未收到完整文件。");
                    }
                    return output.ToArray();
                }
            }
        }
    }
    private static void ParseMetadata(byte[] data, out string version, out string hash) {
        if (data.Length > 4096) throw new IOException("版本信息过大。");
        var obj = Json(data);
        version = Text(obj, "version");
        hash = Text(obj, "manualSha256");
        object schema;
        if (obj == null || !obj.TryGetValue("schema", out schema) || !(schema is int) || (int)schema != 1 ||
            version == null || !Regex.IsMatch(version, @"\A(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})(?:\.(?:0|[1-9][0-9]{0,4}))?\z") ||
            hash == null || !Regex.IsMatch(hash, @"\A[a-f0-9]{64}\z")) {
            throw new IOException("更新接口返回了无效版本信息。");
        }
    }
    /// <summary>
    /// Returns null when the key is absent, which leaves the ledger digest unchecked. A present but
    /// malformed value throws.
    /// </summary>
    private static string ExpectedLedger(byte[] metadata) {
        var obj = Json(metadata);
        if (!obj.ContainsKey("integritySha256")) return null;
        string ledger = Text(obj, "integritySha256");
        if (ledger == null || !Regex.IsMatch(ledger, @"\A[a-f0-9]{64}\z"))
            throw new IOException("版本信息中的插件文件清单校验值无效。");
        return ledger;
    }
    internal static OnlinePackage FromBytes(byte[] metadata, byte[] archive) {
        string version, hash;
        ParseMetadata(metadata, out version, out hash);
        // Metadata is parsed again here, so FromBytes can be called directly with any pair of
        // arrays.
        if (archive.Length > 32 * 1024 * 1024 || Digest(archive) != hash) throw new IOException("安装包校验失败，请重新下载。");
        string root = "ZenlarixAI-" + version + "/";
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        using (var ms = new MemoryStream(archive, false))
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Read)) {
            // Between 1 and 512 entries are accepted.
            if (zip.Entries.Count == 0 || zip.Entries.Count > 512) throw new IOException("安装包条目数量无效。");
            foreach (var entry in zip.Entries) {
                // Every entry must sit under "ZenlarixAI-<version>/". An empty Name marks a folder
                // entry, which is rejected.
                if (!entry.FullName.StartsWith(root, StringComparison.Ordinal) || string.IsNullOrEmpty(entry.Name))
                    throw new IOException("安装包目录结构无效。");
                string relative = entry.FullName.Substring(root.Length);
                // Because the dictionary ignores case, "Main.js" and "main.js" count as
                // duplicates.
                if (!ValidRelative(relative) || entries.ContainsKey(relative)) throw new IOException("安装包包含无效或重复路径。");
                // The high 16 bits hold the Unix mode; file type 0xA000 is a symbolic link.
                if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new IOException("安装包包含链接。");
                // The 64 MiB total uses each entry's declared length. The read loop below then
                // makes the actual bytes match that length exactly, so a false header cannot
                // inflate the data.
                if (entry.Length < 0 || (total += entry.Length) > 64L * 1024 * 1024) throw new IOException("安装包解压大小超出限制。");
                using (var stream = entry.Open())
                using (var output = new MemoryStream()) {
                    byte[] buffer = new byte[16 * 1024];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                        if (output.Length + read > entry.Length) throw new IOException("安装文件大小异常。");
                        output.Write(buffer, 0, read);
                    }
                    if (output.Length != entry.Length) throw new IOException("安装文件不完整。");
                    entries.Add(relative, output.ToArray());
                }
            }
        }
        // The count lets VerifyContents require the ledger to list every extracted file except
        // itself.
        Version minimum = VerifyContents(version, delegate(string name) { return entries[name]; }, entries.Count, ExpectedLedger(metadata));
        return new OnlinePackage(version, hash, minimum, entries);
    }
    /// <summary>
    /// Each segment must start with a letter, digit, '_' or '-', must not end in '.', and must not
    /// be a reserved device name with or without an extension. Empty segments and ".." therefore
    /// fail: "lib/file-bridge.js" passes, while "../x" and "aux.txt" fail.
    /// </summary>
    private static bool ValidRelative(string relative) {
        string[] parts = relative.Split('/');
        return parts.All(delegate(string p) {
            return Regex.IsMatch(p, @"\A[a-z0-9_-][a-z0-9_.@-]*\z", RegexOptions.IgnoreCase) &&
                   !p.EndsWith(".") &&
                   !Regex.IsMatch(p, @"\A(con|prn|aux|nul|com[0-9]|lpt[0-9])(?:\.|$)", RegexOptions.IgnoreCase);
        });
    }
    /// <summary>
    /// read supplies file bytes by relative path. count is null when extra files should not be
    /// rejected.
    /// </summary>
    private static Version VerifyContents(string version, Func<string, byte[]> read, int? count, string expectedLedger) {
        var manifest = Json(read("manifest.json"));
        object hostValue;
        var host = manifest.TryGetValue("host", out hostValue) ? hostValue as Dictionary<string, object> : null;
        Version minimum;
        if (Text(manifest, "id") != "com.zenlarix.ps2023.rebuilt" ||
            Text(manifest, "version") != version || Text(host, "app") != "PS" ||
            !System.Version.TryParse(Text(host, "minVersion"), out minimum)) {
            throw new IOException("安装包与瞬境AI Photoshop 插件不匹配。");
        }
        byte[] ledgerBytes = read("release-integrity.json");
        string ledger = Digest(ledgerBytes);
        // Checked against the ledger digest pinned by the metadata, if there is one.
        if (expectedLedger != null && ledger != expectedLedger) throw new IOException("插件文件与本次发布的版本不一致。");
        string main = Utf8.GetString(read("main.js"));
        const string pattern = "RELEASE_INTEGRITY='";
        string assignment = pattern + ledger + "'";
        // main.js embeds the ledger's own digest, which ties the script to this exact ledger.
        if (!main.Contains(assignment)) throw new IOException("插件完整性标记不匹配。");
        var declared = Json(ledgerBytes);
        // The ledger maps each relative path to its SHA-256 and must exclude itself, hence count -
        // 1.
        if (declared == null || declared.Count >= 512 || (count.HasValue && declared.Count != count.Value - 1)) throw new IOException("插件文件列表不匹配。");
        foreach (string required in new[] { "manifest.json", "main.js", "index.html", "lib/file-bridge.js", "helper/ZenlarixNetworkHelper.exe" })
            if (!declared.ContainsKey(required)) throw new IOException("插件缺少必要文件：" + required);
        foreach (var item in declared) {
            if (!ValidRelative(item.Key) || item.Key.Equals("release-integrity.json", StringComparison.OrdinalIgnoreCase)) throw new IOException("插件文件列表包含无效路径。");
            // The ledger holds main.js's hash before the digest was embedded, so the placeholder
            // is put back before hashing.
            byte[] data = item.Key == "main.js" ? Utf8.GetBytes(main.Replace(assignment, pattern + "REPLACE_RELEASE_INTEGRITY_DIGEST'")) : read(item.Key);
            if (Digest(data) != item.Value as string) throw new IOException("插件文件校验失败：" + item.Key);
        }
        return minimum;
    }
    /// <summary>
    /// Rechecks an installed folder without a file count, so extra files on disk are not rejected
    /// here.
    /// </summary>
    internal static void VerifyInstalled(string root, string version, string expectedLedger) {
        long readBytes = 0;
        VerifyContents(version, delegate(string relative) {
            string path = root;
            foreach (string part in relative.Split('/')) {
                path = Path.Combine(path, part);
                // Every path component is checked, so a junction or symlinked folder anywhere on
                // the way is refused before reading.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("插件目录包含链接。");
            }
            // Sizes add up across all files read, capped at 80 MiB in total.
            readBytes += new FileInfo(path).Length;
            if (readBytes > 80L * 1024 * 1024) throw new IOException("插件文件超出大小限制。");
            return File.ReadAllBytes(path);
        }, null, expectedLedger);
    }
    internal void Extract(string dir) {
        Directory.CreateDirectory(dir);
        // The trailing separator stops "C:\plug" from matching a sibling such as "C:\plugin". One
        // that dir already ends in, as a drive root does, is not doubled.
        string full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Existing files are overwritten; files in dir that the package lacks are left in place.
        // Each file is read back after writing and its digest compared.
        foreach (var item in files) {
            string target = Path.GetFullPath(Path.Combine(dir, item.Key));
            // Paths were already limited by ValidRelative; this also confirms the resolved target
            // stays inside dir.
            if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new IOException("安装路径异常。");
            Directory.CreateDirectory(Path.GetDirectoryName(target)); File.WriteAllBytes(target, item.Value);
            if (Digest(File.ReadAllBytes(target)) != Digest(item.Value)) throw new IOException("写入文件校验失败：" + item.Key);
        }
    }
}
