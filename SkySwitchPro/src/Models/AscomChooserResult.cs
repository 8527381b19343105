namespace SkySwitchPro.Models
{
    /// <summary>
    /// The driver picked in the ASCOM chooser.
    /// </summary>
    public sealed class AscomChooserResult
    {
        public bool Success { get; init; }
        public string? ProgId { get; init; }
        public string? ErrorMessage { get; init; }
    }
}
