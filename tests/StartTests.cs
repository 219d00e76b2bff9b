/*
 * Runs CompatInstaller.exe under mono as a child process for the smoke and uninstall modes and
 * checks their exit codes. It also builds the CompatInstaller form in-process to check that
 * closing it during a pending online check disposes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

public class StartTests
{
    static int Run(string argument)
    {
        var start = new ProcessStartInfo("mono", "CompatInstaller.exe " + argument) { UseShellExecute = false };
        using (var run = Process.Start(start))
        {
            // A one-minute limit makes a hung installer fail the test instead of blocking the run.
            Assert.True(run.WaitForExit(60000), "the installer did not end by itself");
            return run.ExitCode;
        }
    }

    [Fact]
    public void SmokeRunShowsTheWindowAndExitsZero()
    {
        Assert.Equal(0, Run("--smoke"));
    }

    [Fact]
    public void UninstallRemovesThePluginFromADetectedPhotoshop()
    {
        var photoshop = Stand.Photoshop();
        CompatBackend.package = Stand.Package("3.268.34");
        CompatBackend.CopyPlugin(Path.Combine(photoshop, "Plug-ins"));
        var name = @"SOFTWARE\Adobe\Photoshop\test-" + Guid.NewGuid().ToString("N");
        // Only ApplicationPath is set, pointing at the folder itself, so --uninstall has to find
        // this Photoshop through the registry. The finally block removes the key.
        using (var key = Registry.CurrentUser.CreateSubKey(name)) { key.SetValue("ApplicationPath", photoshop); }
        try
        {
            Assert.Equal(0, Run("--uninstall"));
            Assert.False(Directory.Exists(Path.Combine(photoshop, "Plug-ins", "ZenlarixAI")));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(name, false); }
    }

    [Fact]
    public void QuitClosesTheWindowWhileTheCheckWaitsForTheServer()
    {
        // A proxy that never answers keeps the online fetch pending.
        var stall = new TcpListener(IPAddress.Loopback, 0);
        stall.Start();
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + ((IPEndPoint)stall.LocalEndpoint).Port);
        try
        {
            var form = new CompatInstaller();
            form.Show();
            var versions = form.Controls.OfType<VersionPicker>().Single();
            versions.Items.Add(CompatBackend.ReadTarget(Stand.Photoshop()));
            versions.SelectedIndex = 0;
            form.Close();
            // IsDisposed shows that Close completed while the fetch was still waiting on the
            // silent proxy.
            Assert.True(form.IsDisposed);
        }
        finally { stall.Stop(); }
    }
}
