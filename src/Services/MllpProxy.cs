/*
 * Runs one session per client accepted by a TcpConnectionHost. RunSessionAsync connects to the
 * target, then loops over request frames, writing each to the target and waiting for one reply
 * frame that goes back to the client. Report decodes each forwarded frame and raises
 * PayloadTransferred with type, control id, hex dump and, for replies, the round trip; a final
 * entry carries the reason the session ended. _activeSessions counts open sessions, and
 * StateChanged fires when it or the running state changes.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services;

/// <summary>
/// Forwards MLLP frames unchanged between each client and the target and reports both
/// directions.
/// </summary>
public sealed class MllpProxy
{
    private const string ClientToTarget = "Client → Ziel";
    private const string TargetToClient = "Ziel → Client";
    private TcpConnectionHost? _host;
    private Encoding _encoding = Encoding.UTF8;
    /// <summary>
    /// Used for the connect and for each reply wait, each with its own timer.
    /// </summary>
    private TimeSpan _timeout;
    /// <summary>
    /// Changed only through Interlocked, since sessions run on separate tasks.
    /// </summary>
    private int _activeSessions;

    public event Action<ProxyPayloadEntry>? PayloadTransferred;

    public event Action<string>? Log;

    public event Action? StateChanged;

    public bool IsRunning => _host != null;

    public int ListenPort { get; private set; }

    public string TargetHost { get; private set; } = string.Empty;

    public int TargetPort { get; private set; }

    public int ActiveSessions => _activeSessions;

    /// <summary>
    /// Listens on the local port; throws when it cannot be bound.
    /// </summary>
    public void Start(int listenPort, string targetHost, int targetPort, Encoding encoding, TimeSpan timeout)
    {
        if (_host != null)
            throw new InvalidOperationException("Der Proxy läuft bereits.");

        ListenPort = listenPort;
        TargetHost = targetHost;
        TargetPort = targetPort;
        _encoding = encoding;
        _timeout = timeout;
        _host = new TcpConnectionHost(listenPort, RunSessionAsync, message => Log?.Invoke(message));
        Log?.Invoke($"Proxy lauscht auf 0.0.0.0:{listenPort} und leitet an {targetHost}:{targetPort} weiter.");
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Stops accepting, closes every session and returns when they have ended.
    /// </summary>
    public async Task StopAsync()
    {
        TcpConnectionHost? host = _host;
        if (host == null)
            return;

        // Cleared before awaiting, so IsRunning turns false during shutdown and a second call
        // returns at once.
        _host = null;
        await host.StopAsync().ConfigureAwait(false);
        Log?.Invoke("Proxy gestoppt.");
        StateChanged?.Invoke();
    }

    private async Task RunSessionAsync(TcpClient client, CancellationToken token)
    {
        var sessionId = Guid.NewGuid();
        string clientEndpoint = client.Client.RemoteEndPoint?.ToString() ?? "unbekannt";
        string targetEndpoint = TargetHost + ":" + TargetPort;
        // One target connection per session, disposed in finally whatever happens; the client is
        // disposed by TcpConnectionHost.
        var target = new TcpClient();
        // Counted before connecting, so a session that cannot reach the target is still counted
        // until the decrement below.
        Interlocked.Increment(ref _activeSessions);
        StateChanged?.Invoke();
        Log?.Invoke($"Session {sessionId.ToString("N")[..8]}: Client {clientEndpoint} verbunden.");
        string reason;

        try
        {
            try
            {
                // Linked to the stop token, so a stop aborts the connect, while CancelAfter limits
                // it to _timeout.
                using var connectSource = CancellationTokenSource.CreateLinkedTokenSource(token);
                connectSource.CancelAfter(_timeout);
                await target.ConnectAsync(TargetHost, TargetPort, connectSource.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                // A cancellation not caused by a stop is the timeout; for example, a 10 s _timeout
                // gives 'Timeout nach 10 s'.
                throw new ProxySessionException($"Ziel {targetEndpoint} nicht erreichbar: " + (exception is OperationCanceledException ? $"Timeout nach {_timeout.TotalSeconds:0} s" : exception.Message));
            }

            NetworkStream clientStream = client.GetStream();
            NetworkStream targetStream = target.GetStream();
            var clientReader = new MllpFrameReader(clientStream, _encoding);
            var targetReader = new MllpFrameReader(targetStream, _encoding);

            // Strict request and reply: the next client frame is read only after the previous
            // reply has been forwarded.
            while (await clientReader.ReadFrameBytesAsync(token).ConfigureAwait(false) is byte[] request)
            {
                await targetStream.WriteAsync(request, token).ConfigureAwait(false);
                // Runs from after the write to the target until the reply is written to the
                // client, with the Report call included.
                var stopwatch = Stopwatch.StartNew();
                Report(sessionId, clientEndpoint, targetEndpoint, ClientToTarget, request, clientReader, null);

                byte[]? reply;
                try
                {
                    using var replySource = CancellationTokenSource.CreateLinkedTokenSource(token);
                    replySource.CancelAfter(_timeout);
                    // Each reply read gets its own timer; only its timeout becomes a
                    // ProxySessionException, while a stop falls through to the outer handlers.
                    reply = await targetReader.ReadFrameBytesAsync(replySource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new ProxySessionException($"Keine Antwort vom Ziel innerhalb von {_timeout.TotalSeconds:0} s.");
                }

                // The target closed without replying; the session ends rather than reading further
                // client frames.
                if (reply == null)
                    throw new ProxySessionException("Das Ziel hat die Verbindung ohne Antwort beendet.");

                await clientStream.WriteAsync(reply, token).ConfigureAwait(false);
                Report(sessionId, clientEndpoint, targetEndpoint, TargetToClient, reply, targetReader, stopwatch.ElapsedMilliseconds);
            }

            // Reached when the client reader returns null instead of a frame.
            reason = "Client hat die Verbindung beendet.";
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Checked first, so errors caused by the stop, such as cancelled reads, are reported
            // as a stop.
            reason = "Proxy gestoppt.";
        }
        catch (ProxySessionException exception)
        {
            reason = exception.Message;
        }
        catch (Exception exception)
        {
            reason = "Verbindung abgebrochen: " + exception.Message;
        }
        finally
        {
            target.Dispose();
        }

        Log?.Invoke($"Session {sessionId.ToString("N")[..8]} beendet: {reason}");
        // The closing entry carries only endpoints, session id and reason, with no payload or
        // message data.
        PayloadTransferred?.Invoke(new ProxyPayloadEntry
        {
            ClientEndpoint = clientEndpoint,
            TargetEndpoint = targetEndpoint,
            SessionId = sessionId,
            Status = "Session beendet: " + reason
        });
        // Decremented after the final entry, balancing the increment at session start.
        Interlocked.Decrement(ref _activeSessions);
        StateChanged?.Invoke();
    }

    private void Report(Guid sessionId, string clientEndpoint, string targetEndpoint, string direction, byte[] frame, MllpFrameReader reader, long? roundtripMilliseconds)
    {
        // Decoded with the proxy's encoding for display only; the bytes forwarded are the raw
        // frame.
        string payload = reader.DecodePayloadFromFrame(frame);
        Hl7MessageInfo? info = null;
        try
        {
            info = Hl7Parser.ParseMessageInfo(payload);
        }
        catch (FormatException)
        {
            // A payload without a valid MSH is forwarded and listed without type and control id.
        }

        // For example, type ADT with trigger A01 is listed as 'ADT^A01', while a blank trigger
        // leaves just 'ADT'.
        PayloadTransferred?.Invoke(new ProxyPayloadEntry
        {
            Direction = direction,
            ClientEndpoint = clientEndpoint,
            TargetEndpoint = targetEndpoint,
            SessionId = sessionId,
            MessageType = info == null ? string.Empty : string.IsNullOrWhiteSpace(info.TriggerEvent) ? info.MessageType : info.MessageType + "^" + info.TriggerEvent,
            ControlId = info?.MessageControlId ?? string.Empty,
            ByteCount = frame.Length,
            Payload = payload,
            FrameHex = HexFormatter.Format(frame),
            RoundtripMilliseconds = roundtripMilliseconds,
            Status = "Weitergeleitet"
        });
    }

    /// <summary>
    /// Ends a session with a reason that is shown to the user as it is.
    /// </summary>
    private sealed class ProxySessionException : Exception
    {
        public ProxySessionException(string message) : base(message)
        {
        }
    }
}
