/*
 * Tests UpdateService against a loopback HttpListener that the constructor starts and a background
 * loop serves. Each request is answered with the bytes stored in _files under its path, or with
 * 404 when no entry exists. Tests fill _files with a manifest JSON and, where needed, installer
 * bytes, then point a service at the manifest URL. Dispose closes the listener, which ends the
 * serving loop.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HL7MllpTool.Services;

namespace HL7MllpTool.Tests;

/// <summary>
/// Serves a manifest and an installer that each test writes from a loopback HttpListener.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly Dictionary<string, byte[]> _files = new();
    /// <summary>
    /// HttpListener prefixes must end with '/', and the same base URL is reused to build the
    /// manifest and installer addresses.
    /// </summary>
    private readonly string _baseUrl = $"http://127.0.0.1:{MllpTests.FreePort()}/";

    public UpdateServiceTests()
    {
        _server.Prefixes.Add(_baseUrl);
        _server.Start();
        // The loop runs in the background for the lifetime of the test instance, so the
        // constructor does not wait for it.
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _server.Close();

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _server.GetContextAsync();
            }
            catch (Exception)
            {
                // Closing the listener in Dispose makes the pending GetContextAsync throw, and
                // returning here stops the loop.
                return;
            }

            // The key is the request path without its leading slash, so "/manifest.json" looks up
            // "manifest.json".
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out byte[]? body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
                context.Response.StatusCode = 404;
            // Closing sends the response in both cases, including the 404 with no body.
            context.Response.Close();
        }
    }

    private UpdateService ServiceWithManifest(string version, string sha256 = "", string installer = "setup.exe")
    {
        // The installer URL points back at this server; the manifest is always mandatory with
        // notes "Neu", and sha256 is empty unless given.
        _files["manifest.json"] = Encoding.UTF8.GetBytes(
            $"{{\"version\":\"{version}\",\"installerUrl\":\"{_baseUrl}{installer}\",\"sha256\":\"{sha256}\",\"releaseNotes\":\"Neu\",\"mandatory\":true}}");
        return new UpdateService(_baseUrl + "manifest.json", new[] { "AB CD" });
    }

    /// <summary>
    /// Drops build metadata after '+', so "1.2.3+abc" yields "1.2.3".
    /// </summary>
    private static string RunningVersion() =>
        typeof(UpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    [Fact]
    public async Task Check_ComparesManifestVersionWithRunningVersion()
    {
        var newer = await ServiceWithManifest("999.1").CheckAsync();
        Assert.True(newer.UpdateAvailable);
        Assert.Equal(("999.1", true, "Neu"), (newer.Manifest!.Version, newer.Manifest.Mandatory, newer.Manifest.ReleaseNotes));
        Assert.Equal(RunningVersion(), newer.CurrentVersion);

        // The running version plus ".0" must count as the same version, not a newer one.
        var same = await ServiceWithManifest(RunningVersion() + ".0").CheckAsync();
        Assert.False(same.UpdateAvailable);
        Assert.Contains("aktuell", same.Message);

        _files.Remove("manifest.json");
        // With the manifest removed, the server answers 404 and the check is expected to throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new UpdateService(_baseUrl + "manifest.json", null).CheckAsync());
    }

    [Fact]
    public async Task Check_WithoutAddress_SaysNotConfigured()
    {
        var service = new UpdateService(null, null);

        var result = await service.CheckAsync();

        Assert.False(service.IsConfigured);
        Assert.False(result.UpdateAvailable);
        Assert.Contains("keine Update-Quelle", result.Message);
    }

    [Fact]
    public async Task Download_WithWrongChecksum_ThrowsAndLeavesNoFile()
    {
        string installer = $"hl7mllptool-test-{Guid.NewGuid():N}.exe";
        byte[] content = Encoding.ASCII.GetBytes("installer");
        _files[installer] = content;
        // The expected hash is of "other", so it cannot match the served bytes "installer".
        UpdateService service = ServiceWithManifest("999.0", Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("other"))), installer);
        var manifest = (await service.CheckAsync()).Manifest!;
        var percents = new List<int>();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAndValidateInstallerAsync(manifest, new SyncProgress(percents)));

        Assert.Contains("SHA-256", error.Message);
        // Progress reaches 100 before the checksum failure is raised.
        Assert.Equal(100, percents.Last());
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), installer)));
    }

    /// <summary>
    /// Records each value on the calling thread, unlike Progress&lt;T&gt;, so the list is complete
    /// when the await returns.
    /// </summary>
    private sealed class SyncProgress(List<int> values) : IProgress<int>
    {
        public void Report(int value) => values.Add(value);
    }
}
