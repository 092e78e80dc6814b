/*
 * Runs a TLS rendezvous service on one TCP port, plus a UDP reflector on the same port number.
 * Each accepted connection must send a Hello first. Role 0 registers a host, which stays connected
 * in a read loop and is kept in the host table; any other role is a viewer, whose single request
 * is answered and then closed. A viewer request looks up the target host, replies with its
 * addresses and a direct or relay strategy, and pushes a punch request down the host's stored
 * control connection, adding a UDP session when both sides probed the reflector recently. A
 * background loop expires hosts that have been silent too long and drops stale UDP records, while
 * host state is mirrored to per-host JSON files and failures in that file output never stop the
 * server.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace WeldaTec.App.Server;

/// <summary>
/// Implementation of the Rendezvous/Exchange service.
///
/// The host opens a single long-lived control TLS connection, registers its
/// identity (id, a local display name, its LAN and public address, its own
/// direct-link port, and a relay endpoint) and then sits in a read loop. The
/// Rendezvous server keeps it in a table keyed by the host id and keeps it
/// registered while the connection stays up and Keepalive messages arrive. When a
/// viewer asks "connect to this id", the server returns the strategy (Direct if
/// the id is online and has a direct port, Relay otherwise) and sends the host a
/// punch request over its existing control connection, carrying the viewer's
/// address as this server observed it over TLS.
///
/// The same port also runs a UDP reflector that records where hosts and viewers
/// appear from, so a UDP session can be offered to both sides.
/// </summary>
public sealed class RendezvousServer : IAsyncDisposable
{
    /// <summary>
    /// Maps this service's messages onto shared frame types: keepalive travels as ping and pong,
    /// and both the host registration ack and the viewer answer use the rendezvous-response type.
    /// </summary>
    private const int TypeHello = FrameProtocol.MsgHello;
    private const int TypeDisconnect = FrameProtocol.MsgDisconnect;
    private const int TypeKeepalive = FrameProtocol.MsgPing;
    private const int TypeKeepaliveAck = FrameProtocol.MsgPong;
    private const int TypeError = FrameProtocol.MsgError;
    private const int TypeHelloAck = FrameProtocol.MsgRendezvousResponse;
    private const int TypePunchRequest = FrameProtocol.MsgPunchRequest;
    /// <summary>
    /// A Hello whose Role equals this value is treated as a host; every other Role value is routed
    /// to the viewer path.
    /// </summary>
    private const int RoleHost = 0;
    private const string StrategyRelay = "relay";
    private const string StrategyDirect = "direct";

    private readonly string _bindAddress;
    private readonly int _port;
    private readonly ServerSettings _settings;
    private readonly Action<string> _log;

    /// <summary>
    /// Online hosts, keyed by validated id and compared ordinally, so ids that differ only in case
    /// are separate hosts. Each key holds the entry of the newest registration. Removals elsewhere
    /// check that entry by reference, so an older connection never removes a newer one.
    /// </summary>
    private readonly ConcurrentDictionary<string, HostEntry> _hosts =
        new(StringComparer.Ordinal);

    // Last address each host's UDP probe was seen at, and the newest per-token
    // viewer one. The entries expire quickly since a session is usually set up
    // within seconds.
    private readonly ConcurrentDictionary<string, UdpEndpoint> _udpHosts =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Viewer records are keyed by the UdpToken a viewer sends in its Hello, while host records are
    /// keyed by host id, so the two tables never collide even when a token equals an id.
    /// </summary>
    private readonly ConcurrentDictionary<string, UdpEndpoint> _udpViewers =
        new(StringComparer.Ordinal);

    private System.Security.Cryptography.X509Certificates.X509Certificate2? _certificate;
    private TcpListener? _listener;
    private Socket? _udp;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    private Task? _udpLoop;
    private Task? _cleanupLoop;
    /// <summary>
    /// Running flag, 1 while started; it is swapped with Interlocked so that overlapping StartAsync
    /// or StopAsync calls each do their work only once.
    /// </summary>
    private int _running;

    public RendezvousServer(string bindAddress, int port, ServerSettings settings, Action<string> log)
    {
        _bindAddress = bindAddress;
        _port = port;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// The port actually bound, read back from the listener; it differs from the requested port
    /// when that was 0 and the system picked one.
    /// </summary>
    public int Port { get; private set; }
    public int HostCount => _hosts.Count;

    /// <summary>Starts accepting connections. Returns once the listener is up.</summary>
    public Task StartAsync()
    {
        // Exchange returns the previous value, so a second start while running sees 1 and returns
        // without creating another listener.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            return Task.CompletedTask;
        }

        IPAddress address;
        try
        {
            _certificate = ServerCertificate.LoadOrCreate(ServerPaths.RendezvousCertificateFile, "Ozeki Desk Rendezvous");
            // Runs before the listener starts because the in-memory table is empty in a new
            // process, so any host file still marked online would otherwise stay that way.
            MarkPersistedHostsOffline();

            address = _bindAddress is "0.0.0.0" or "*"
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
        // Read after Start, so that a requested port of 0 resolves to the real port, which the UDP
        // socket then reuses.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _cts = new CancellationTokenSource();
        // Both background loops share the token from _cts, which StopAsync cancels first.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
        _cleanupLoop = Task.Run(() => CleanupLoopAsync(_cts.Token));

        try
        {
            _udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Bound to the same address and port number as TCP, so clients can probe the reflector
            // without a second configured port.
            _udp.Bind(new IPEndPoint(address, Port));
            _udpLoop = Task.Run(() => UdpLoopAsync(_cts.Token));
            Report($"Rendezvous UDP reflector listening on {_bindAddress}:{Port}.");
        }
        catch (Exception ex)
        {
            // A failure here leaves TCP rendezvous fully functional.
            Report($"Rendezvous UDP reflector unavailable on port {Port}: {ex.Message}");
            _udp?.Dispose();
            _udp = null;
        }

        Report($"Rendezvous listening on {_bindAddress}:{Port}. Relay advertised as {_settings.ResolveRelayAddress()}, " +
               $"host timeout {_settings.HostTimeoutSeconds}s.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reflector loop for UDP probes. Host and viewer registrations arrive on this
    /// one socket, told apart by the kind in their probe; each probe is answered
    /// with the address it was observed from.
    /// </summary>
    private async Task UdpLoopAsync(CancellationToken ct)
    {
        // Probes are short ASCII text. The endpoint below only tells ReceiveFromAsync which
        // address family to expect; the real sender comes back in each result.
        var buffer = new byte[1024];
        var remote = new IPEndPoint(IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await _udp!.ReceiveFromAsync(buffer, SocketFlags.None, remote, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // StopAsync cancels the token and disposes the socket, so either exception means
                // shutdown and ends the loop.
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                // ICMP port-unreachable and similar transient errors are not fatal.
                Report("Rendezvous UDP receive error: " + ex.Message);
                try
                {
                    await Task.Delay(200, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                continue;
            }
            // An empty datagram carries no probe and gets no reply.
            if (result.ReceivedBytes <= 0)
            {
                continue;
            }

            var sender = (IPEndPoint)result.RemoteEndPoint;
            string text = System.Text.Encoding.ASCII.GetString(buffer, 0, result.ReceivedBytes);
            // Datagrams that do not parse as a probe are dropped without a reply, so the reflector
            // answers only its own protocol.
            if (!UdpProbeProtocol.TryParseProbe(text, out var kind, out var key))
            {
                continue;
            }

            var endpoint = new UdpEndpoint { EndPoint = sender, SeenAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            // Any kind other than "host" is stored as a viewer. A later probe with the same key
            // overwrites the earlier record, so only the newest address and time are kept; a host
            // whose NAT mapping moved is found at its new port after its next probe.
            if (kind == "host")
            {
                _udpHosts[key] = endpoint;
            }
            else
            {
                _udpViewers[key] = endpoint;
            }

            // Echo the observed address back to the sender.
            byte[] reply = UdpProbeProtocol.BuildReply(sender);
            try
            {
                // A failed reply is only logged, and the record stored above is kept, so the peer
                // can still be paired.
                await _udp.SendToAsync(reply, SocketFlags.None, sender, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Report($"Rendezvous UDP reply to {sender} failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Returns the host's reflected address only if its last probe is at most 90 seconds old. For
    /// example, a probe seen at time 1000 is returned up to 1090 and gives null from 1091 on, even
    /// though the cleanup loop keeps the record until it is over 120 seconds old.
    /// </summary>
    private IPEndPoint? RecentHostUdp(string id)
    {
        if (!_udpHosts.TryGetValue(id, out var entry))
        {
            return null;
        }

        // Anything older has likely been rebound by a NAT timeout, so handing it
        // out would dial a dead port.
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds() - entry.SeenAt > 90 ? null : entry.EndPoint;
    }

    /// <summary>
    /// Viewer records use a 60 second window, the same limit the cleanup loop uses to delete them;
    /// a blank token means the viewer gave no token and yields null.
    /// </summary>
    private IPEndPoint? RecentViewerUdp(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        if (!_udpViewers.TryGetValue(token, out var entry))
        {
            return null;
        }

        return DateTimeOffset.UtcNow.ToUnixTimeSeconds() - entry.SeenAt > 60 ? null : entry.EndPoint;
    }

    /// <summary>
    /// Each accepted client is handled on its own task, so one slow TLS handshake does not hold up
    /// further accepts.
    /// </summary>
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
                // Accept errors other than cancellation are logged and the loop retries; after
                // StopAsync the token is already cancelled, so the loop condition ends it.
                Report("Rendezvous accept error: " + ex.Message);
                continue;
            }

            _ = Task.Run(() => HandleAsync(client, ct), ct);
        }
    }

    /// <summary>
    /// Runs the TLS handshake, waits for the first frame and dispatches by Hello role. After
    /// dispatch, the host or viewer handler owns the peer and disposes it on its own paths. The
    /// catches here dispose the peer, or the raw client when TLS never completed.
    /// </summary>
    private async Task HandleAsync(TcpClient client, CancellationToken ct)
    {
        PeerSocket? peer = null;
        try
        {
            peer = await PeerSocket.AcceptAsync(client, _certificate!, ct).ConfigureAwait(false);
            Report($"Message from {peer.RemoteAddress}: TLS established.");

            FrameProtocol.Frame? frame;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // A client gets 12 seconds to send its first frame. This linked source is separate
                // from ct, so when it expires the OperationCanceledException fails the filter
                // below and is logged as a failed connection.
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                frame = await peer.ReadAsync(timeout.Token).ConfigureAwait(false);
            }

            // A null frame means the stream ended cleanly before any message arrived.
            if (frame is null)
            {
                Report($"Rendezvous: {peer.RemoteAddress} closed before Hello.");
                await peer.DisposeAsync().ConfigureAwait(false);
                return;
            }

            Report($"Message from {peer.RemoteAddress}: type {frame.Type} ({frame.Payload.Length} bytes).");
            if (frame.Type != TypeHello)
            {
                await peer.WriteJsonAsync(TypeError, new ErrorMessage { Message = "Expected a Hello message." }, ct).ConfigureAwait(false);
                await peer.DisposeAsync().ConfigureAwait(false);
                return;
            }

            // A null result covers a payload that is not a valid Hello; the peer gets an error
            // frame before it is closed.
            var hello = FrameProtocol.Parse<HelloMessage>(frame.Payload);
            if (hello is null)
            {
                await peer.WriteJsonAsync(TypeError, new ErrorMessage { Message = "Invalid Hello message." }, ct).ConfigureAwait(false);
                await peer.DisposeAsync().ConfigureAwait(false);
                return;
            }

            if (hello.Role == RoleHost)
            {
                await HandleHostAsync(peer, hello, ct).ConfigureAwait(false);
            }
            else
            {
                await HandleViewerAsync(peer, hello, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A stop during the handshake or the Hello still closes the connection.
            if (peer is not null)
            {
                await peer.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                client.Dispose();
            }
        }
        catch (Exception ex)
        {
            Report("Rendezvous connection failed: " + ex.Message);
            if (peer is not null)
            {
                await peer.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                client.Dispose();
            }
        }
    }

    /// <summary>
    /// Host registers over a long-lived connection, then runs its read loop -
    /// monitoring that connection - so the entry stays in the Rendezvous table
    /// until the host drops. When the host reports no public address, the address
    /// observed on the control connection is used instead.
    /// </summary>
    private async Task HandleHostAsync(PeerSocket peer, HelloMessage hello, CancellationToken ct)
    {
        // The id is trimmed before validation, so surrounding spaces are ignored while inner
        // spaces make it invalid; a null id becomes empty and is rejected.
        string id = (hello.Id ?? string.Empty).Trim();
        if (!IsValidId(id))
        {
            await peer.WriteJsonAsync(TypeError, new ErrorMessage { Message = "Host id is required." }, ct).ConfigureAwait(false);
            await peer.DisposeAsync().ConfigureAwait(false);
            Report($"Rendezvous: host registration rejected from {peer.RemoteAddress} (invalid id).");
            return;
        }

        // A re-registering host replaces its old entry (different TCP connection).
        if (_hosts.TryRemove(id, out var previous))
        {
            Report($"Rendezvous: host {id} re-registered; closing previous connection from {previous.Peer.RemoteAddress}.");
            await previous.DisposeAsync().ConfigureAwait(false);
        }

        // A host that omits PublicAddress is published with the IP part of the address its TLS
        // connection came from, which is the NAT's public side when the host sits behind one.
        string publicAddress = string.IsNullOrWhiteSpace(hello.PublicAddress)
            ? NetworkAddress.SplitHost(peer.RemoteAddress)
            : hello.PublicAddress.Trim();
        string lanAddress = (hello.LanAddress ?? string.Empty).Trim();
        // Relay precedence: first the address derived from where the host reached this server,
        // then the host's own RelayAddress if it holds a valid host and port, then the configured
        // relay. For example, a host that reached the rendezvous on port 5000 is told the relay is
        // on port 4999 of that same host.
        string relayAddress = DeriveRelayFromRendezvous(hello);
        if (relayAddress == string.Empty)
        {
            relayAddress = NormalizeEndpoint(hello.RelayAddress);
        }
        if (relayAddress == string.Empty)
        {
            relayAddress = _settings.ResolveRelayAddress();
        }

        // A port outside the valid range means the host has no direct listener.
        int directPort = hello.DirectPort is >= 1 and <= 65535 ? hello.DirectPort : 0;

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var entry = new HostEntry
        {
            Id = id,
            Peer = peer,
            HostName = (hello.HostName ?? string.Empty).Trim(),
            PublicAddress = publicAddress,
            LanAddress = lanAddress,
            DirectPort = directPort,
            RelayAddress = relayAddress,
            Version = hello.Version ?? string.Empty,
            Platform = hello.Platform ?? string.Empty,
            Web = hello.Web,
            ConnectedAt = now,
            LastSeen = now,
            RemoteAddress = peer.RemoteAddress,
        };
        // The indexer overwrites, so whichever registration for this id writes last is the one
        // viewers find.
        _hosts[id] = entry;

        Report($"Rendezvous: host {id} registered from {peer.RemoteAddress} " +
               $"(name={(entry.HostName == "" ? "-" : entry.HostName)}, public={publicAddress}, " +
               $"lan={(lanAddress == "" ? "-" : lanAddress)}, directPort={directPort}, " +
               $"relay={(relayAddress == "" ? "-" : relayAddress)}, version={(entry.Version == "" ? "-" : entry.Version)}, " +
               $"platform={(entry.Platform == "" ? "-" : entry.Platform)}).");
        // The ack echoes the values the server settled on, including a substituted public address
        // and the chosen relay, plus the keepalive timeout the host should stay within.
        await peer.WriteJsonAsync(TypeHelloAck, new
        {
            Ok = true,
            Error = string.Empty,
            Id = id,
            HostName = entry.HostName,
            PublicAddress = publicAddress,
            LanAddress = lanAddress,
            DirectPort = directPort,
            RelayAddress = relayAddress,
            Message = "registered",
            KeepAliveTimeoutSeconds = _settings.HostTimeoutSeconds,
        }, ct).ConfigureAwait(false);
        PersistHost(entry, online: true);
        AppendEvent("host_registered", new { id, hostName = entry.HostName, publicAddress, lanAddress, directPort,
            relayAddress, remoteAddress = peer.RemoteAddress });

        try
        {
            bool disconnectRequested = false;
            // The loop ends on a null frame (clean close), a Disconnect message or cancellation;
            // read and write errors go to the catch below.
            while (!ct.IsCancellationRequested && !disconnectRequested)
            {
                FrameProtocol.Frame? frame = await peer.ReadAsync(ct).ConfigureAwait(false);
                if (frame is null)
                {
                    Report($"Rendezvous: host {id} disconnected.");
                    break;
                }

                Report($"Message from host {id}: type {frame.Type} ({frame.Payload.Length} bytes).");
                // Any frame counts as activity, not only keepalives, so the cleanup loop expires
                // only a host that sent nothing at all for longer than HostTimeoutSeconds.
                entry.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                switch (frame.Type)
                {
                    case TypeKeepalive:
                        // The ack carries the same payload bytes back to the host.
                        await peer.WriteFrameAsync(TypeKeepaliveAck, frame.Payload, ct).ConfigureAwait(false);
                        break;
                    // A further Hello on the open connection updates the existing entry in place;
                    // one that cannot be parsed is ignored and the connection continues.
                    case TypeHello:
                        HelloMessage? update = FrameProtocol.Parse<HelloMessage>(frame.Payload);
                        if (update is null)
                        {
                            break;
                        }
                        UpdateHost(entry, update);
                        break;
                    case TypeDisconnect:
                        Report($"Rendezvous: host {id} requested disconnect.");
                        disconnectRequested = true;
                        break;
                    // A pong from the host is accepted silently; like any frame, it has already
                    // refreshed LastSeen above.
                    case TypeKeepaliveAck:
                        break;
                    default:
                        Report($"Rendezvous: ignoring message type {frame.Type} from host {id}.");
                        break;
                }
            }

            // Only remove if the host has not already been replaced by a new connection.
            if (_hosts.TryGetValue(id, out var current) && !ReferenceEquals(current, entry))
            {
                Report($"Rendezvous: old connection for host {id} closed after re-registration.");
                return;
            }

            // The key-value overload removes only while the id still maps to this exact entry,
            // which also covers a replacement made after the check above.
            _hosts.TryRemove(KeyValuePair.Create(id, entry));
            PersistHost(entry, online: false);
            AppendEvent("host_offline", new { id, reason = "disconnected", entry.LastSeen });
            Report($"Rendezvous: host {id} offline. Online hosts: {_hosts.Count}.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation from a server stop is swallowed by the empty handler above, leaving the
            // entry to StopAsync. Any other failure gets the same replacement check before the
            // entry is removed and marked offline, with the exception message as the reason.
            Report($"Rendezvous host {id} connection ended: {ex.Message}");
            if (_hosts.TryGetValue(id, out var current) && !ReferenceEquals(current, entry))
            {
                Report($"Rendezvous: old connection for host {id} failed after re-registration.");
                return;
            }

            _hosts.TryRemove(KeyValuePair.Create(id, entry));
            PersistHost(entry, online: false);
            AppendEvent("host_offline", new { id, reason = ex.Message, entry.LastSeen });
        }
        finally
        {
            // The peer is disposed on every exit from the read loop, including the early return
            // for a replaced connection.
            await peer.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Viewer connections are one-shot: validate the target, answer once, notify the host, log the
    /// request and close. A viewer never enters the host table.
    /// </summary>
    private async Task HandleViewerAsync(PeerSocket viewer, HelloMessage hello, CancellationToken ct)
    {
        string targetId = (hello.TargetId ?? string.Empty).Trim();
        if (!IsValidId(targetId))
        {
            await viewer.WriteJsonAsync(TypeError, new ErrorMessage { Message = "Viewer must provide a target id." }, ct).ConfigureAwait(false);
            await viewer.DisposeAsync().ConfigureAwait(false);
            Report($"Rendezvous: viewer rejected from {viewer.RemoteAddress} (invalid target id).");
            return;
        }

        // The viewer's own id is optional and is only passed on and logged; an empty value is
        // allowed.
        string viewerId = (hello.Id ?? string.Empty).Trim();
        // Where the viewer actually appears from, as observed over TLS. A viewer on
        // another network appears from its own public endpoint, so the host can
        // connect back to the true origin.
        string observedIp = NetworkAddress.SplitHost(viewer.RemoteAddress);
        int observedPort = NetworkAddress.SplitPort(viewer.RemoteAddress);

        Report($"Rendezvous: viewer request from {viewer.RemoteAddress} for id {targetId} " +
               $"(viewer={(viewerId == "" ? "-" : viewerId)}, web={hello.Web}).");

        // A missing host leaves host null, which selects the offline reply below and the relay
        // strategy.
        _hosts.TryGetValue(targetId, out HostEntry? host);

        // The host's registered relay is preferred; the configured relay is the fallback both for
        // a host without one and for an offline host.
        string relayAddress = host is { RelayAddress: not "" } ? host.RelayAddress : _settings.ResolveRelayAddress();
        string strategy = ChooseStrategy(host);

        // A UDP session is only offered when the host has a direct port and both
        // sides have a recent reflector registration.
        string udpToken = (hello.UdpToken ?? string.Empty).Trim();
        var viewerUdp = RecentViewerUdp(udpToken);
        var hostUdp = RecentHostUdp(targetId);
        // For example, a host with DirectPort 7000 that probed 30 seconds ago and a viewer that
        // probed with its token 10 seconds ago get a new session id. If either probe is missing or
        // too old, or the direct port is 0, the session is empty and the UDP address and port are
        // empty and zero.
        string sessionId = host is { DirectPort: > 0 } && hostUdp is not null && viewerUdp is not null
            ? UdpProbeProtocol.NewSessionId()
            : string.Empty;
        string udpAddress = sessionId == "" || hostUdp is null ? string.Empty : hostUdp.Address.ToString();
        int udpPort = sessionId == "" || hostUdp is null ? 0 : hostUdp.Port;

        // The offline reply sets Ok to false but still carries a relay address and the relay
        // strategy, so the viewer receives a fallback endpoint.
        if (host is null)
        {
            await viewer.WriteJsonAsync(TypeHelloAck, new
            {
                Ok = false,
                Error = $"Host {targetId} is offline.",
                Id = targetId,
                HostName = string.Empty,
                PublicAddress = string.Empty,
                LanAddress = string.Empty,
                DirectPort = 0,
                RelayAddress = relayAddress,
                UdpAddress = string.Empty,
                UdpPort = 0,
                SessionId = string.Empty,
                Strategy = StrategyRelay,
                KeepAliveTimeoutSeconds = _settings.HostTimeoutSeconds,
            }, ct).ConfigureAwait(false);
            Report($"Rendezvous: host {targetId} is offline; relay fallback {(relayAddress == "" ? "(none)" : relayAddress)} returned.");
        }
        else
        {
            // The viewer is answered before the host is notified, so a failed punch write cannot
            // change this reply.
            await viewer.WriteJsonAsync(TypeHelloAck, new
            {
                Ok = true,
                Error = string.Empty,
                Id = targetId,
                HostName = host.HostName,
                PublicAddress = host.PublicAddress,
                LanAddress = host.LanAddress,
                DirectPort = host.DirectPort,
                RelayAddress = relayAddress,
                UdpAddress = udpAddress,
                UdpPort = udpPort,
                SessionId = sessionId,
                Strategy = strategy,
                KeepAliveTimeoutSeconds = _settings.HostTimeoutSeconds,
            }, ct).ConfigureAwait(false);
            Report($"Rendezvous: returning host {targetId} to viewer: strategy={strategy}, " +
                   $"direct={(host.PublicAddress == "" ? "-" : host.PublicAddress)}:{host.DirectPort}, " +
                   $"udp={(udpAddress == "" ? "-" : $"{udpAddress}:{udpPort}")}, " +
                   $"relay={(relayAddress == "" ? "-" : relayAddress)}.");

            // The Rendezvous server tells the host about the viewer: it sends the
            // observed viewer address and the UDP session over the host's existing
            // control connection.
            await NotifyPunchAsync(host, viewerId, observedIp, observedPort, viewerUdp, sessionId)
                .ConfigureAwait(false);

            AppendEvent("viewer_request", new { targetId, viewerId, viewer = viewer.RemoteAddress,
                viewerUdp = viewerUdp?.ToString() ?? "", strategy, session = sessionId, web = hello.Web });
        }

        // Every viewer request, found or not, is appended to the request log before the viewer
        // connection is closed.
        AppendRequest(new { at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), viewerId,
            viewer = viewer.RemoteAddress, hostId = targetId, found = host != null, strategy,
            web = hello.Web });
        await viewer.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the punch request on the host's control connection, the same peer the host's read
    /// loop reads from. The write uses CancellationToken.None, so a server stop does not cancel it
    /// mid-frame. Any failure, such as a host connection that just closed, is logged and leaves
    /// PunchCount unchanged.
    /// </summary>
    private async Task NotifyPunchAsync(HostEntry host, string viewerId, string viewerAddress, int viewerPort, IPEndPoint? viewerUdp, string sessionId)
    {
        try
        {
            await host.Peer.WriteJsonAsync(TypePunchRequest, new
            {
                ViewerId = viewerId,
                ViewerHost = viewerAddress,
                ViewerPort = viewerPort,
                ViewerUdpHost = viewerUdp?.Address.ToString() ?? string.Empty,
                ViewerUdpPort = viewerUdp?.Port ?? 0,
                Session = sessionId,
                HostId = host.Id,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            }, CancellationToken.None).ConfigureAwait(false);
            host.PunchCount++;
            Report($"Rendezvous: punch request sent to host {host.Id} for viewer at {viewerAddress}:{viewerPort}" +
                   (sessionId == "" ? " (UDP unavailable)." : $" (UDP session {sessionId} to {viewerUdp})."));
            AppendEvent("punch_request", new { hostId = host.Id, viewerId, viewerAddress, viewerPort,
                viewerUdp = viewerUdp?.ToString() ?? "", session = sessionId });
        }
        catch (Exception ex)
        {
            Report($"Rendezvous: could not send punch request to host {host.Id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Folds a re-sent Hello into the existing entry instead of re-registering from
    /// scratch - the control connection stays up, so the host keeps its host id and
    /// viewers reach its new endpoint.
    /// </summary>
    private void UpdateHost(HostEntry entry, HelloMessage hello)
    {
        // Only valid, non-empty values that differ from the stored ones are applied, so a later
        // Hello cannot clear a field; Version, Platform, Web and the id are never changed here.
        // Each applied change is collected for the log line.
        var changes = new System.Collections.Generic.List<string>();
        if (hello.DirectPort is >= 1 and <= 65535 && hello.DirectPort != entry.DirectPort)
        {
            entry.DirectPort = hello.DirectPort;
            changes.Add($"directPort={entry.DirectPort}");
        }
        if (!string.IsNullOrWhiteSpace(hello.LanAddress) && hello.LanAddress != entry.LanAddress)
        {
            entry.LanAddress = hello.LanAddress;
            changes.Add("lanAddress=" + entry.LanAddress);
        }
        if (!string.IsNullOrWhiteSpace(hello.PublicAddress) && hello.PublicAddress != entry.PublicAddress)
        {
            entry.PublicAddress = hello.PublicAddress;
            changes.Add("publicAddress=" + entry.PublicAddress);
        }

        // The relay is normalized first, so a value without a valid host and port is treated as
        // absent.
        string relayAddress = NormalizeEndpoint(hello.RelayAddress);
        if (relayAddress != "" && relayAddress != entry.RelayAddress)
        {
            entry.RelayAddress = relayAddress;
            changes.Add("relayAddress=" + entry.RelayAddress);
        }
        if (!string.IsNullOrWhiteSpace(hello.HostName) && hello.HostName != entry.HostName)
        {
            entry.HostName = hello.HostName;
            changes.Add("hostName=" + entry.HostName);
        }

        Report($"Rendezvous: host {entry.Id} re-sent Hello" +
               (changes.Count > 0 ? " (" + string.Join(", ", changes) + ")" : " (no changes)") + ".");
        // The host file is rewritten even when nothing changed.
        PersistHost(entry, online: true);
    }

    private string ChooseStrategy(HostEntry? host)
    {
        if (host is null)
        {
            return StrategyRelay;
        }

        // A host without a direct port is always served on the Relay strategy.
        return host.DirectPort > 0 ? StrategyDirect : StrategyRelay;
    }

    private async Task CleanupLoopAsync(CancellationToken ct)
    {
        // Checks run at a quarter of the timeout, held between 5 and 60 seconds: a timeout of 90
        // gives 22 (integer division), 10 gives 5 and 600 gives 60. A host can therefore stay
        // listed up to one interval past its timeout.
        int interval = Math.Clamp(_settings.HostTimeoutSeconds / 4, 5, 60);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(interval), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Enumerating a ConcurrentDictionary while other tasks add or remove entries does not
            // throw; entries changed meanwhile may or may not be visited.
            foreach (var pair in _hosts)
            {
                // Removed only while the key still holds this entry, so a host that re-registered
                // meanwhile keeps its fresh entry and connection.
                if (now - pair.Value.LastSeen > _settings.HostTimeoutSeconds && _hosts.TryRemove(pair))
                {
                    HostEntry expired = pair.Value;
                    Report($"Rendezvous: host {expired.Id} expired after {now - expired.LastSeen}s without keepalive.");
                    PersistHost(expired, online: false);
                    AppendEvent("host_offline", new { id = expired.Id, reason = "keepalive timeout", expired.LastSeen });
                    // Disposing the entry closes the host's control connection, which ends its
                    // read loop in HandleHostAsync.
                    await expired.DisposeAsync().ConfigureAwait(false);
                }
            }

            // Stale UDP registrations: a host or viewer that stopped probing must
            // stop being handed out.
            foreach (var pair in _udpHosts)
            {
                // Host records are deleted after 120 seconds, although RecentHostUdp already stops
                // handing them out after 90.
                if (now - pair.Value.SeenAt > 120)
                {
                    _udpHosts.TryRemove(pair.Key, out _);
                }
            }
            foreach (var pair in _udpViewers)
            {
                if (now - pair.Value.SeenAt > 60)
                {
                    _udpViewers.TryRemove(pair.Key, out _);
                }
            }
        }
    }

    private static bool IsValidId(string? id)
    {
        // Allows 1 to 64 ASCII letters, digits, dots, underscores and hyphens, with no spaces or
        // slashes; a host id that passes is what later names the host's file.
        return id is not null && System.Text.RegularExpressions.Regex.IsMatch(id, @"^[A-Za-z0-9._-]{1,64}$");
    }

    /// <summary>The relay helper sits next to the Rendezvous server (control port - 1), so a host just reports where it reached the rendezvous.</summary>
    private static string DeriveRelayFromRendezvous(HelloMessage hello)
    {
        string host = (hello.RendezvousHost ?? string.Empty).Trim();
        if (host == string.Empty || hello.RendezvousPort <= 1 || hello.RendezvousPort > 65535)
        {
            return string.Empty;
        }
        // Only the host part of RendezvousHost is kept, and the relay port is RendezvousPort minus
        // 1; port 1 is excluded because it would give port 0.
        return NetworkAddress.FormatEndpoint(NetworkAddress.SplitHost(host), hello.RendezvousPort - 1);
    }

    private static string NormalizeEndpoint(string? endpoint)
    {
        // Gives a formatted endpoint only when both a host part and a port from 1 to 65535 can be
        // split out; anything else becomes empty.
        string raw = (endpoint ?? string.Empty).Trim();
        if (raw == string.Empty)
        {
            return string.Empty;
        }
        string ip = NetworkAddress.SplitHost(raw);
        int port = NetworkAddress.SplitPort(raw);
        return ip != string.Empty && port is >= 1 and <= 65535 ? NetworkAddress.FormatEndpoint(ip, port) : string.Empty;
    }

    /// <summary>
    /// Every message is passed to ServerLog with both the instance callback and the rendezvous log
    /// file path.
    /// </summary>
    private void Report(string message) => ServerLog.Write(_log, ServerPaths.RendezvousLogFile, message);

    /// <summary>
    /// Mirrors one host entry into its own JSON file, overwriting it each time, with Unix
    /// timestamps converted to local time text. The view is serialized with the shared JSON helper
    /// and reparsed only to write it indented. Errors are logged without the instance callback,
    /// since this method is static.
    /// </summary>
    private static void PersistHost(HostEntry entry, bool online)
    {
        var view = new
        {
            id = entry.Id,
            hostName = entry.HostName,
            publicAddress = entry.PublicAddress,
            lanAddress = entry.LanAddress,
            directPort = entry.DirectPort,
            relayAddress = entry.RelayAddress,
            version = entry.Version,
            platform = entry.Platform,
            web = entry.Web,
            online,
            connectedAt = DateTimeOffset.FromUnixTimeSeconds(entry.ConnectedAt).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
            lastSeen = DateTimeOffset.FromUnixTimeSeconds(entry.LastSeen).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
            remoteAddress = entry.RemoteAddress,
            punchCount = entry.PunchCount,
            updatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };
        try
        {
            string json = System.Text.Json.Nodes.JsonNode.Parse(FrameProtocol.Json(view))!
                .ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(ServerPaths.HostFile(entry.Id), json);
        }
        catch (Exception ex)
        {
            ServerLog.Write(null, ServerPaths.RendezvousLogFile, $"Rendezvous: could not persist host {entry.Id}: {ex.Message}");
        }
    }

    private static void AppendEvent(string name, object details)
    {
        // Each event becomes one line: local time, event name and the JSON details. Any failure is
        // swallowed, so event logging never interrupts connection handling.
        try
        {
            string json = System.Text.Encoding.UTF8.GetString(FrameProtocol.Json(details));
            ServerPaths.AppendLine(ServerPaths.RendezvousEventsFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {name} {json}");
        }
        catch
        {
        }
    }

    private static void AppendRequest(object request)
    {
        try
        {
            // Each request is written as one JSON line; failures are ignored for the same reason
            // as in AppendEvent.
            ServerPaths.AppendLine(ServerPaths.RendezvousRequestsFile, System.Text.Encoding.UTF8.GetString(FrameProtocol.Json(request)));
        }
        catch
        {
        }
    }

    /// <summary>On startup the in-memory host table is empty - all hosts are offline.</summary>
    private static void MarkPersistedHostsOffline()
    {
        try
        {
            // The outer catch covers a missing or unreadable directory, in which case no file is
            // marked.
            foreach (string file in System.IO.Directory.EnumerateFiles(ServerPaths.RendezvousHostsDirectory, "*.json"))
            {
                // A corrupt or half-written file is skipped, so the hosts after it are still marked offline.
                try
                {
                    var node = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(file));
                    if (node is not null)
                    {
                        // Only the online flag is rewritten; every other field in the file keeps
                        // its value.
                        node["online"] = false;
                        System.IO.File.WriteAllText(file, node.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shutdown order: cancel the token, stop the listener and close the UDP socket so that blocked
    /// waits return, close every host connection, then await the three background loops.
    /// Per-connection handler tasks are not awaited; they end through the cancelled token or their
    /// closed sockets.
    /// </summary>
    public async Task StopAsync()
    {
        // Returns at once if the server was never started or is already stopped.
        if (Interlocked.Exchange(ref _running, 0) == 0)
        {
            return;
        }

        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        try
        {
            // Closing the socket unblocks ReceiveFromAsync with ObjectDisposedException.
            _udp?.Dispose();
        }
        catch { }
        _udp = null;

        // Each registered host is marked offline in its file and its connection is closed here,
        // then the table is cleared, instead of relying on each host's read loop to remove itself.
        foreach (var entry in _hosts.Values)
        {
            PersistHost(entry, online: false);
            await entry.DisposeAsync().ConfigureAwait(false);
        }

        _hosts.Clear();

        foreach (Task? task in new[] { _acceptLoop, _udpLoop, _cleanupLoop })
        {
            if (task is null)
            {
                continue;
            }
            // Exceptions from the loops are ignored so that shutdown always finishes.
            try { await task.ConfigureAwait(false); } catch { }
        }
        // The UDP tables are cleared only after the UDP loop has ended, so no late probe refills
        // them.
        _udpHosts.Clear();
        _udpViewers.Clear();
        _acceptLoop = null;
        _udpLoop = null;
        _cleanupLoop = null;
        _cts?.Dispose();
        _cts = null;
        Report("Rendezvous stopped.");
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>Newest UDP-reflector registration a peer announced (host or viewer role).</summary>
    private sealed class UdpEndpoint
    {
        public required IPEndPoint EndPoint { get; init; }
        /// <summary>
        /// Unix seconds when the probe arrived, compared against the current Unix seconds for the
        /// 60, 90 and 120 second limits.
        /// </summary>
        public long SeenAt { get; init; }
    }

    /// <summary>
    /// One registered host together with its open control connection. The entry owns that
    /// connection: disposing the entry disposes the peer.
    /// </summary>
    private sealed class HostEntry : IAsyncDisposable
    {
        public required string Id { get; init; }
        public required PeerSocket Peer { get; init; }
        public string HostName { get; set; } = string.Empty;
        public string PublicAddress { get; set; } = string.Empty;
        public string LanAddress { get; set; } = string.Empty;
        public int DirectPort { get; set; }
        public string RelayAddress { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public bool Web { get; set; }
        public long ConnectedAt { get; set; }
        /// <summary>
        /// Unix seconds of the host's last frame, set at registration and on every frame; the
        /// cleanup loop expires the host based on this value.
        /// </summary>
        public long LastSeen { get; set; }
        /// <summary>
        /// Number of punch requests written successfully to this host; it is saved in the host
        /// file.
        /// </summary>
        public int PunchCount { get; set; }
        /// <summary>The remote address of the control connection this host registered on.</summary>
        public string RemoteAddress { get; set; } = string.Empty;

        public ValueTask DisposeAsync() => Peer.DisposeAsync();
    }

    /// <summary>
    /// One Hello shape serves both roles: hosts fill Id and their addresses, while viewers fill
    /// TargetId and optionally UdpToken.
    /// </summary>
    private sealed class HelloMessage
    {
        public int Role { get; set; }
        public string Id { get; set; } = string.Empty;
        public string TargetId { get; set; } = string.Empty;
        /// <summary>Where the peer reached the Rendezvous server; used to derive the relay endpoint.</summary>
        public string RendezvousHost { get; set; } = string.Empty;
        /// <summary>
        /// Port the peer used to reach this server; the relay is derived as this port minus 1 when
        /// the value lies between 2 and 65535.
        /// </summary>
        public int RendezvousPort { get; set; }
        public string Version { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string LanAddress { get; set; } = string.Empty;
        public string PublicAddress { get; set; } = string.Empty;
        public string HostName { get; set; } = string.Empty;
        public string RelayAddress { get; set; } = string.Empty;
        public bool Web { get; set; }
        /// <summary>The host's own direct-link listener port (0 if no direct listener).</summary>
        public int DirectPort { get; set; }
        /// <summary>Per-connection UDP token used to look up the viewer's reflector registration.</summary>
        public string UdpToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// Payload of the Error frames sent before a rejected connection is closed.
    /// </summary>
    private sealed class ErrorMessage
    {
        public string Message { get; set; } = string.Empty;
    }
}
