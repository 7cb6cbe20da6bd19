using HappyTyping.Models;
using HappyTyping.Services;
using Xunit;

namespace HappyTyping.Tests
{
    /// <summary>
    /// ApplicationData follows XDG_CONFIG_HOME on Linux; each test points it at a temporary folder.
    /// </summary>
    public class LicenseStorageServiceTests : IDisposable
    {
        private readonly string? _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// Each test gets a new folder, because xUnit builds one instance per test, so tests never
        /// share a licence file.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("happytyping-").FullName;

        public LicenseStorageServiceTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
            // The recursive delete also removes the HappyTyping folder the service created inside
            // it.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void SavedLicenseLoadsBack()
        {
            new LicenseStorageService().Save(new LicenseInfo { LicenseKey = "KEY-1", DeviceId = "device-1" });

            var loaded = new LicenseStorageService().Load();

            Assert.Equal("KEY-1", loaded.LicenseKey);
            Assert.Equal("device-1", loaded.DeviceId);
            // This checks the file landed where ApplicationData points, not only that it loads
            // back.
            Assert.True(File.Exists(Path.Combine(_folder, "HappyTyping", "license.json")));
        }

        [Fact]
        public void InvalidFileLoadsAsNullAndIsDeleted()
        {
            var path = Path.Combine(_folder, "HappyTyping", "license.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The JSON is deliberately malformed. Load must return null and remove the file rather
            // than throw.
            File.WriteAllText(path, "{ not json");

            Assert.Null(new LicenseStorageService().Load());
            Assert.False(File.Exists(path));
        }
    }
}
