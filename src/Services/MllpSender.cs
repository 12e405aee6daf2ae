using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services;

/// <summary>
/// Sends one framed message over TCP and waits for the reply frame.
/// </summary>
public sealed class MllpSender
{
    /// <summary>
    /// Connecting and waiting for the reply share one timeout, which ends in a TimeoutException;
    /// only the caller's token ends in an OperationCanceledException.
    /// </summary>
    public async Task<SendResult> SendAsync(string host, int port, string message, Encoding encoding, TimeSpan timeout, CancellationToken cancellationToken)
    {
        byte[] frame = MllpProtocol.Frame(message, encoding);
        using var timeoutSource = new CancellationTokenSource(timeout);
        using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, linkedSource.Token).ConfigureAwait(false);
            NetworkStream stream = client.GetStream();
            var stopwatch = Stopwatch.StartNew();
            await stream.WriteAsync(frame, linkedSource.Token).ConfigureAwait(false);
            string? reply = await new MllpFrameReader(stream, encoding).ReadFrameAsync(linkedSource.Token).ConfigureAwait(false);
            if (reply == null)
                throw new IOException("Die Gegenstelle hat die Verbindung ohne Antwort beendet.");

            return new SendResult { Acknowledgement = reply, RoundtripTime = stopwatch.Elapsed };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && timeoutSource.IsCancellationRequested)
        {
            throw new TimeoutException($"Keine Antwort von {host}:{port} innerhalb von {timeout.TotalSeconds:0} Sekunden.");
        }
    }
}
