/*
 * Describes an available update as read from JSON. JsonPropertyName maps camelCase keys such as
 * "installerUrl" to these properties. A key missing from the JSON keeps the initializer value, so
 * strings stay empty, PublishedAt stays null and Mandatory stays false.
 */
using System;
using System.Text.Json.Serialization;

namespace HL7MllpTool.Models
{
    /// <summary>
    /// Update-Beschreibung mit Version, Installer-URL und SHA-256-Prüfsumme.
    /// </summary>
    public sealed class UpdateManifest
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("installerUrl")]
        public string InstallerUrl { get; set; } = string.Empty;

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;

        [JsonPropertyName("releaseNotes")]
        public string ReleaseNotes { get; set; } = string.Empty;

        [JsonPropertyName("publishedAt")]
        public DateTimeOffset? PublishedAt { get; set; }

        [JsonPropertyName("mandatory")]
        public bool Mandatory { get; set; }
    }
}
