/*
 * Runs a small desktop window that shows whether the ShieldVPN Windows service is running, and
 * starts or stops it when the round button is clicked. Program starts Avalonia, App creates
 * MainWindow, and MainWindow builds its controls once. It then keeps them in sync by querying the
 * service through sc.exe every three seconds and once when the window opens. A click reads the
 * current state, shows an amber in-progress message, runs sc.exe stop or start off the UI thread,
 * waits, then re-reads the state. The _busy flag is shared by the click handler and the timer so
 * that a poll cannot overwrite the in-progress message.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Input;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Any exception that escapes the app's lifetime is written in full to shield-error.txt
            // on the user's desktop, replacing any earlier file, and the process then ends without
            // showing anything.
            File.WriteAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "shield-error.txt"), ex.ToString());
        }
    }
    static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}

class App : Application
{
    public override void Initialize() {}
    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window; under any other lifetime no window
        // is created.
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lt)
            lt.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}

class MainWindow : Window
{
    /// <summary>
    /// Service name used in every sc.exe query, start and stop call; it is quoted in the arguments
    /// so that a name with spaces stays one argument.
    /// </summary>
    const string SERVICE = "ShieldVPN";

    static readonly IBrush BG     = new SolidColorBrush(Color.Parse("#0a0a0a"));
    static readonly IBrush CARD   = new SolidColorBrush(Color.Parse("#111111"));
    static readonly IBrush ACCENT = new SolidColorBrush(Color.Parse("#7c3aed"));
    static readonly IBrush ACCENTD= new SolidColorBrush(Color.Parse("#1e1040"));
    static readonly IBrush BORDER = new SolidColorBrush(Color.Parse("#2a2a2a"));
    static readonly IBrush GREEN  = new SolidColorBrush(Color.Parse("#22c55e"));
    static readonly IBrush GRAY   = new SolidColorBrush(Color.Parse("#505050"));
    static readonly IBrush AMBER  = new SolidColorBrush(Color.Parse("#f59e0b"));

    Ellipse _ring;
    TextBlock _icon, _status;
    DispatcherTimer _timer;
    /// <summary>
    /// True from the start of a toggle until its final refresh; it blocks a second click and makes
    /// the timer skip its refresh in the meantime.
    /// </summary>
    bool _busy;

    public MainWindow()
    {
        Title = "Shield";
        Width = 320; Height = 480;
        CanResize = false;
        Background = BG;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Content = BuildUI();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // DispatcherTimer ticks on the UI thread, so each poll waits there for sc.exe query to
        // finish; skipping while busy keeps the Connecting or Disconnecting text visible.
        _timer.Tick += (_,_) => { if (!_busy) UpdateUI(); };
        _timer.Start();

        // The first real status appears once the window opens; until then the status reads
        // Checking...
        Opened += (_,_) => UpdateUI();
    }

    Control BuildUI()
    {
        var title = new TextBlock {
            Text = "Shield", FontSize = 26, FontWeight = FontWeight.Bold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0,40,0,4)
        };
        var sub = new TextBlock {
            Text = "VPN Protection", FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#404040")),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0,0,0,28)
        };

        _ring = new Ellipse { Width=140, Height=140, Fill=CARD, Stroke=BORDER, StrokeThickness=3 };
        _icon = new TextBlock {
            Text="⏻", FontSize=48,
            Foreground=new SolidColorBrush(Color.Parse("#252525")),
            HorizontalAlignment=HorizontalAlignment.Center,
            VerticalAlignment=VerticalAlignment.Center
        };
        var ringGrid = new Grid { Width=140, Height=140, Cursor=new Cursor(StandardCursorType.Hand) };
        ringGrid.Children.Add(_ring);
        ringGrid.Children.Add(_icon);
        // A click anywhere on the 140 by 140 grid, on either the ring or the icon, starts a
        // toggle.
        ringGrid.PointerPressed += async (_,_) => await OnToggle();

        _status = new TextBlock {
            Text="Checking...", FontSize=14, Foreground=GRAY,
            HorizontalAlignment=HorizontalAlignment.Center,
            Margin=new Thickness(0,16,0,24)
        };

        var divider = new Rectangle { Height=1, Fill=new SolidColorBrush(Color.Parse("#181818")), Margin=new Thickness(28,0) };

        var appsLabel = new TextBlock {
            Text="PROTECTED APPS", FontSize=10, FontWeight=FontWeight.Bold,
            Foreground=new SolidColorBrush(Color.Parse("#2e2e2e")),
            HorizontalAlignment=HorizontalAlignment.Center,
            Margin=new Thickness(0,12,0,8)
        };
        var appsWrap = new WrapPanel { HorizontalAlignment=HorizontalAlignment.Center, Margin=new Thickness(4) };
        foreach (var app in new[]{"Telegram","WhatsApp","Instagram","YouTube","Discord"})
        {
            appsWrap.Children.Add(new Border {
                Background=CARD,
                CornerRadius=new CornerRadius(12),
                Padding=new Thickness(12,5),
                Margin=new Thickness(3),
                Child=new TextBlock { Text=app, FontSize=11, Foreground=new SolidColorBrush(Color.Parse("#484848")) }
            });
        }
        var allText = new TextBlock {
            Text="All apps use VPN", FontSize=10,
            Foreground=new SolidColorBrush(Color.Parse("#1e1e1e")),
            HorizontalAlignment=HorizontalAlignment.Center,
            VerticalAlignment=VerticalAlignment.Bottom,
            Margin=new Thickness(0,0,0,16)
        };

        var center = new StackPanel { HorizontalAlignment=HorizontalAlignment.Center };
        center.Children.Add(title);
        center.Children.Add(sub);
        center.Children.Add(new Border { Child=ringGrid, HorizontalAlignment=HorizontalAlignment.Center });
        center.Children.Add(_status);
        center.Children.Add(divider);
        center.Children.Add(appsLabel);
        center.Children.Add(appsWrap);

        // The stacked content and the footer text share one grid cell, and the footer's bottom
        // alignment places it at the lower edge of that cell.
        var grid = new Grid();
        grid.Children.Add(center);
        grid.Children.Add(allText);
        return grid;
    }

    async Task OnToggle()
    {
        // A click while a toggle is still running is ignored.
        if (_busy) return;
        _busy = true;
        // The direction comes from the state read now: a running service is stopped, and anything
        // else is started, including a failed query.
        bool on = IsConnected();
        SetStatus(on ? "Disconnecting..." : "Connecting...", AMBER);
        await Task.Run(() =>
        {
            Run("sc.exe", on ? $"stop \"{SERVICE}\"" : $"start \"{SERVICE}\"");
            // Fixed pause of 2 s after stop and 4 s after start, giving the service time to change
            // state before UpdateUI queries it.
            System.Threading.Thread.Sleep(on ? 2000 : 4000);
        });
        // The refresh replaces the amber text; _busy is cleared only after it, so a timer tick
        // arriving before this point still skips.
        UpdateUI();
        _busy = false;
    }

    static bool IsConnected()
    {
        // Connected means only that the query output contains RUNNING; if sc.exe cannot be
        // started, the exception is caught and the state reads as disconnected.
        try { return Run("sc.exe", $"query \"{SERVICE}\"").Contains("RUNNING"); }
        catch { return false; }
    }

    void UpdateUI()
    {
        bool on = IsConnected();
        // The state is read on the calling thread, and only the control updates are posted to the
        // UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            _ring.Fill   = on ? ACCENTD : CARD;
            _ring.Stroke = on ? ACCENT : BORDER;
            _icon.Foreground = on ? new SolidColorBrush(Color.Parse("#9f67ff")) : new SolidColorBrush(Color.Parse("#252525"));
            _status.Text = on ? "Connected" : "Disconnected";
            _status.Foreground = on ? GREEN : GRAY;
        });
    }

    void SetStatus(string text, IBrush color)
    {
        Dispatcher.UIThread.Post(() => { _status.Text = text; _status.Foreground = color; });
    }

    /// <summary>
    /// Output is read to the end before waiting, so the child cannot stall on a full pipe. The
    /// result of the 8 s wait is ignored and whatever was read is returned. Standard error is not
    /// redirected, so error text written there is not part of the result.
    /// </summary>
    static string Run(string exe, string args)
    {
        using var p = new Process { StartInfo = new ProcessStartInfo(exe, args)
            { CreateNoWindow=true, UseShellExecute=false, RedirectStandardOutput=true } };
        p.Start();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(8000);
        return output;
    }
}
