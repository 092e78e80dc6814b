/*
 * Wraps an accepted TCP client in a server-side TLS stream and reads and writes frames over it.
 * AcceptAsync tunes the socket, completes a TLS 1.2 or 1.3 handshake without asking for a client
 * certificate, and records the remote endpoint text. A semaphore serializes writes so concurrent
 * senders cannot interleave frame bytes; reads take no lock, so they assume one reader.
 * DisposeAsync does its cleanup at most once.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace WeldaTec.App.Server;

internal sealed class PeerSocket : IAsyncDisposable
{
    /// <summary>
    /// Single-permit gate held for the whole of one frame write.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// 0 until disposal and set atomically to 1, so disposal runs once and IsAlive reports false
    /// afterwards.
    /// </summary>
    private int _disposed;

    private PeerSocket(SslStream stream, TcpClient client, string remoteAddress)
    {
        Stream = stream;
        Client = client;
        RemoteAddress = remoteAddress;
    }

    public SslStream Stream { get; }
    public TcpClient Client { get; }
    public string RemoteAddress { get; }

    public bool IsAlive
    {
        get
        {
            if (_disposed != 0 || !Client.Connected) return false;
            try
            {
                // A readable socket with no data is an orderly remote close.
                var socket = Client.Client;
                return !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch
            {
                return false;
            }
        }
    }

    public static async Task<PeerSocket> AcceptAsync(TcpClient client, X509Certificate2 certificate, CancellationToken ct)
    {
        client.NoDelay = true;
        client.ReceiveBufferSize = 256 * 1024;
        client.SendBufferSize = 256 * 1024;
        // Keep-alive is best effort; a failure to set it is ignored.
        try { client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); }
        catch { }

        var stream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
        await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = certificate,
            ClientCertificateRequired = false,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        }, ct).ConfigureAwait(false);

        // RemoteAddress falls back to "unknown" when the endpoint is not an IP endpoint.
        var endpoint = client.Client.RemoteEndPoint as System.Net.IPEndPoint;
        string remote = endpoint is null ? "unknown" : NetworkAddress.FormatEndpoint(endpoint.Address.ToString(), endpoint.Port);
        return new PeerSocket(stream, client, remote);
    }

    public Task<FrameProtocol.Frame?> ReadAsync(CancellationToken ct) =>
        FrameProtocol.ReadAsync(Stream, ct);

    public async Task WriteFrameAsync(int type, byte[] payload, CancellationToken ct)
    {
        // If cancelled while waiting, this throws before the try, so the finally never releases a
        // permit it did not take.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FrameProtocol.WriteAsync(Stream, type, payload, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task WriteJsonAsync<T>(int type, T value, CancellationToken ct)
    {
        byte[] payload = FrameProtocol.Json(value);
        await WriteFrameAsync(type, payload, ct).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // The stream is disposed before the client, and each step's errors are ignored so the
        // later steps still run.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { await Stream.DisposeAsync().ConfigureAwait(false); } catch { }
        try { Client.Dispose(); } catch { }
        _writeLock.Dispose();
    }
}
