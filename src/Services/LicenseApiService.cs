/*
 * Sends license activation and validation requests as JSON POSTs under a base URL and turns each
 * reply into a typed response object. ActivateAsync and ValidateAsync only build a payload and a
 * route, then hand both to PostAsync. PostAsync serializes the payload, posts it through the
 * shared HttpClient and deserializes the reply case-insensitively. A non-success status, a blank
 * body or any exception, including a timeout or malformed JSON, gives null, so callers see every
 * failure the same way.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using HappyTyping.Models;

namespace HappyTyping.Services
{
    public class LicenseApiService
    {
        /// <summary>
        /// One client serves both calls. With its 10-second timeout, a stalled server ends in a
        /// caught exception and so a null result.
        /// </summary>
        private readonly HttpClient _httpClient;
        private const string BaseUrl = "https://api.license-server.example/api/license";

        // LICENSE_API_URL, when set, replaces the whole base URL.
        private readonly string _baseUrl = Environment.GetEnvironmentVariable("LICENSE_API_URL") ?? BaseUrl;

        public LicenseApiService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
        }

        public async Task<ActivateResponse?> ActivateAsync(string licenseKey, string deviceId, string computerName)
        {
            // The anonymous type's member names become the JSON property names as written, so the
            // body carries licenseKey, deviceId and computerName exactly as spelled here.
            var payload = new
            {
                licenseKey = licenseKey,
                deviceId = deviceId,
                computerName = computerName
            };

            return await PostAsync<ActivateResponse>($"{_baseUrl}/activate", payload);
        }

        public async Task<ValidateResponse?> ValidateAsync(string licenseKey, string deviceId)
        {
            var payload = new
            {
                licenseKey = licenseKey,
                deviceId = deviceId
            };

            return await PostAsync<ValidateResponse>($"{_baseUrl}/validate", payload);
        }

        private async Task<T?> PostAsync<T>(string url, object payload)
        {
            try
            {
                var json = JsonSerializer.Serialize(payload);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                using var response = await _httpClient.PostAsync(url, content);

                if (!response.IsSuccessStatusCode)
                    return default;

                var responseJson = await response.Content.ReadAsStringAsync();

                if (string.IsNullOrWhiteSpace(responseJson))
                    return default;

                return JsonSerializer.Deserialize<T>(responseJson, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch
            {
                return default;
            }
        }
    }
}
