/*
 * Exercises RendezvousServer through TestClient and raw UdpClient sockets, with the relay address
 * taken from Servers.StartAsync. It covers host registration with its host file and events log,
 * keepalives, a second Hello that updates the host, and disconnect. It also covers the strategy a
 * viewer is told, the punch request sent to the host, and the UDP reflector that links probes to a
 * session.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WeldaTec.App.Server;
using Xunit;
using static WeldaTec.Tests.TestData;

namespace WeldaTec.Tests;

public class RendezvousTests
{
    [Fact]
    public async Task HostRegistersKeepsAliveUpdatesAndDisconnects()
    {
        await using var servers = await Servers.StartAsync();
        string id = NewId("host");
        await using var host = await servers.RegisterHostAsync(id, directPort: 0);

        // The keepalive is answered after the host file and the event are written.
        await host.KeepaliveAsync();
        Assert.True(HostFile(id)["online"]!.GetValue<bool>());
        Assert.Contains(File.ReadLines(ServerPaths.RendezvousEventsFile), line => line.Contains(" host_registered ") && line.Contains(id));

        // A later Hello on the same connection updates the stored host without a reply, so the
        // keepalive round trip is what orders the file reads after it.
        await host.SendAsync(FrameProtocol.MsgHello, new { Role = 0, Id = id, HostName = "renamed", DirectPort = 40000 });
        await host.KeepaliveAsync();
        Assert.Equal(40000, HostFile(id)["directPort"]!.GetValue<int>());
        Assert.Equal("renamed", HostFile(id)["hostName"]!.GetValue<string>());

        await host.SendAsync(FrameProtocol.MsgDisconnect, new { });
        // Disconnect makes the server close the stream, so ReadAsync sees a clean end (null), and
        // the host file stays but is marked offline.
        Assert.Null(await FrameProtocol.ReadAsync(host.Tls, default));
        Assert.False(HostFile(id)["online"]!.GetValue<bool>());
        Assert.Equal(0, servers.Rendezvous.HostCount);
    }

    [Fact]
    public async Task ViewerGetsStrategyAndHostGetsPunchRequest()
    {
        await using var servers = await Servers.StartAsync();
        string directId = NewId("direct"), relayId = NewId("relayed");
        await using var direct = await servers.RegisterHostAsync(directId, directPort: 40000);
        await using var relayed = await servers.RegisterHostAsync(relayId, directPort: 0);

        var (type, answer, viewerPort) = await servers.AskAsync(new { Role = 1, Id = "viewer-1", TargetId = directId });
        Assert.Equal(FrameProtocol.MsgRendezvousResponse, type);
        Assert.True(answer.GetProperty("Ok").GetBoolean());
        // A host with a nonzero DirectPort is offered direct, with that port in the answer.
        Assert.Equal("direct", answer.GetProperty("Strategy").GetString());
        Assert.Equal(40000, answer.GetProperty("DirectPort").GetInt32());
        var (punchType, punch) = await direct.ReceiveAsync();
        Assert.Equal(FrameProtocol.MsgPunchRequest, punchType);
        Assert.Equal("viewer-1", punch.GetProperty("ViewerId").GetString());
        // The punch request carries the viewer's address and TCP source port as the server saw
        // them, which AskAsync reports as ViewerPort.
        Assert.Equal("127.0.0.1", punch.GetProperty("ViewerHost").GetString());
        Assert.Equal(viewerPort, punch.GetProperty("ViewerPort").GetInt32());

        (_, answer, _) = await servers.AskAsync(new { Role = 1, TargetId = relayId });
        Assert.True(answer.GetProperty("Ok").GetBoolean());
        // A host registered with DirectPort 0 gives the relay strategy instead.
        Assert.Equal("relay", answer.GetProperty("Strategy").GetString());

        (_, answer, _) = await servers.AskAsync(new { Role = 1, TargetId = NewId("nobody") });
        // An unknown target still gets a response, not an error: Ok is false, and the relay
        // address from the settings comes along.
        Assert.False(answer.GetProperty("Ok").GetBoolean());
        Assert.Equal(servers.Settings.RelayAddress, answer.GetProperty("RelayAddress").GetString());

        (type, _, _) = await servers.AskAsync(new { Role = 1, TargetId = "" });
        // An empty TargetId is answered with MsgError instead of a rendezvous response.
        Assert.Equal(FrameProtocol.MsgError, type);
    }

    [Fact]
    public async Task UdpReflectorAnswersProbesAndOffersSession()
    {
        await using var servers = await Servers.StartAsync();
        string id = NewId("udp-host"), token = NewId("token");
        using var hostUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var viewerUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int hostUdpPort = ((IPEndPoint)hostUdp.Client.LocalEndPoint!).Port;
        int viewerUdpPort = ((IPEndPoint)viewerUdp.Client.LocalEndPoint!).Port;

        // The reflector answers a host probe with the prefix, OK, the address and port it saw, and
        // a newline. This probe comes before the host's TCP registration.
        Assert.Equal($"{UdpProbeProtocol.Prefix} OK 127.0.0.1 {hostUdpPort}\n",
            await ProbeAsync(hostUdp, servers.Rendezvous.Port, $"{UdpProbeProtocol.Prefix} host {id}"));
        // Only the arrival of the viewer's reply matters here; its UDP port turns up later in the
        // host's punch request.
        await ProbeAsync(viewerUdp, servers.Rendezvous.Port, $"{UdpProbeProtocol.Prefix} viewer {token}");

        await using var host = await servers.RegisterHostAsync(id, directPort: 40000);
        // Passing the probed token makes the answer carry a non-empty SessionId and the host's UDP
        // endpoint as seen by the reflector.
        var (_, answer, _) = await servers.AskAsync(new { Role = 1, TargetId = id, UdpToken = token });
        string session = answer.GetProperty("SessionId").GetString()!;
        Assert.NotEqual("", session);
        Assert.Equal("127.0.0.1", answer.GetProperty("UdpAddress").GetString());
        Assert.Equal(hostUdpPort, answer.GetProperty("UdpPort").GetInt32());

        var (_, punch) = await host.ReceiveAsync();
        // The host is handed the same session and the viewer's UDP port from its probe.
        Assert.Equal(session, punch.GetProperty("Session").GetString());
        Assert.Equal(viewerUdpPort, punch.GetProperty("ViewerUdpPort").GetInt32());
    }

    [Fact]
    public Task StartsAgainAfterAFailedStart() =>
        AssertStartsAgainAfterFailedStartAsync(
            port => new RendezvousServer("127.0.0.1", port, new ServerSettings { RelayAddress = "127.0.0.1:1" }, _ => { }),
            rendezvous => rendezvous.StartAsync(), rendezvous => rendezvous.Port);

    private static async Task<string> ProbeAsync(UdpClient client, int port, string probe)
    {
        await client.SendAsync(Encoding.ASCII.GetBytes(probe), new IPEndPoint(IPAddress.Loopback, port));
        // The reply is awaited for ten seconds at most, so a lost datagram fails the test rather
        // than hanging it.
        var reply = await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return Encoding.ASCII.GetString(reply.Buffer);
    }
}
