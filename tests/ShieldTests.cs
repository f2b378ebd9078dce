using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ShieldTests))]

public class ShieldTests
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [Fact]
    public void StartWithoutDisplayWritesCrashLogToDesktop()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        var psi = new ProcessStartInfo("dotnet", $"\"{typeof(App).Assembly.Location}\"") { UseShellExecute = false };
        psi.Environment.Remove("DISPLAY");
        psi.Environment["HOME"] = home;
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(60000));
        Assert.Contains("XOpenDisplay failed", File.ReadAllText(Path.Combine(home, "Desktop", "shield-error.txt")));
    }
}
