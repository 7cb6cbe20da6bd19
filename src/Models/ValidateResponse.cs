namespace HappyTyping.Models
{
    /// <summary>
    /// Reply to a validation. Valid is false when the server refuses the licence.
    /// </summary>
    public class ValidateResponse
    {
        public bool Valid { get; set; }
        public string Message { get; set; } = "";
    }
}
