/*
 * Tests drive the main window headlessly: each test points SC_SERVICES at its own temp directory,
 * opens the window, runs the UI dispatcher until the status text settles, then checks the text and
 * the ShieldVPN state file there. The static constructor puts the stubs folder first on PATH once,
 * so the sc.exe found there is used. The last test instead runs the app as a separate process
 * without DISPLAY and reads the crash log it writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ShieldTests))]

public class ShieldTests
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh, empty services
    /// directory.
    /// </summary>
    readonly string _services = Directory.CreateTempSubdirectory().FullName;
    string StateFile => System.IO.Path.Combine(_services, "ShieldVPN");

    // The program finds sc.exe on PATH: the stand-in in stubs/ keeps each test's services in _services.
    static ShieldTests() => Environment.SetEnvironmentVariable("PATH", FindStubs() + ":" + Environment.GetEnvironmentVariable("PATH"));
    public ShieldTests() => Environment.SetEnvironmentVariable("SC_SERVICES", _services);

    static string FindStubs()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(System.IO.Path.Combine(dir, "stubs", "sc.exe"))) dir = System.IO.Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return System.IO.Path.Combine(dir, "stubs");
    }

    static (Window window, TextBlock status) Open()
    {
        var window = new MainWindow();
        // The status block is found by its initial text before Show; Single throws unless exactly
        // one matches.
        var status = window.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == "Checking...");
        window.Show();
        return (window, status);
    }

    static void Pump(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Runs queued jobs at least once, then polls every 20 ms for up to 10 seconds; a timeout
        // does not fail here, so the asserts that follow do.
        do { Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); } while (!done() && DateTime.UtcNow < deadline);
    }

    static void ClickRing(Window window)
    {
        var ring = window.GetLogicalDescendants().OfType<Ellipse>().Single();
        // MouseDown expects window coordinates, so the point (70, 70) in the ellipse's own space
        // is translated first.
        var middle = ring.TranslatePoint(new Point(70, 70), window)!.Value;
        window.MouseDown(middle, MouseButton.Left);
        window.MouseUp(middle, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaTheory]
    [InlineData("STOPPED", "Disconnected")]
    [InlineData("RUNNING", "Connected")]
    public void OpeningShowsTheServiceState(string state, string shown)
    {
        // Written before opening so the first check reads it.
        File.WriteAllText(StateFile, state);
        var (_, status) = Open();
        Pump(() => status.Text != "Checking...");
        Assert.Equal(shown, status.Text);
    }

    [AvaloniaFact]
    public void ClickOnRingStartsAndStopsTheService()
    {
        var (window, status) = Open();
        Pump(() => status.Text == "Disconnected");
        ClickRing(window);
        // The click handler ran inside RunJobs, so the transitional text is already shown.
        Assert.Equal("Connecting...", status.Text);
        Pump(() => status.Text == "Connected");
        Assert.Equal("Connected", status.Text);
        Assert.Equal("RUNNING", File.ReadAllText(StateFile).Trim());
        ClickRing(window);
        Assert.Equal("Disconnecting...", status.Text);
        Pump(() => status.Text == "Disconnected");
        Assert.Equal("Disconnected", status.Text);
        Assert.Equal("STOPPED", File.ReadAllText(StateFile).Trim());
    }

    [AvaloniaFact]
    public void ClickDuringToggleDoesNothing()
    {
        var (window, status) = Open();
        Pump(() => status.Text == "Disconnected");
        ClickRing(window);
        // Once the state file exists, the first start is underway; the second click must then be
        // ignored, leaving RUNNING.
        Pump(() => File.Exists(StateFile));
        ClickRing(window);
        Pump(() => status.Text == "Connected");
        Assert.Equal("Connected", status.Text);
        Assert.Equal("RUNNING", File.ReadAllText(StateFile).Trim());
    }

    [AvaloniaFact]
    public void MissingScExeShowsDisconnected()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is process-wide, so it points at the empty services folder and is restored in
        // finally.
        Environment.SetEnvironmentVariable("PATH", _services);
        try
        {
            var (_, status) = Open();
            Pump(() => status.Text != "Checking...");
            Assert.Equal("Disconnected", status.Text);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void StartWithoutDisplayWritesCrashLogToDesktop()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(System.IO.Path.Combine(home, "Desktop"));
        var psi = new ProcessStartInfo("dotnet", $"\"{typeof(App).Assembly.Location}\"") { UseShellExecute = false };
        // Without DISPLAY the X11 startup fails; HOME is redirected so the log lands in the temp
        // Desktop.
        psi.Environment.Remove("DISPLAY");
        psi.Environment["HOME"] = home;
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(60000));
        Assert.Contains("XOpenDisplay failed", File.ReadAllText(System.IO.Path.Combine(home, "Desktop", "shield-error.txt")));
    }
}
