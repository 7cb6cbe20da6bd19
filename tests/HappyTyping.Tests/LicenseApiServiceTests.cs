using HappyTyping.Services;
using Xunit;

namespace HappyTyping.Tests
{
    /// <summary>
    /// Every test that sets LICENSE_API_URL is in this class, so none of them runs in parallel
    /// with another.
    /// </summary>
    public class LicenseApiServiceTests : IClassFixture<LicenseServerFixture>, IDisposable
    {
        private readonly LicenseServerFixture _server;
        /// <summary>
        /// This is read when each test's instance is built, before the test changes the variable.
        /// Dispose restores it, including to null.
        /// </summary>
        private readonly string? _oldUrl = Environment.GetEnvironmentVariable("LICENSE_API_URL");

        public LicenseApiServiceTests(LicenseServerFixture server)
        {
            _server = server;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LICENSE_API_URL", _oldUrl);
        }

        [Fact]
        public async Task ActivationIsRefusedWithTheServersMessage()
        {
            // The service is pointed at the fixture's local server through this variable.
            Environment.SetEnvironmentVariable("LICENSE_API_URL", _server.BaseUrl);

            var response = await new LicenseApiService().ActivateAsync("ANY-KEY", "device-1", "pc-1");

            Assert.NotNull(response);
            Assert.False(response.Success);
            // The local server refuses every key with exactly this message.
            Assert.Equal("This licence key was refused.", response.Message);
        }

        [Fact]
        public async Task ValidationIsRefused()
        {
            Environment.SetEnvironmentVariable("LICENSE_API_URL", _server.BaseUrl);

            var response = await new LicenseApiService().ValidateAsync("ANY-KEY", "device-1");

            Assert.NotNull(response);
            Assert.False(response.Valid);
        }

        [Fact]
        public async Task UnreachableServerGivesNull()
        {
            // Nothing listens on this port, so the connection fails and ActivateAsync gives null
            // instead of throwing.
            Environment.SetEnvironmentVariable("LICENSE_API_URL",
                $"http://127.0.0.1:{LicenseServerFixture.FreePort()}/api/license");

            Assert.Null(await new LicenseApiService().ActivateAsync("ANY-KEY", "device-1", "pc-1"));
        }
    }
}
