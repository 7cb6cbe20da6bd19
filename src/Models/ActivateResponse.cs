namespace HappyTyping.Models
{
    /// <summary>
    /// Reply to an activation. Message is shown to the user when Success is false.
    /// </summary>
    public class ActivateResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }
}
