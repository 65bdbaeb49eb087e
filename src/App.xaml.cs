/*
 * Starts the WPF app: if SelfUpdater.TryApplyStaged returns true for the startup arguments, the
 * app shuts down; otherwise it runs the post-update cleanup and then shows the main window.
 */
using System.Windows;
using BraleVo.Services;

namespace BraleVo
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            if (SelfUpdater.TryApplyStaged(e.Args))
            {
                Shutdown();
                // Shutdown does not end this method, so without this return the main window would
                // still be created and shown.
                return;
            }

            SelfUpdater.CleanupAfterUpdate();

            base.OnStartup(e);
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
