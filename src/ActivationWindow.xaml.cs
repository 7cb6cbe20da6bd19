using HappyTyping.Models;
using HappyTyping.Services;
using Microsoft.Win32;
using System.Windows;

namespace HappyTyping
{
    public partial class ActivationWindow : Window
    {
        private readonly LicenseApiService _licenseApi = new LicenseApiService();

        public ActivationWindow()
        {
            InitializeComponent();
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            var key = KeyBox.Text.Trim();
            var deviceId = GetDeviceId();

            // The button stays disabled while the request is pending, so a second click cannot
            // start a second activation.
            ActivateButton.IsEnabled = false;
            var response = await _licenseApi.ActivateAsync(key, deviceId, Environment.MachineName);
            ActivateButton.IsEnabled = true;

            // Null means the server could not be reached. A refusal comes back as a response
            // carrying the server's own message.
            if (response == null)
            {
                StatusText.Text = "The licence server could not be reached.";
                return;
            }

            if (!response.Success)
            {
                StatusText.Text = response.Message;
                return;
            }

            // The licence is stored only after the server accepts it. DialogResult true then
            // closes the dialog.
            new LicenseStorageService().Save(new LicenseInfo { LicenseKey = key, DeviceId = deviceId });
            DialogResult = true;
        }

        // Windows' MachineGuid: a stable id of this computer.
        private static string GetDeviceId()
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptography?.GetValue("MachineGuid") as string ?? "";
        }
    }
}
