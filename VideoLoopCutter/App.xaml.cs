/*
 * Shows the splash window while the main window is built, then shows the main window, which
 * initialises the licence itself once it has loaded.
 */
using System.Windows;

namespace VideoLoopCutter;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var splash = new SplashWindow();
        splash.Show();

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        splash.Close();
    }
}
