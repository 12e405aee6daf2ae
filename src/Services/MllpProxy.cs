using System.Diagnostics;
using System.Net;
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
    private readonly object _sync = new();
    private readonly List<TcpClient> _sockets = new();
    private readonly List<Task> _sessionTasks = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _stopSource;
    private Task? _acceptTask;
    private Encoding _encoding = Encoding.UTF8;
    private TimeSpan _timeout;
    private int _activeSessions;

    public event Action<ProxyPayloadEntry>? PayloadTransferred;

    public event Action<string>? Log;

    public event Action? StateChanged;

    public bool IsRunning => _listener != null;

    public int ListenPort { get; private set; }

    public string TargetHost { get; private set; } = string.Empty;

    public int TargetPort { get; private set; }

    public int ActiveSessions => _activeSessions;

    /// <summary>
    /// Listens on the local port; throws when it cannot be bound.
    /// </summary>
    public void Start(int listenPort, string targetHost, int targetPort, Encoding encoding, TimeSpan timeout)
    {
        if (_listener != null)
            throw new InvalidOperationException("Der Proxy läuft bereits.");

        var listener = new TcpListener(IPAddress.Any, listenPort);
        listener.Start();
        ListenPort = listenPort;
        TargetHost = targetHost;
        TargetPort = targetPort;
        _encoding = encoding;
        _timeout = timeout;
        _stopSource = new CancellationTokenSource();
        _listener = listener;
        _acceptTask = AcceptLoopAsync(listener, _stopSource.Token);
        Log?.Invoke($"Proxy lauscht auf 0.0.0.0:{listenPort} und leitet an {targetHost}:{targetPort} weiter.");
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Stops accepting, closes every session and returns when they have ended.
    /// </summary>
    public async Task StopAsync()
    {
        TcpListener? listener = _listener;
        if (listener == null)
            return;

        _listener = null;
        _stopSource?.Cancel();
        listener.Stop();
        await (_acceptTask ?? Task.CompletedTask).ConfigureAwait(false);
        Task[] tasks;
        lock (_sync)
        {
            foreach (TcpClient socket in _sockets)
                socket.Dispose();
            tasks = _sessionTasks.ToArray();
        }

        await Task.WhenAll(tasks).ConfigureAwait(false);
        Log?.Invoke("Proxy gestoppt.");
        StateChanged?.Invoke();
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                Log?.Invoke("Fehler beim Annehmen einer Verbindung: " + exception.Message);
                continue;
            }

            lock (_sync)
            {
                _sockets.Add(client);
                _sessionTasks.RemoveAll(t => t.IsCompleted);
                _sessionTasks.Add(Task.Run(() => RunSessionAsync(client, token)));
            }
        }
    }

    private async Task RunSessionAsync(TcpClient client, CancellationToken token)
    {
        var sessionId = Guid.NewGuid();
        string clientEndpoint = client.Client.RemoteEndPoint?.ToString() ?? "unbekannt";
        string targetEndpoint = TargetHost + ":" + TargetPort;
        var target = new TcpClient();
        lock (_sync)
            _sockets.Add(target);
        Interlocked.Increment(ref _activeSessions);
        StateChanged?.Invoke();
        Log?.Invoke($"Session {sessionId.ToString("N")[..8]}: Client {clientEndpoint} verbunden.");
        string reason;

        try
        {
            try
            {
                using var connectSource = CancellationTokenSource.CreateLinkedTokenSource(token);
                connectSource.CancelAfter(_timeout);
                await target.ConnectAsync(TargetHost, TargetPort, connectSource.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                throw new ProxySessionException($"Ziel {targetEndpoint} nicht erreichbar: " + (exception is OperationCanceledException ? $"Timeout nach {_timeout.TotalSeconds:0} s" : exception.Message));
            }

            NetworkStream clientStream = client.GetStream();
            NetworkStream targetStream = target.GetStream();
            var clientReader = new MllpFrameReader(clientStream, _encoding);
            var targetReader = new MllpFrameReader(targetStream, _encoding);

            while (await clientReader.ReadFrameBytesAsync(token).ConfigureAwait(false) is byte[] request)
            {
                await targetStream.WriteAsync(request, token).ConfigureAwait(false);
                var stopwatch = Stopwatch.StartNew();
                Report(sessionId, clientEndpoint, targetEndpoint, ClientToTarget, request, clientReader, null);

                byte[]? reply;
                try
                {
                    using var replySource = CancellationTokenSource.CreateLinkedTokenSource(token);
                    replySource.CancelAfter(_timeout);
                    reply = await targetReader.ReadFrameBytesAsync(replySource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new ProxySessionException($"Keine Antwort vom Ziel innerhalb von {_timeout.TotalSeconds:0} s.");
                }

                if (reply == null)
                    throw new ProxySessionException("Das Ziel hat die Verbindung ohne Antwort beendet.");

                await clientStream.WriteAsync(reply, token).ConfigureAwait(false);
                Report(sessionId, clientEndpoint, targetEndpoint, TargetToClient, reply, targetReader, stopwatch.ElapsedMilliseconds);
            }

            reason = "Client hat die Verbindung beendet.";
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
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
            lock (_sync)
            {
                _sockets.Remove(client);
                _sockets.Remove(target);
            }

            target.Dispose();
            client.Dispose();
        }

        Log?.Invoke($"Session {sessionId.ToString("N")[..8]} beendet: {reason}");
        PayloadTransferred?.Invoke(new ProxyPayloadEntry
        {
            ClientEndpoint = clientEndpoint,
            TargetEndpoint = targetEndpoint,
            SessionId = sessionId,
            Status = "Session beendet: " + reason
        });
        Interlocked.Decrement(ref _activeSessions);
        StateChanged?.Invoke();
    }

    private void Report(Guid sessionId, string clientEndpoint, string targetEndpoint, string direction, byte[] frame, MllpFrameReader reader, long? roundtripMilliseconds)
    {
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
