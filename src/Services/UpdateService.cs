/*
 * Decides whether a newer build exists and fetches its installer. CheckAsync reads the manifest
 * from the configured address and compares its version with the running assembly's version through
 * TryParseVersion. The caller passes the returned manifest to DownloadAndValidateInstallerAsync.
 * That method streams the installer into the temp folder, compares its SHA-256 with the manifest,
 * and hands the file and the thumbprint list to AuthenticodeVerifier. StartInstaller then opens
 * the returned path. Both network calls share one static HttpClient, and the manifest address and
 * thumbprints are fixed per instance at construction.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services;

/// <summary>
/// Checks an update manifest for a newer version and downloads the installer, verified by
/// SHA-256 and Authenticode signature. The manifest address and the allowed thumbprints are set
/// at build time through the AssemblyMetadata entries UpdateManifestUrl and
/// UpdateCertificateThumbprints.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Shared by all instances and both requests; each request is limited to five minutes.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly string _manifestUrl;
    private readonly IReadOnlyCollection<string> _thumbprints;

    /// <summary>
    /// Reads both values from assembly metadata. The thumbprint string is split on ';' with blanks
    /// dropped and entries trimmed, so "A; ;B" yields two thumbprints and missing metadata yields
    /// none.
    /// </summary>
    public UpdateService()
        : this(GetMetadata("UpdateManifestUrl"), GetMetadata("UpdateCertificateThumbprints").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
    }

    public UpdateService(string? manifestUrl, IEnumerable<string>? thumbprints)
    {
        // A null or blank address becomes empty, which makes IsConfigured false, so CheckAsync
        // returns without any network call.
        _manifestUrl = (manifestUrl ?? string.Empty).Trim();
        // Copied into a list once, so later changes to the caller's sequence are not seen.
        _thumbprints = (thumbprints ?? Enumerable.Empty<string>()).ToList();
    }

    public bool IsConfigured => _manifestUrl.Length > 0;

    /// <summary>
    /// Compares the manifest's version with the running one; a manifest that cannot be fetched or
    /// read throws.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync()
    {
        string currentVersion = GetCurrentVersion();
        if (!IsConfigured)
        {
            return new UpdateCheckResult
            {
                CurrentVersion = currentVersion,
                Message = "Es ist keine Update-Quelle konfiguriert."
            };
        }

        UpdateManifest? manifest;
        try
        {
            // Network, HTTP status and JSON errors all land in the catch below and are rethrown
            // with the cause kept as the inner exception. A body of "null" deserializes to null
            // and is rejected on the next check.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(await HttpClient.GetStringAsync(_manifestUrl).ConfigureAwait(false));
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("Das Update-Manifest konnte nicht geladen werden: " + exception.Message, exception);
        }

        if (manifest == null || !TryParseVersion(manifest.Version, out Version available))
            throw new InvalidOperationException("Das Update-Manifest enthält keine gültige Version.");

        TryParseVersion(currentVersion, out Version installed);
        bool newer = available > installed;
        return new UpdateCheckResult
        {
            UpdateAvailable = newer,
            CurrentVersion = currentVersion,
            Manifest = manifest,
            Message = newer
                ? $"Version {manifest.Version} ist verfügbar (installiert: {currentVersion})."
                : $"Die installierte Version {currentVersion} ist aktuell."
        };
    }

    /// <summary>
    /// Downloads the installer into the temporary folder and returns its path once the checksum
    /// and the signature are verified; a file that fails either check is deleted.
    /// </summary>
    public async Task<string> DownloadAndValidateInstallerAsync(UpdateManifest manifest, IProgress<int>? progress)
    {
        // manifest?. lets a null manifest reach this check instead of throwing on member access. A
        // relative or missing InstallerUrl is rejected before anything is written.
        if (!Uri.TryCreate(manifest?.InstallerUrl, UriKind.Absolute, out Uri? installerUri))
            throw new InvalidOperationException("Das Update-Manifest enthält keine gültige Installer-Adresse.");

        string fileName = Path.GetFileName(installerUri.LocalPath);
        // The file name comes from the last segment of the URL path. A URL ending in '/' gives an
        // empty name, so the fixed fallback name is used and an existing file of that name in the
        // temp folder is overwritten.
        string path = Path.Combine(Path.GetTempPath(), string.IsNullOrWhiteSpace(fileName) ? "HL7MllpTool-Setup.exe" : fileName);

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // chunk by chunk instead of being buffered in memory.
            using (HttpResponseMessage response = await HttpClient.GetAsync(installerUri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                using Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using FileStream target = File.Create(path);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    received += read;
                    // A missing Content-Length makes total null, and the comparison is then false,
                    // so no progress is reported. Example: 40,960 of 81,920 bytes received reports
                    // 50.
                    if (total > 0)
                        progress?.Report((int)(received * 100 / total.Value));
                }
            }

            string actualHash;
            // This runs after the write stream's using block has closed, so the hash covers the
            // complete, flushed file.
            using (FileStream stream = File.OpenRead(path))
                actualHash = Convert.ToHexString(await SHA256.HashDataAsync(stream).ConfigureAwait(false));

            // Convert.ToHexString gives uppercase hex, and the ignore-case comparison also accepts
            // a lowercase manifest value. A null Sha256 never matches, so the download is
            // rejected.
            if (!string.Equals(actualHash, manifest!.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Die SHA-256-Prüfsumme des heruntergeladenen Updates stimmt nicht mit dem Manifest überein.");

            // Runs only after the checksum matches. Any exception it raises goes through the same
            // catch and removes the file.
            AuthenticodeVerifier.VerifyTrustedSignature(path, _thumbprints);
            return path;
        }
        catch
        {
            // Deletes the partial or rejected file before rethrowing the original exception
            // unchanged.
            File.Delete(path);
            throw;
        }
    }

    public static void StartInstaller(string path)
    {
        // UseShellExecute lets the operating system open the file by its path rather than treating
        // it as a bare executable name.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Same rule as MainWindow.GetApplicationVersion: informational version, then assembly
    /// version, then 0.0.0, cut at '+'.
    /// </summary>
    private static string GetCurrentVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // A null informational version falls through to the assembly version, and a null assembly
        // version falls through to the literal.
        string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
                         assembly.GetName().Version?.ToString() ??
                         "0.0.0";
        int separatorIndex = version.IndexOf('+');
        return separatorIndex >= 0 ? version.Substring(0, separatorIndex) : version;
    }

    /// <summary>
    /// A pre-release suffix after '-' is ignored and missing parts count as 0, so "1.2" equals
    /// "1.2.0.0".
    /// </summary>
    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        // Both '-' and '+' end the numeric part, so "2.1.0-beta+abc" becomes "2.1.0".
        // Version.TryParse needs at least two parts, so "2" alone returns false.
        string core = (text ?? string.Empty).Trim().Split('-', '+')[0];
        if (!Version.TryParse(core, out Version? parsed))
            return false;

        version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        return true;
    }

    private static string GetMetadata(string key)
    {
        // Takes the first metadata entry with an exactly matching key. A missing key gives an
        // empty string, never null.
        return typeof(UpdateService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value ?? string.Empty;
    }
}
