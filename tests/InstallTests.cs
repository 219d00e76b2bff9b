/*
 * Installs into a fresh folder with CompatBackend.CopyPlugin after setting the static
 * CompatBackend.package. Results are checked through IsInstalledCurrent and the resulting file
 * tree, covering first installs, upgrades, refused downgrades, a held lock and the helper hash
 * cache.
 */
using System.IO;
using System.Linq;
using Xunit;

public class InstallTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder.
    /// </summary>
    readonly string photoshop = Stand.Folder();
    string Plugins { get { return Path.Combine(photoshop, "Plug-ins"); } }

    string Install(string version)
    {
        // CopyPlugin reads the static package, so it is set before every call. The return value is
        // null when nothing was backed up, and otherwise the backup folder.
        CompatBackend.package = Stand.Package(version);
        return CompatBackend.CopyPlugin(Plugins);
    }

    [Fact]
    public void InstallIntoEmptyPlugInsIsCurrent()
    {
        Assert.Null(Install("3.268.34"));
        Assert.True(CompatBackend.IsInstalledCurrent(photoshop, "3.268.34", CompatBackend.package.LedgerHash));
    }

    [Fact]
    public void UpdateRetiresTheOlderPluginAndLeavesNoBackup()
    {
        Install("3.268.34");
        Assert.Null(Install("3.268.35"));
        Assert.True(CompatBackend.IsInstalledCurrent(photoshop, "3.268.35", CompatBackend.package.LedgerHash));
        // Only Plug-ins is left beside it, holding a single entry, so no backup or old copy
        // survives an unchanged update.
        Assert.Equal(new[] { Plugins }, Directory.GetDirectories(photoshop));
        Assert.Single(Directory.GetFileSystemEntries(Plugins));
    }

    [Fact]
    public void UpdateKeepsTheBackupOfAFileTheUserAdded()
    {
        Install("3.268.34");
        File.WriteAllText(Path.Combine(Plugins, "ZenlarixAI", "notes.txt"), "mine");
        var backup = Install("3.268.35");
        // Because notes.txt was added by the user, the update returns a backup path whose
        // ZenlarixAI folder still holds that file.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(backup, "ZenlarixAI", "notes.txt")));
        Assert.True(CompatBackend.IsInstalledCurrent(photoshop, "3.268.35", CompatBackend.package.LedgerHash));
    }

    [Fact]
    public void InstallRefusesANewerInstalledPlugin()
    {
        Install("3.268.35");
        var error = Assert.Throws<IOException>(() => Install("3.268.34"));
        Assert.Equal("已安装的插件更新，请使用同版或更新的安装包。", error.Message);
    }

    [Fact]
    public void InstallOverAVersionedPluginWithoutAPackageAsksForTheDownload()
    {
        Install("3.268.34");
        // With package cleared after a versioned install, CopyPlugin must throw instead of
        // installing.
        CompatBackend.package = null;
        var error = Assert.Throws<IOException>(() => CompatBackend.CopyPlugin(Plugins));
        Assert.Equal("请先下载并校验最新版插件。", error.Message);
    }

    [Fact]
    public void InstallRefusesAHeldLock()
    {
        Directory.CreateDirectory(Plugins);
        // The lock file stays open inside the using block while the install is attempted.
        using (File.Create(Path.Combine(Plugins, ".sj-install.lock")))
        {
            var error = Assert.Throws<IOException>(() => Install("3.268.34"));
            Assert.Equal("另一项安装或卸载正在进行，请等它结束。", error.Message);
        }
    }

    [Fact]
    public void CacheHashesTakesOnlyAHelperThatMatchesTheVerifiedHash()
    {
        Install("3.268.34");
        var installed = new[] { Path.Combine(Plugins, "ZenlarixAI") };
        var helper = CompatBackend.package.WindowsHelperHash;
        Assert.Equal(new[] { helper }, WindowsHelper.CacheHashes(installed, helper).ToArray());
        // A null verified hash makes CacheHashes accept nothing.
        Assert.Empty(WindowsHelper.CacheHashes(installed, null));
    }
}
