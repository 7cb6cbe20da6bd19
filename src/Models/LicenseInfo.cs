namespace HappyTyping.Models
{
    /// <summary>
    /// Saved after a successful activation: the key and this computer's id.
    /// </summary>
    public class LicenseInfo
    {
        public string LicenseKey { get; set; } = "";
        public string DeviceId { get; set; } = "";
    }
}
