using System;
using System.Windows;
using System.Windows.Input;
using Velopack;

namespace Commerce.Desktop;

/// <summary>
/// The start: the main window with the splash animation, and the updater behind it.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Runs Velopack's install and update hooks; on a normal start it returns at once.
        VelopackApp.Build().Run();
        var profile = TenantProfile.Load();
        var app = new Application();
        var splash = new SplashAnimation();
        var window = new Window
        {
            Title = "Bestellportal",
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = splash,
        };
        var updater = new Updater(profile);
        updater.Ready += async version =>
        {
            var answer = MessageBox.Show(window, $"Version {version} ist bereit. Jetzt neu starten und aktualisieren?",
                "Bestellportal", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            await splash.FadeOutAsync();
            // Returns only when the restart failed; the splash is then shown again.
            updater.ApplyAndRestart();
            splash.ResetOpacity();
        };
        window.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.F5) await updater.CheckAsync();
        };
        // Started once the window is up, since a pending update is announced at once.
        window.ContentRendered += (_, _) => updater.Start();
        app.Run(window);
    }
}
