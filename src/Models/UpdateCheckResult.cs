namespace HL7MllpTool.Models
{
    /// <summary>
    /// Ergebnis der Suche nach einer neuen Tool-Version.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        /// <summary>
        /// Init-only, so a result cannot change after it is built.
        /// </summary>
        public bool UpdateAvailable { get; init; }

        public string CurrentVersion { get; init; } = string.Empty;

        public string Message { get; init; } = string.Empty;

        /// <summary>
        /// Null when no manifest was obtained.
        /// </summary>
        public UpdateManifest? Manifest { get; init; }
    }
}
