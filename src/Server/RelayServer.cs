/*
 * Runs a TLS relay that matches host connections with viewer connections by id and then copies
 * bytes both ways between them. StartAsync loads a certificate, opens the listener and starts an
 * accept loop. Each accepted client gets its own task, which waits for a Hello frame and then
 * either registers a host or pairs a viewer. Hosts wait in a shared concurrent table keyed by id.
 * A viewer removes its target from that table, so a registered host is bridged to at most one
 * viewer. StopAsync cancels the shared token, stops the listener and disposes hosts still waiting.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace WeldaTec.App.Server;

public sealed class RelayServer : IAsyncDisposable
{
    private readonly string _bindAddress;
    private readonly int _port;
    private readonly Action<string> _log;
    /// <summary>
    /// Holds only hosts that are registered and not yet paired; ordinal keys make ids
    /// case-sensitive, so "Abc" and "abc" are separate hosts.
    /// </summary>
    private readonly ConcurrentDictionary<string, HostPeer> _hosts = new(StringComparer.Ordinal);
    private System.Security.Cryptography.X509Certificates.X509Certificate2? _certificate;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    /// <summary>
    /// 1 while started, 0 otherwise; swapped atomically so concurrent StartAsync or StopAsync calls
    /// run their body once.
    /// </summary>
    private int _running;

    /// <summary>
    /// Set after the listener starts, so it holds the bound port rather than the requested one.
    /// </summary>
    public int Port { get; private set; }

    public string BoundAddress => _bindAddress;

    public int HostCount => _hosts.Count;

    public RelayServer(string bindAddress, int port, Action<string> log)
    {
        _bindAddress = bindAddress;
        _port = port;
        _log = log;
    }

    public Task StartAsync()
    {
        // A start while already running returns without doing anything.
        if (Interlocked.Exchange(ref _running, 1) == 1) return Task.CompletedTask;

        try
        {
            _certificate = ServerCertificate.LoadOrCreate(ServerPaths.RelayCertificateFile, "WeldaTec");
            var address = _bindAddress is "0.0.0.0" or "*"
                ? IPAddress.Any
                : IPAddress.Parse(_bindAddress);

            _listener = new TcpListener(address, _port);
            _listener.Start();
        }
        catch
        {
            // Nothing listens after a failed start (a port in use, say), so the next start must run.
            Volatile.Write(ref _running, 0);
            throw;
        }
        // Read back from the listener so a requested port of 0 reports the port the system
        // assigned.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _cts = new CancellationTokenSource();
        // The same token reaches the accept loop and every connection handler, so cancelling it in
        // StopAsync ends all of them.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));

        Report($"Relay listening on {_bindAddress}:{Port}.");
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Accept failures other than cancellation are logged and the loop keeps accepting.
                Report("Relay accept error: " + ex.Message);
                continue;
            }

            // Not awaited, so a slow handshake on one client does not delay the next accept.
            _ = Task.Run(() => HandleAsync(client, ct), ct);
        }
    }

    private async Task HandleAsync(TcpClient client, CancellationToken ct)
    {
        PeerSocket? peer = null;
        try
        {
            peer = await PeerSocket.AcceptAsync(client, _certificate!, ct).ConfigureAwait(false);
            Report("Relay: TLS connection from " + peer.RemoteAddress + ".");

            using (var helloCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The 15-second limit covers only this first read; later calls pass the server
                // token instead. A timeout surfaces as a cancellation while the server token is
                // still live, so it lands in the general catch and is logged as a failed
                // connection.
                helloCts.CancelAfter(TimeSpan.FromSeconds(15));
                var first = await peer.ReadAsync(helloCts.Token).ConfigureAwait(false);
                // A null frame or any frame other than Hello ends the connection without a reply.
                if (first is null || first.Type != FrameProtocol.MsgHello)
                {
                    Report($"Relay: expected Hello from {peer.RemoteAddress}, got {first?.Type.ToString() ?? "nothing"}.");
                    await peer.DisposeAsync().ConfigureAwait(false);
                    return;
                }

                var hello = FrameProtocol.Parse<HelloMessage>(first.Payload);
                if (hello is null)
                {
                    await peer.WriteJsonAsync(FrameProtocol.MsgError, new ErrorMessage { Message = "Invalid Hello message." }, ct).ConfigureAwait(false);
                    await peer.DisposeAsync().ConfigureAwait(false);
                    return;
                }
                Report($"Relay: Hello from {peer.RemoteAddress} (Role={hello.Role}, Id={hello.Id}, TargetId={hello.TargetId}, Web={hello.Web}).");

                // Role 0 means host; every other value is handled as a viewer.
                if (hello.Role == 0)
                {
                    await RegisterHostAsync(peer, hello, ct).ConfigureAwait(false);
                }
                else
                {
                    await PairViewerAsync(peer, hello, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A stop during the handshake or the Hello still closes the connection.
            if (peer is not null)
                await peer.DisposeAsync().ConfigureAwait(false);
            else
                client.Dispose();
        }
        catch (Exception ex)
        {
            Report("Relay connection failed: " + ex.Message);
            if (peer is not null)
                await peer.DisposeAsync().ConfigureAwait(false);
            else
                client.Dispose();
        }
    }

    private async Task RegisterHostAsync(PeerSocket peer, HelloMessage hello, CancellationToken ct)
    {
        // A null id becomes empty, which fails validation.
        var id = (hello.Id ?? string.Empty).Trim();
        if (!IsValidId(id))
        {
            await peer.WriteJsonAsync(FrameProtocol.MsgError, new ErrorMessage { Message = "Host id is required." }, ct).ConfigureAwait(false);
            await peer.DisposeAsync().ConfigureAwait(false);
            return;
        }

        var host = new HostPeer(id, peer);
        // A second registration under the same id disposes the earlier connection and replaces it,
        // so the newest host wins.
        if (_hosts.TryRemove(id, out var previous))
            await previous.DisposeAsync().ConfigureAwait(false);
        _hosts[id] = host;
        Report($"Relay: host {id} registered from {peer.RemoteAddress}. Online hosts: {_hosts.Count}.");

        var taken = false;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Polls every 2 seconds; cancellation of the server token ends the wait through
                // the catch below.
                await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                // A viewer or a re-registration that took the host out of the table owns its socket
                // now, even before the viewer has marked it paired.
                if (!_hosts.TryGetValue(id, out var current) || !ReferenceEquals(current, host)) { taken = true; break; }
                if (!peer.IsAlive)
                {
                    // The key-and-value form removes the entry only if it is still this host
                    // object.
                    _hosts.TryRemove(KeyValuePair.Create(id, host));
                    Report($"Relay: host {id} disconnected.");
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Removes the entry only while it is still this host's.
            _hosts.TryRemove(KeyValuePair.Create(id, host));
            // Disposes the socket only when it was neither replaced nor claimed. Once a viewer has
            // it, the bridge's finally block disposes it.
            if (!taken && Volatile.Read(ref host.Paired) == 0)
                await peer.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task PairViewerAsync(PeerSocket viewer, HelloMessage hello, CancellationToken ct)
    {
        var targetId = (hello.TargetId ?? string.Empty).Trim();
        if (!IsValidId(targetId))
        {
            await viewer.WriteJsonAsync(FrameProtocol.MsgError, new ErrorMessage { Message = "Viewer must provide a target id." }, ct).ConfigureAwait(false);
            await viewer.DisposeAsync().ConfigureAwait(false);
            return;
        }

        // Removing the entry claims the host atomically; a second viewer for the same id finds
        // nothing and is told the host is offline.
        if (!_hosts.TryRemove(targetId, out var host))
        {
            await viewer.WriteJsonAsync(FrameProtocol.MsgError, new ErrorMessage { Message = $"Host {targetId} is offline." }, ct).ConfigureAwait(false);
            await viewer.DisposeAsync().ConfigureAwait(false);
            Report("Relay: viewer for " + targetId + " requested, but host is offline.");
            return;
        }

        // Marks the host as claimed so its waiting loop leaves the socket to this bridge.
        Interlocked.Exchange(ref host.Paired, 1);
        Report($"Relay: bridging viewer {viewer.RemoteAddress} to host {targetId} (web={hello.Web}).");
        try
        {
            // Both ends get the same control Hello, with the target id in both Id and TargetId and
            // the viewer's Web flag.
            var control = new HelloMessage
            {
                Role = 0,
                Id = targetId,
                TargetId = targetId,
                Version = "1.5.3",
                Platform = "C#",
                Web = hello.Web
            };
            await host.Peer.WriteJsonAsync(FrameProtocol.MsgHello, control, ct).ConfigureAwait(false);
            await viewer.WriteJsonAsync(FrameProtocol.MsgHello, control, ct).ConfigureAwait(false);
            await BridgeAsync(host.Peer, viewer, ct).ConfigureAwait(false);
        }
        finally
        {
            // Both sockets are disposed however the bridge ends, including on a failed write.
            await host.DisposeAsync().ConfigureAwait(false);
            await viewer.DisposeAsync().ConfigureAwait(false);
            Report("Relay: bridge for host " + targetId + " closed.");
        }
    }

    private static async Task BridgeAsync(PeerSocket host, PeerSocket viewer, CancellationToken ct)
    {
        // A linked source lets whichever pump finishes first stop the other without cancelling the
        // whole server.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var up = PumpAsync(host.Stream, viewer.Stream, linked.Token);
        var down = PumpAsync(viewer.Stream, host.Stream, linked.Token);
        await Task.WhenAny(up, down).ConfigureAwait(false);
        linked.Cancel();
        // Waits for both pumps to unwind; their exceptions are discarded.
        try { await Task.WhenAll(up, down).ConfigureAwait(false); } catch { }
    }

    private static async Task PumpAsync(Stream source, Stream destination, CancellationToken ct)
    {
        // 64 KiB (1 << 16 = 65536 bytes) per read.
        var buffer = new byte[1 << 16];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
                // A zero-byte read means the source closed its side.
                if (read <= 0) break;
                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                // Flushes after each chunk so relayed data is not held back in a buffer.
                await destination.FlushAsync(ct).ConfigureAwait(false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Accepts 1 to 64 characters of ASCII letters, digits, dot, underscore or hyphen: "host-01"
    /// passes, "my host" fails on the space, and an empty id fails.
    /// </summary>
    private static bool IsValidId(string? id) => Regex.IsMatch(id ?? "", "^[A-Za-z0-9._-]{1,64}$");

    private void Report(string message) => ServerLog.Write(_log, ServerPaths.RelayLogFile, message);

    public async Task StopAsync()
    {
        // Only the call that flips 1 to 0 goes on; later calls return at once.
        if (Interlocked.Exchange(ref _running, 0) == 0) return;

        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }

        // Only waiting hosts are in the table; paired ones end when the cancelled token stops
        // their bridge.
        foreach (var host in _hosts.Values)
            await host.DisposeAsync().ConfigureAwait(false);
        _hosts.Clear();

        if (_acceptLoop is not null)
        {
            try { await _acceptLoop.ConfigureAwait(false); } catch { }
            _acceptLoop = null;
        }
        _cts?.Dispose();
        _cts = null;
        Report("Relay stopped.");
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>
    /// Pairs a registered host's socket with its id and a claim flag; disposing it disposes the
    /// socket.
    /// </summary>
    private sealed class HostPeer : IAsyncDisposable
    {
        public HostPeer(string id, PeerSocket peer)
        {
            Id = id;
            Peer = peer;
        }

        public string Id { get; }
        public PeerSocket Peer { get; }
        /// <summary>
        /// 0 until a viewer claims the host, then 1; a public field so Interlocked and Volatile can
        /// take it by ref.
        /// </summary>
        public int Paired;

        public ValueTask DisposeAsync() => Peer.DisposeAsync();
    }

    /// <summary>
    /// Payload of the first frame on every connection; the relay also sends one to both ends as the
    /// control Hello.
    /// </summary>
    private sealed class HelloMessage
    {
        public int Role { get; set; }

        public string Id { get; set; } = string.Empty;

        public string TargetId { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string Platform { get; set; } = string.Empty;

        public bool Web { get; set; }
    }

    /// <summary>
    /// Payload sent just before the relay closes a connection it refuses.
    /// </summary>
    private sealed class ErrorMessage
    {
        public string Message { get; set; } = string.Empty;
    }
}
