/*
 * Exercises CompatBackend's Photoshop discovery. ReadTarget runs on folders prepared by Stand,
 * Detect runs against temporary registry keys under HKEY_CURRENT_USER, and DefaultTarget chooses
 * among hand-made targets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class DetectionTests
{
    [Fact]
    public void ReadTargetTakesTheFolderOfPhotoshopFrom23_3()
    {
        // ReadTarget is given the path of Photoshop.exe, yet the expected Path is the containing
        // folder.
        var target = CompatBackend.ReadTarget(Path.Combine(Stand.Host("ps-23.3"), "Photoshop.exe"));
        Assert.Equal(Stand.Host("ps-23.3"), target.Path);
        Assert.Equal("Photoshop 2022 · 23.3", target.Label);
    }

    [Fact]
    public void ReadTargetRefusesOlderPhotoshopOtherProductsAndEmptyFolders()
    {
        Assert.Null(CompatBackend.ReadTarget(Stand.Host("ps-23.2")));
        Assert.Null(CompatBackend.ReadTarget(Stand.Host("other")));
        Assert.Null(CompatBackend.ReadTarget(Stand.Folder()));
    }

    [Fact]
    public void DetectFindsRegistryEntriesOncePerFolder()
    {
        var first = Stand.Photoshop();
        var second = Stand.Photoshop();
        // A random suffix keeps these keys apart from real entries and from other runs. The
        // finally block deletes both trees even after a failed assert, and false means a missing
        // key raises no error.
        var name = "test-" + Guid.NewGuid().ToString("N");
        var photoshop = @"SOFTWARE\Adobe\Photoshop\" + name;
        var uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name;
        try
        {
            // The first folder is registered only under the Adobe key and the second only under an
            // uninstall entry, so Detect must read both sources. Assert.Single also fails if
            // either folder is reported twice.
            using (var key = Registry.CurrentUser.CreateSubKey(photoshop))
            {
                key.SetValue("ApplicationPath", Path.Combine(first, "Photoshop.exe"));
                key.SetValue("InstallPath", first);
            }
            using (var key = Registry.CurrentUser.CreateSubKey(uninstall))
            {
                key.SetValue("DisplayName", "Adobe Photoshop 2022");
                key.SetValue("InstallLocation", second);
            }
            var found = CompatBackend.Detect();
            Assert.Single(found, t => t.Path == first);
            Assert.Single(found, t => t.Path == second);
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(photoshop, false);
            Registry.CurrentUser.DeleteSubKeyTree(uninstall, false);
        }
    }

    [Fact]
    public void DefaultTargetPicksTheOnlyOneOrTheOnlyRunningOne()
    {
        PhotoshopTarget a = new PhotoshopTarget { Path = "a" }, b = new PhotoshopTarget { Path = "b" };
        // A lone target is returned as is; two idle targets give null; once b is running, b is
        // chosen.
        Assert.Same(a, CompatBackend.DefaultTarget(new List<PhotoshopTarget> { a }));
        Assert.Null(CompatBackend.DefaultTarget(new List<PhotoshopTarget> { a, b }));
        b.IsRunning = true;
        Assert.Same(b, CompatBackend.DefaultTarget(new List<PhotoshopTarget> { a, b }));
    }
}
