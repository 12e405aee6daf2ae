/*
 * Exercises MLLP framing, the sender, the listener and the proxy over real loopback TCP sockets.
 * Each test opens its own listener or raw TcpListener on a free port, sends a message from AdtA01
 * with a chosen type and control id, and reads the acknowledgement through Msa. Events raised by
 * the listener or proxy are turned into awaitable tasks or queues, and every wait is bounded by
 * Timeout. Listeners and proxies are stopped in finally blocks so ports are released even when an
 * assertion fails.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HL7MllpTool.Models;
using HL7MllpTool.Services;

namespace HL7MllpTool.Tests;

public class MllpTests
{
    /// <summary>
    /// UTF-8 without a byte order mark, so frames carry no preamble bytes. The listener reports
    /// this encoding as "utf-8".
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Upper bound for every wait, so a hung socket fails a test instead of blocking the run.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    internal static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port, which is read back and released
        // for the test to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Swaps type and control id in the shared sample, so each test can tell its acknowledgements
    /// apart.
    /// </summary>
    private static string Message(string type, string controlId) =>
        Hl7AnalyzerTests.AdtA01.Replace("ADT^A01", type).Replace("MSG00001", controlId);

    /// <summary>
    /// Returns the fields of the single MSA segment: [0] "MSA", [1] the ack code, [2] the echoed
    /// control id. Single throws if the reply has no MSA or more than one.
    /// </summary>
    private static string[] Msa(string ack) =>
        ack.Split('\r').Single(s => s.StartsWith("MSA", StringComparison.Ordinal)).Split('|');

    private static Task<SendResult> Send(int port, string message, TimeSpan? timeout = null) =>
        new MllpSender().SendAsync("127.0.0.1", port, message, Utf8, timeout ?? Timeout, CancellationToken.None);

    private static MllpListener StartListener(int port, Action<MllpListener>? configure = null)
    {
        // The default code is set before configure runs, so a test can override it. Start comes
        // last, so handlers are attached before any message can arrive.
        var listener = new MllpListener { AutomaticAckCode = "AA" };
        configure?.Invoke(listener);
        listener.Start(port, Utf8);
        return listener;
    }

    [Fact]
    public void Frame_NormalizesSegmentsAndWrapsThemInMllpBytes()
    {
        byte[] frame = MllpProtocol.Frame("MSH|^~\\&|Ä\r\nPID|1\r\n", Utf8);

        // Start byte 0x0B, CRLF reduced to CR, then the 0x1C 0x0D end bytes. 'Ä' appears as its
        // UTF-8 bytes.
        byte[] expected = new byte[] { 0x0B }.Concat(Utf8.GetBytes("MSH|^~\\&|Ä\rPID|1\r")).Concat(new byte[] { 0x1C, 0x0D }).ToArray();
        Assert.Equal(expected, frame);
    }

    [Fact]
    public async Task Sender_PeerThatNeverAnswers_TimesOut()
    {
        // The socket accepts connections but nothing ever reads or replies, so the sender connects
        // and then waits for an acknowledgement.
        var peer = new TcpListener(IPAddress.Loopback, 0);
        peer.Start();
        try
        {
            var stopwatch = Stopwatch.StartNew();
            await Assert.ThrowsAsync<TimeoutException>(() => Send(((IPEndPoint)peer.LocalEndpoint).Port, Message("ADT^A01", "1"), TimeSpan.FromMilliseconds(500)));
            // The window checks that the 500 ms timeout is honoured: not much earlier, and not
            // left hanging.
            Assert.InRange(stopwatch.Elapsed, TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(5));
        }
        finally
        {
            peer.Stop();
        }
    }

    [Fact]
    public async Task Sender_PeerThatClosesWithoutReply_IsAnError()
    {
        var peer = new TcpListener(IPAddress.Loopback, 0);
        peer.Start();
        // Reads exactly one frame and then disposes the client, closing the connection without
        // sending an acknowledgement.
        Task closer = Task.Run(async () =>
        {
            using TcpClient client = await peer.AcceptTcpClientAsync();
            await new MllpFrameReader(client.GetStream(), Utf8).ReadFrameAsync(CancellationToken.None);
        });
        try
        {
            IOException error = await Assert.ThrowsAsync<IOException>(() => Send(((IPEndPoint)peer.LocalEndpoint).Port, Message("ADT^A01", "1")));
            Assert.Contains("ohne Antwort", error.Message);
            // Awaited so an exception in the closer task surfaces in this test.
            await closer;
        }
        finally
        {
            peer.Stop();
        }
    }

    [Fact]
    public async Task Listener_AcknowledgesReceivedMessageAutomatically()
    {
        int port = FreePort();
        // Asynchronous continuations keep the listener thread that raises the event from running
        // the test's code inline.
        var received = new TaskCompletionSource<ReceivedHl7Message>(TaskCreationOptions.RunContinuationsAsynchronously);
        MllpListener listener = StartListener(port, l => l.MessageReceived += m => received.TrySetResult(m));
        try
        {
            SendResult result = await Send(port, Message("ADT^A01", "MSG00001"));

            Assert.Equal(new[] { "MSA", "AA", "MSG00001" }, Msa(result.Acknowledgement));
            ReceivedHl7Message message = await received.Task.WaitAsync(Timeout);
            Assert.Equal(("ADT^A01", "MSG00001", port, "utf-8"), (message.DisplayMessageType, message.ControlId, message.ListenerPort, message.EncodingName));
            // The stored raw bytes must equal a fresh framing of the stored text.
            Assert.Equal(MllpProtocol.Frame(message.RawMessage!, Utf8), message.RawFrameBytes);
            Assert.Equal(result.Acknowledgement, message.AckMessage);
        }
        finally
        {
            await listener.StopAsync();
        }
    }

    [Fact]
    public async Task Listener_FirstMatchingEnabledRuleDecidesTheAckCode()
    {
        int port = FreePort();
        MllpListener listener = StartListener(port, l => l.SetAckRules(new List<AckRule>
        {
            new() { IsEnabled = false, MessagePattern = "*", AckCode = "AR" },
            new() { IsEnabled = true, MessagePattern = "oru^*", AckCode = "AE", DelayMilliseconds = 100 }
        }));
        try
        {
            SendResult oru = await Send(port, Message("ORU^R01", "ORU1"));
            Assert.Equal("AE", Msa(oru.Acknowledgement)[1]);
            // 90 ms rather than 100 leaves room for timer resolution on the 100 ms delay.
            Assert.True(oru.RoundtripTime >= TimeSpan.FromMilliseconds(90));
            Assert.Equal("AA", Msa((await Send(port, Message("ADT^A01", "ADT1"))).Acknowledgement)[1]);
        }
        finally
        {
            await listener.StopAsync();
        }
    }

    [Fact]
    public async Task Listener_ManualAckIsSentOnRequestAndExpiresAfterTimeout()
    {
        int port = FreePort();
        // A blocking collection allows TryTake with a timeout for each of the two received
        // messages.
        var received = new BlockingCollection<ReceivedHl7Message>();
        var expired = new TaskCompletionSource<ReceivedHl7Message>(TaskCreationOptions.RunContinuationsAsynchronously);
        MllpListener listener = StartListener(port, l =>
        {
            l.AutoAckEnabled = false;
            l.ManualAckTimeoutSeconds = 1;
            l.MessageReceived += received.Add;
            // An update whose AckCode is still null marks the message that expired without an
            // answer.
            l.MessageUpdated += m => { if (m.AckCode == null) expired.TrySetResult(m); };
        });
        try
        {
            // Not awaited yet: the sender waits for the ack while the test completes it manually.
            Task<SendResult> answered = Send(port, Message("ADT^A01", "MAN1"));
            Assert.True(received.TryTake(out ReceivedHl7Message? first, Timeout));
            Assert.True(listener.HasPendingAck(first!.Id));
            Assert.True(listener.CompletePendingAck(first.Id, "AR"));
            Assert.Equal(new[] { "MSA", "AR", "MAN1" }, Msa((await answered).Acknowledgement));

            // The sender's 3 s timeout outlasts the 1 s manual timeout, so the listener expires
            // the wait first. The sender then gets no acknowledgement and times out.
            Task<SendResult> unanswered = Send(port, Message("ADT^A01", "MAN2"), TimeSpan.FromSeconds(3));
            Assert.True(received.TryTake(out ReceivedHl7Message? second, Timeout));
            Assert.Same(second, await expired.Task.WaitAsync(Timeout));
            Assert.Contains("Timeout", second!.Status);
            Assert.False(listener.HasPendingAck(second.Id));
            // Once expired, the id is no longer pending, and completing it reports false.
            Assert.False(listener.CompletePendingAck(second.Id, "AA"));
            await Assert.ThrowsAsync<TimeoutException>(() => unanswered);
        }
        finally
        {
            await listener.StopAsync();
        }
    }

    [Fact]
    public async Task Listener_StopEndsPendingWaitsAndOpenConnections()
    {
        int port = FreePort();
        var received = new TaskCompletionSource<ReceivedHl7Message>(TaskCreationOptions.RunContinuationsAsynchronously);
        MllpListener listener = StartListener(port, l =>
        {
            l.AutoAckEnabled = false;
            l.MessageReceived += m => received.TrySetResult(m);
        });
        Task<SendResult> waiting = Send(port, Message("ADT^A01", "STOP1"));
        ReceivedHl7Message message = await received.Task.WaitAsync(Timeout);

        // StopAsync must return even though a manual ack is still awaited. The sender then sees
        // the connection end as an IOException or a subclass.
        await listener.StopAsync().WaitAsync(Timeout);

        Assert.Contains("gestoppt", message.Status);
        Assert.False(listener.HasPendingAck(message.Id));
        await Assert.ThrowsAnyAsync<IOException>(() => waiting);
    }

    [Fact]
    public async Task Listener_StartOnBoundPortThrows()
    {
        int port = FreePort();
        MllpListener listener = StartListener(port);
        // Disposed by using, since this listener never starts successfully.
        using var second = new MllpListener();
        try
        {
            // The port is already bound by the first listener, so Start fails with a socket error.
            Assert.ThrowsAny<SocketException>(() => second.Start(port, Utf8));
        }
        finally
        {
            await listener.StopAsync();
        }
    }

    [Fact]
    public async Task Proxy_ForwardsRequestAndReplyAndReportsBothDirections()
    {
        // The sender targets the proxy port, and the proxy forwards to the listener on the target
        // port.
        int targetPort = FreePort(), proxyPort = FreePort();
        MllpListener listener = StartListener(targetPort);
        var proxy = new MllpProxy();
        var entries = new ConcurrentQueue<ProxyPayloadEntry>();
        var replied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        proxy.PayloadTransferred += e =>
        {
            entries.Enqueue(e);
            // The reply is the last event of the round trip, so the test waits for it before
            // inspecting the queue.
            if (e.Direction == "Ziel → Client") replied.TrySetResult();
        };
        proxy.Start(proxyPort, "127.0.0.1", targetPort, Utf8, Timeout);
        try
        {
            SendResult result = await Send(proxyPort, Message("ADT^A01", "PROXY1"));
            await replied.Task.WaitAsync(Timeout);

            Assert.Equal(new[] { "MSA", "AA", "PROXY1" }, Msa(result.Acknowledgement));
            ProxyPayloadEntry request = entries.Single(e => e.Direction == "Client → Ziel");
            ProxyPayloadEntry reply = entries.Single(e => e.Direction == "Ziel → Client");
            // The request payload is the normalized message text, with CRLF reduced to CR.
            Assert.Equal(("ADT^A01", "PROXY1", Hl7Parser.Normalize(Message("ADT^A01", "PROXY1"))), (request.MessageType, request.ControlId, request.Payload));
            // ByteCount includes the three MLLP envelope bytes around the payload.
            Assert.Equal(MllpProtocol.Frame(request.Payload, Utf8).Length, request.ByteCount);
            Assert.Equal(("ACK^A01", result.Acknowledgement), (reply.MessageType, reply.Payload));
            // Only the reply entry carries a round-trip time.
            Assert.NotNull(reply.RoundtripMilliseconds);
            Assert.Null(request.RoundtripMilliseconds);
            Assert.Equal(request.SessionId, reply.SessionId);
            // The hex dump starts at offset zero with the 0x0B start byte.
            Assert.StartsWith("00000000  0B 4D 53 48", request.FrameHex);
        }
        finally
        {
            await proxy.StopAsync();
            await listener.StopAsync();
        }
        // Checked after both stops, so a session still open would show up as a non-zero count.
        Assert.False(proxy.IsRunning);
        Assert.Equal(0, proxy.ActiveSessions);
    }

    [Fact]
    public async Task Proxy_UnreachableTargetEndsTheSession()
    {
        int proxyPort = FreePort();
        var proxy = new MllpProxy();
        var ended = new TaskCompletionSource<ProxyPayloadEntry>(TaskCreationOptions.RunContinuationsAsynchronously);
        proxy.PayloadTransferred += e => ended.TrySetResult(e);
        // The target port is free and has nothing listening, so the proxy's connect attempt fails
        // within its 2 s limit.
        proxy.Start(proxyPort, "127.0.0.1", FreePort(), Utf8, TimeSpan.FromSeconds(2));
        try
        {
            await Assert.ThrowsAnyAsync<IOException>(() => Send(proxyPort, Message("ADT^A01", "1")));
            ProxyPayloadEntry entry = await ended.Task.WaitAsync(Timeout);
            Assert.Contains("nicht erreichbar", entry.Status);
            // The session ends before any payload is forwarded, so the entry's text is empty and
            // the client sees an IOException.
            Assert.Equal(string.Empty, entry.Payload);
        }
        finally
        {
            await proxy.StopAsync();
        }
    }
}
