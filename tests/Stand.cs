using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// CompatBackend.package and https_proxy are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Temporary folders and the stand-in update server for the tests.</summary>
static class Stand
{
    public static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "installer-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A build of the stand-in Photoshop.exe, in the test output's hosts/NAME folder.</summary>
    public static string Host(string name)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hosts", name);
    }

    /// <summary>A new folder holding a copy of the stand-in Photoshop 23.3.</summary>
    public static string Photoshop()
    {
        var folder = Folder();
        File.Copy(Path.Combine(Host("ps-23.3"), "Photoshop.exe"), Path.Combine(folder, "Photoshop.exe"));
        return folder;
    }

    /// <summary>Serves the release and points https_proxy, which HttpClient reads, at the server.</summary>
    public static UpdateServer Serve(string version)
    {
        var server = new UpdateServer(Release.Build(version), new X509Certificate2(Environment.GetEnvironmentVariable("STUB_CERT"), ""));
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + server.Port);
        return server;
    }

    public static OnlinePackage Package(string version)
    {
        var release = Release.Build(version);
        return OnlinePackage.FromBytes(release.Latest, release.Archive);
    }
}
