using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldaTec.App.Server;
using Xunit;

// Tests share the process environment (the data folder, PATH), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldaTec.Tests;

internal static class TestData
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("weldatec-tests-").FullName;

    /// <summary>
    /// ServerPaths writes under ApplicationData, which is $XDG_CONFIG_HOME here; pointing it at a
    /// temp folder keeps the run out of the user's folder and the checkout.
    /// </summary>
    [ModuleInitializer]
    internal static void PointDataFolderAtTemp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Folder, recursive: true);
    }

    public static string NewId(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    public static JsonNode HostFile(string id) => JsonNode.Parse(File.ReadAllText(ServerPaths.HostFile(id)))!;

    /// <summary>
    /// A server's start on a port that another listener holds fails; the same server started again
    /// once the port is free must listen on it.
    /// </summary>
    public static async Task AssertStartsAgainAfterFailedStartAsync<T>(Func<int, T> create, Func<T, Task> start, Func<T, int> port)
        where T : IAsyncDisposable
    {
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        int busyPort = ((IPEndPoint)busy.LocalEndpoint).Port;
        await using var server = create(busyPort);
        await Assert.ThrowsAsync<SocketException>(() => start(server));
        busy.Stop();
        await start(server);
        Assert.Equal(busyPort, port(server));
    }

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}

/// <summary>Both servers started as MainWindow.StartServersAsync starts them, on loopback.</summary>
internal sealed class Servers : IAsyncDisposable
{
    private Servers(RelayServer relay, RendezvousServer rendezvous, ServerSettings settings)
    {
        Relay = relay;
        Rendezvous = rendezvous;
        Settings = settings;
    }

    public RelayServer Relay { get; }
    public RendezvousServer Rendezvous { get; }
    public ServerSettings Settings { get; }

    public static async Task<Servers> StartAsync()
    {
        var relay = new RelayServer("127.0.0.1", 0, _ => { });
        await relay.StartAsync();
        var settings = new ServerSettings { BindAddress = "127.0.0.1", RelayAddress = "127.0.0.1:" + relay.Port };
        var rendezvous = new RendezvousServer(settings.BindAddress, 0, settings, _ => { });
        await rendezvous.StartAsync();
        return new Servers(relay, rendezvous, settings);
    }

    /// <summary>A host registered on the rendezvous server, its Hello answered.</summary>
    public async Task<TestClient> RegisterHostAsync(string id, int directPort)
    {
        var host = await TestClient.ConnectAsync(Rendezvous.Port);
        await host.SendAsync(FrameProtocol.MsgHello, new { Role = 0, Id = id, DirectPort = directPort });
        var (type, ack) = await host.ReceiveAsync();
        Assert.Equal(FrameProtocol.MsgRendezvousResponse, type);
        Assert.True(ack.GetProperty("Ok").GetBoolean());
        return host;
    }

    /// <summary>A viewer's Hello to the rendezvous server: the answer and the viewer's local port.</summary>
    public async Task<(int Type, JsonElement Body, int ViewerPort)> AskAsync(object hello)
    {
        await using var viewer = await TestClient.ConnectAsync(Rendezvous.Port);
        await viewer.SendAsync(FrameProtocol.MsgHello, hello);
        var (type, body) = await viewer.ReceiveAsync();
        return (type, body, ((IPEndPoint)viewer.Tcp.Client.LocalEndPoint!).Port);
    }

    public async ValueTask DisposeAsync()
    {
        await Rendezvous.StopAsync();
        await Relay.StopAsync();
    }
}

/// <summary>A TLS peer that accepts the servers' self-signed certificate and speaks FrameProtocol.</summary>
internal sealed class TestClient : IAsyncDisposable
{
    private TestClient(TcpClient tcp, SslStream tls)
    {
        Tcp = tcp;
        Tls = tls;
    }

    public TcpClient Tcp { get; }
    public SslStream Tls { get; }

    private static CancellationToken Timeout => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    public static async Task<TestClient> ConnectAsync(int port)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync("localhost");
        return new TestClient(tcp, tls);
    }

    public Task SendAsync(int type, object message) => FrameProtocol.WriteJsonAsync(Tls, type, message, Timeout);

    public async Task<(int Type, JsonElement Body)> ReceiveAsync()
    {
        var frame = await FrameProtocol.ReadAsync(Tls, Timeout) ?? throw new EndOfStreamException();
        return (frame.Type, JsonDocument.Parse(frame.Payload).RootElement);
    }

    /// <summary>Sends a keepalive and checks that the same payload comes back as its ack.</summary>
    public async Task KeepaliveAsync()
    {
        byte[] payload = Guid.NewGuid().ToByteArray();
        await FrameProtocol.WriteAsync(Tls, FrameProtocol.MsgPing, payload, Timeout);
        var pong = await FrameProtocol.ReadAsync(Tls, Timeout);
        Assert.Equal(FrameProtocol.MsgPong, pong!.Type);
        Assert.Equal(payload, pong.Payload);
    }

    public async ValueTask DisposeAsync()
    {
        await Tls.DisposeAsync();
        Tcp.Dispose();
    }
}
