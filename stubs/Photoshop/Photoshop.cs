// Stand-in for Photoshop.exe: a program with nothing of Photoshop in it but the file version and
// product name that the installer reads. `Photoshop.exe --register KEY` records its own folder as
// HKCU SOFTWARE\Adobe\Photoshop\KEY\ApplicationPath, where the installer's detection looks.
using System;
using Microsoft.Win32;

public static class Photoshop
{
    public static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "--register")
        {
            Console.Error.WriteLine("usage: Photoshop.exe --register KEY");
            return 2;
        }
        using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Adobe\Photoshop\" + args[1]))
        {
            key.SetValue("ApplicationPath", AppDomain.CurrentDomain.BaseDirectory);
        }
        return 0;
    }
}
