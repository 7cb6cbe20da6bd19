using HappyTyping.Services;
using System.Windows;

namespace HappyTyping
{
    public partial class App : Application
    {
        /// <summary>
        /// The main window opens only behind a licence: a stored one that the licence server finds
        /// valid, or one activated in the activation window.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // No window may end the program before the main window opens.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var license = new LicenseStorageService().Load();
            if (license != null)
            {
                var response = await new LicenseApiService().ValidateAsync(license.LicenseKey, license.DeviceId);
                if (response?.Valid == true)
                {
                    ShowMainWindow();
                    return;
                }
            }

            if (new ActivationWindow().ShowDialog() == true)
                ShowMainWindow();
            else
                Shutdown();
        }

        private void ShowMainWindow()
        {
            MainWindow = new MainWindow();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
    }
}
