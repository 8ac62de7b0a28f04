/*
 * The desktop program's start. The first copy owns the relay connection: it creates the engine,
 * serves the single-instance pipe and hands every ovrpager: link it receives to the engine on the
 * UI thread. A later copy started with a link forwards it to the first and exits; one started
 * without a link opens as a companion with no engine.
 */
using Avalonia;
using Avalonia.Threading;
using OvrPager.Client;
using OvrPager.Core;
using OvrPager.Desktop.Services;
using OvrPager.Engine;

namespace OvrPager.Desktop;

public static class Program
{
    public static EngineHost Host { get; private set; } = new(null);

    /// <summary>True when no identity existed before this launch.</summary>
    public static bool IsFirstRun { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        string? link = args.FirstOrDefault(a => a.StartsWith("ovrpager:", StringComparison.OrdinalIgnoreCase));
        using var instance = SingleInstance.Acquire();
        if (instance.IsPrimary)
        {
            IsFirstRun = !File.Exists(Identity.DefaultPath);
            Host = new EngineHost(new OvrPagerEngine(), link);
            instance.StartServer(message => Dispatcher.UIThread.Post(() => Host.AddOrForwardLink(message)), CancellationToken.None);
        }
        else if (link != null)
        {
            return SingleInstance.TryForwardToPrimary(link) ? 0 : 1;
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
