/*
 * Tests OnlinePackage against releases made by Release.Build. It covers FetchAsync from a served
 * release, the version floor, FromBytes rejecting metadata and archives that disagree, and Extract
 * into a folder path that ends in a separator.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class PackageTests
{
    [Fact]
    public async Task FetchAsyncTakesTheServedReleaseUnlessTheCallbackDeclines()
    {
        using (Stand.Serve("3.268.34"))
        {
            string seen = null;
            var package = await OnlinePackage.FetchAsync(new Progress<string>(), CancellationToken.None,
                (version, hash, ledger) => { seen = version + " " + hash + " " + ledger; return Task.FromResult(true); });
            Assert.Equal("3.268.34", package.Version);
            Assert.Equal("3.268.34 " + package.ArchiveHash + " " + package.LedgerHash, seen);
            Assert.Null(await OnlinePackage.FetchAsync(new Progress<string>(), CancellationToken.None, (v, h, l) => Task.FromResult(false)));
        }
    }

    [Fact]
    public async Task FetchAsyncRefusesAReleaseBefore3_268_34()
    {
        using (Stand.Serve("3.268.33"))
        {
            var error = await Assert.ThrowsAsync<IOException>(() => OnlinePackage.FetchAsync(new Progress<string>(), CancellationToken.None));
            // Only the start of the message is fixed, so any text after it may vary.
            Assert.StartsWith("线上仍是旧版。", error.Message);
        }
    }

    [Theory]
    [InlineData("schema", "更新接口返回了无效版本信息。")]
    [InlineData("hash", "安装包校验失败，请重新下载。")]
    [InlineData("root", "安装包目录结构无效。")]
    [InlineData("ledger", "插件文件与本次发布的版本不一致。")]
    [InlineData("marker", "插件完整性标记不匹配。")]
    public void FromBytesRefusesAReleaseThatDoesNotMatchItsMetadata(string fault, string message)
    {
        var release = Release.Build("3.268.34");
        var other = Release.Build("3.268.35");
        var metadata = Encoding.UTF8.GetString(release.Latest);
        var archive = release.Archive;
        // Each case breaks one thing in an otherwise valid release, so only the named check should
        // fail.
        switch (fault)
        {
            // The schema number becomes the string "1".
            case "schema": metadata = metadata.Replace("\"schema\":1", "\"schema\":\"1\""); break;
            case "hash": archive = other.Archive; break;
            // The other release's files sit under ZenlarixAI-3.268.35/.
            case "root": metadata = Encoding.UTF8.GetString(other.Latest).Replace("3.268.35", "3.268.34"); archive = other.Archive; break;
            // The integritySha256 value is swapped for a different 64-digit string, so it
            // disagrees with the plugin files.
            case "ledger": metadata = Regex.Replace(metadata, "\"integritySha256\":\"[0-9a-f]{64}\"", "\"integritySha256\":\"" + new string('0', 64) + "\""); break;
            case "marker":
                var plugin = Stand.Folder();
                foreach (var file in Directory.GetFiles(Release.PluginFolder, "*", SearchOption.AllDirectories))
                {
                    // The +1 skips the separator after PluginFolder, so a file at
                    // PluginFolder/a/b.js is copied to plugin/a/b.js.
                    var copy = Path.Combine(plugin, file.Substring(Release.PluginFolder.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(file, copy);
                }
                // Overwriting main.js gives a release built from a plugin whose marker disagrees
                // with its metadata.
                File.WriteAllText(Path.Combine(plugin, "main.js"), "const RELEASE_INTEGRITY='none';\n");
                release = Release.Build("3.268.34", plugin);
                metadata = Encoding.UTF8.GetString(release.Latest); archive = release.Archive;
                break;
        }
        var error = Assert.Throws<IOException>(() => OnlinePackage.FromBytes(Encoding.UTF8.GetBytes(metadata), archive));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void ExtractTakesAFolderThatEndsInASeparator()
    {
        // A trailing separator must still extract main.js directly into the folder.
        var folder = Stand.Folder() + Path.DirectorySeparatorChar;
        Stand.Package("3.268.34").Extract(folder);
        Assert.True(File.Exists(Path.Combine(folder, "main.js")));
    }
}
