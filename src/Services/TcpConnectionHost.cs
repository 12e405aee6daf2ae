using System.Net;
using System.Net.Sockets;

namespace HL7MllpTool.Services;

/// <summary>
/// Accepts TCP connections on all addresses of one port and runs a handler for each of them
/// until it is stopped; shared by MllpListener and MllpProxy.
/// </summary>
internal sealed class TcpConnectionHost
{
    private readonly object _sync = new();
    private readonly List<Task> _connectionTasks = new();
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stopSource = new();
    private readonly Task _acceptTask;

    /// <summary>
    /// Binds the port, which throws when it cannot be bound, and starts accepting. The handler's
    /// token is cancelled on stop, and its client is closed when the handler returns.
    /// </summary>
    public TcpConnectionHost(int port, Func<TcpClient, CancellationToken, Task> handleConnection, Action<string> log)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        _acceptTask = AcceptLoopAsync(handleConnection, log);
    }

    /// <summary>
    /// Stops accepting and cancels the connections without waiting for them.
    /// </summary>
    public void Close()
    {
        _stopSource.Cancel();
        _listener.Stop();
    }

    /// <summary>
    /// Returns when every connection has ended.
    /// </summary>
    public async Task StopAsync()
    {
        Close();
        await _acceptTask.ConfigureAwait(false);
        Task[] tasks;
        lock (_sync)
            tasks = _connectionTasks.ToArray();
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private async Task AcceptLoopAsync(Func<TcpClient, CancellationToken, Task> handleConnection, Action<string> log)
    {
        CancellationToken token = _stopSource.Token;
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                log("Fehler beim Annehmen einer Verbindung: " + exception.Message);
                continue;
            }

            lock (_sync)
            {
                _connectionTasks.RemoveAll(t => t.IsCompleted);
                _connectionTasks.Add(Task.Run(async () =>
                {
                    using (client)
                        await handleConnection(client, token).ConfigureAwait(false);
                }));
            }
        }
    }
}
