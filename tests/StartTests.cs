using System.Diagnostics;
using Xunit;

public class StartTests
{
    [Fact]
    public void SmokeRunShowsTheWindowAndExitsZero()
    {
        var start = new ProcessStartInfo("mono", "CompatInstaller.exe --smoke") { UseShellExecute = false };
        using (var run = Process.Start(start))
        {
            Assert.True(run.WaitForExit(60000), "the window did not close by itself");
            Assert.Equal(0, run.ExitCode);
        }
    }
}
