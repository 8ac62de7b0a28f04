/*
 * Loads the app's markup, then, under a classic desktop lifetime, opens the main window bound to a
 * view model over Program.Host, starts that model, and disposes it when shutdown is requested.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using OvrPager.Desktop.ViewModels;
using OvrPager.Desktop.Views;

namespace OvrPager.Desktop;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainViewModel(Program.Host);
            desktop.MainWindow = new MainWindow { DataContext = vm };
            // The view model is disposed only through this handler, so it is cleaned up only when
            // shutdown is requested.
            desktop.ShutdownRequested += (_, _) => vm.Dispose();
            vm.InitializeAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
