/*
 * Accepts connections through a TcpConnectionHost, which runs HandleConnectionAsync once per
 * client; each frame goes to ProcessFrameAsync, which parses its MSH data and answers through
 * SendAckAsync. With AutoAckEnabled, the first enabled rule that matches the message type sets the
 * code and delay, and otherwise the general values apply. Without it, the frame waits in
 * _pendingAcks until CompletePendingAck, a timeout, a disconnect or a stop. MessageReceived fires
 * once per frame, and MessageUpdated fires when its status changes afterwards.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services;

/// <summary>
/// Receives HL7 messages over MLLP on one port and acknowledges them automatically, by rule or
/// by hand. The ACK settings may change while it runs.
/// </summary>
public sealed class MllpListener : IDisposable
{
    /// <summary>
    /// Makes removing a wait and checking its result one step, so CompletePendingAck cannot hand
    /// over a code after ProcessFrameAsync has decided that none arrived.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by message id; an entry exists only while its connection waits for a manual ACK.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<string>> _pendingAcks = new();
    private IList<AckRule> _ackRules = new List<AckRule>();
    private TcpConnectionHost? _host;
    private Encoding _encoding = Encoding.UTF8;
    private int _port;

    public bool AutoAckEnabled { get; set; } = true;

    public string AutomaticAckCode { get; set; } = "AA";

    public int AutomaticAckDelayMilliseconds { get; set; }

    public int ManualAckTimeoutSeconds { get; set; } = 300;

    public event Action<ReceivedHl7Message>? MessageReceived;

    public event Action<ReceivedHl7Message>? MessageUpdated;

    public event Action<string>? Log;

    /// <summary>
    /// The list is copied, so later edits of the caller's rules need another call.
    /// </summary>
    public void SetAckRules(IList<AckRule> rules)
    {
        // A null argument clears the rules, so every message falls back to AutomaticAckCode and
        // AutomaticAckDelayMilliseconds.
        _ackRules = (rules ?? new List<AckRule>()).Select(r => r.Clone()).ToList();
    }

    /// <summary>
    /// Listens on all addresses of the port; throws when the port cannot be bound.
    /// </summary>
    public void Start(int port, Encoding encoding)
    {
        if (_host != null)
            throw new InvalidOperationException("Der Listener läuft bereits.");

        // Stored before the host is created because connections accepted right after binding read
        // them.
        _port = port;
        _encoding = encoding;
        _host = new TcpConnectionHost(port, HandleConnectionAsync, message => Log?.Invoke(message));
        Log?.Invoke($"Listener lauscht auf 0.0.0.0:{port}.");
    }

    /// <summary>
    /// Stops accepting, closes the connections, ends pending waits and returns when every
    /// connection has ended.
    /// </summary>
    public async Task StopAsync()
    {
        TcpConnectionHost? host = _host;
        if (host == null)
            return;

        _host = null;
        await host.StopAsync().ConfigureAwait(false);
        Log?.Invoke($"Listener auf Port {_port} gestoppt.");
    }

    public bool HasPendingAck(Guid messageId) => _pendingAcks.ContainsKey(messageId);

    /// <summary>
    /// Hands the code to the connection that waits for it; false when no wait is open any more.
    /// </summary>
    public bool CompletePendingAck(Guid messageId, string ackCode)
    {
        // The wait is removed before its result is set, so a second call for the same id returns
        // false.
        lock (_sync)
            return _pendingAcks.TryRemove(messageId, out TaskCompletionSource<string>? pending) && pending.TrySetResult(ackCode);
    }

    public void Dispose()
    {
        _host?.Close();
        _host = null;
    }

    private async Task HandleConnectionAsync(TcpClient client, CancellationToken token)
    {
        string remote = client.Client.RemoteEndPoint?.ToString() ?? "unbekannt";
        Log?.Invoke($"Verbindung von {remote} auf Port {_port} angenommen.");
        try
        {
            NetworkStream stream = client.GetStream();
            var reader = new MllpFrameReader(stream, _encoding);
            // The next read runs while a message waits for its ACK, so a disconnect ends the wait.
            Task<byte[]?> nextFrame = reader.ReadFrameBytesAsync(token);
            while (await nextFrame.ConfigureAwait(false) is byte[] frame)
            {
                nextFrame = reader.ReadFrameBytesAsync(token);
                await ProcessFrameAsync(stream, reader, frame, remote, nextFrame, token).ConfigureAwait(false);
            }

            Log?.Invoke($"Verbindung von {remote} beendet.");
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            Log?.Invoke($"Verbindung von {remote} beim Stoppen geschlossen.");
        }
        catch (Exception exception)
        {
            Log?.Invoke($"Verbindung von {remote} abgebrochen: {exception.Message}");
        }
    }

    private async Task ProcessFrameAsync(NetworkStream stream, MllpFrameReader reader, byte[] frame, string remote, Task<byte[]?> nextFrame, CancellationToken token)
    {
        // RawFrameBytes keeps the bytes as read, envelope included, while RawMessage is the
        // payload decoded with the listener's encoding.
        var message = new ReceivedHl7Message
        {
            Id = Guid.NewGuid(),
            ReceivedAt = DateTime.Now,
            RemoteEndpoint = remote,
            ListenerPort = _port,
            EncodingName = _encoding.WebName,
            RawMessage = reader.DecodePayloadFromFrame(frame),
            RawFrameBytes = frame,
            Status = "Empfangen"
        };

        try
        {
            // Only a valid MSH allows an ACK to be built; without one, nothing is sent back and
            // the connection keeps reading.
            message.MessageInfo = Hl7Parser.ParseMessageInfo(message.RawMessage);
        }
        catch (FormatException exception)
        {
            message.Status = "Kein ACK: " + exception.Message;
            MessageReceived?.Invoke(message);
            Log?.Invoke($"Nachricht von {remote} ohne gültiges MSH empfangen, kein ACK gesendet: {exception.Message}");
            return;
        }

        Log?.Invoke($"Nachricht {message.DisplayMessageType} (MSH-10={message.ControlId}) von {remote} empfangen.");
        if (AutoAckEnabled)
        {
            // Rules are tried in list order and the first enabled match wins; for example, if an
            // enabled '*' rule comes first, no later rule is ever used.
            AckRule? rule = _ackRules.FirstOrDefault(r => r.IsEnabled && Hl7ValidationService.WildcardMatch(message.DisplayMessageType, r.MessagePattern));
            string ackCode = rule?.AckCode ?? AutomaticAckCode;
            // A matching rule's delay replaces the general one even when it is 0; negative delays
            // count as zero.
            int delay = Math.Max(0, rule?.DelayMilliseconds ?? AutomaticAckDelayMilliseconds);
            message.AckDelayMilliseconds = delay;
            MessageReceived?.Invoke(message);
            if (delay > 0)
                await Task.Delay(delay, token).ConfigureAwait(false);
            await SendAckAsync(stream, message, ackCode, rule == null ? "ACK " + ackCode + " gesendet" : $"ACK {ackCode} gesendet (Regel '{rule.MessagePattern}')", token).ConfigureAwait(false);
            return;
        }

        // Continuations run asynchronously, so the rest of this method does not run inside
        // CompletePendingAck's TrySetResult call on the caller's thread.
        var pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingAcks[message.Id] = pending;
        // At least one second, so a setting of 0 or below still leaves a short window.
        int timeoutSeconds = Math.Max(1, ManualAckTimeoutSeconds);
        message.Status = "Wartet auf manuelles ACK";
        MessageReceived?.Invoke(message);

        // Linked to the stop token, so the timeout ends on stop; cancelling it after the wait also
        // ends an unused timer.
        using var waitSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        Task timeout = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), waitSource.Token);
        // The UI's code, the timeout or the next read decides; the read completes on disconnect,
        // on a read error or on stop.
        Task finished = await Task.WhenAny(pending.Task, timeout, nextFrame).ConfigureAwait(false);
        // A further frame from the peer is no disconnect; it is handled after this wait.
        if (finished == nextFrame && nextFrame.IsCompletedSuccessfully && nextFrame.Result != null)
            finished = await Task.WhenAny(pending.Task, timeout).ConfigureAwait(false);
        waitSource.Cancel();
        bool acknowledged;
        lock (_sync)
        {
            _pendingAcks.TryRemove(message.Id, out _);
            // IsCompleted decides, not the WhenAny winner, so a code that arrived just as the
            // timeout fired is still sent.
            acknowledged = pending.Task.IsCompleted;
        }

        if (acknowledged)
        {
            await SendAckAsync(stream, message, pending.Task.Result, "Manuelles ACK " + pending.Task.Result + " gesendet", token).ConfigureAwait(false);
            return;
        }

        // Stop is checked first because cancellation also completes the timeout and the next read,
        // so finished alone cannot tell them apart.
        message.Status = token.IsCancellationRequested
            ? "Kein ACK: Listener gestoppt"
            : finished == timeout
                ? $"Kein ACK: Timeout nach {timeoutSeconds} s"
                : "Kein ACK: Verbindung getrennt";
        MessageUpdated?.Invoke(message);
        Log?.Invoke($"Manuelles ACK für MSH-10={message.ControlId} entfällt: {message.Status}.");
    }

    private async Task SendAckAsync(NetworkStream stream, ReceivedHl7Message message, string ackCode, string status, CancellationToken token)
    {
        string ack = Hl7AckBuilder.Build(message.RawMessage!, ackCode);
        await stream.WriteAsync(MllpProtocol.Frame(ack, _encoding), token).ConfigureAwait(false);
        // These are set only after the write succeeded; a failed write keeps the previous status
        // and ends the connection in HandleConnectionAsync's catch.
        message.AckCode = ackCode;
        message.AckMessage = ack;
        message.Status = status;
        MessageUpdated?.Invoke(message);
        Log?.Invoke($"ACK {ackCode} für MSH-10={message.ControlId} an {message.RemoteEndpoint} gesendet.");
    }
}
