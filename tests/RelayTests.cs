/*
 * Drives a RelayServer over TLS through TestClient. A host waits under its id, a viewer naming
 * that id is paired with it, and bytes then flow unframed both ways; the other tests check that
 * the certificate survives a restart and that a failed start can be retried.
 */
using WeldaTec.App.Server;
using Xunit;
using static WeldaTec.Tests.TestData;

namespace WeldaTec.Tests;

public class RelayTests
{
    [Fact]
    public async Task WaitingHostIsBridgedToViewer()
    {
        await using var servers = await Servers.StartAsync();
        string id = NewId("relay-host");
        await using var host = await TestClient.ConnectAsync(servers.Relay.Port);
        await host.SendAsync(FrameProtocol.MsgHello, new { Role = 0, Id = id });
        // The host gets no answer until a viewer arrives, so the relay's host count is polled to
        // know that the host is registered.
        await WaitUntilAsync(() => servers.Relay.HostCount == 1);

        await using var viewer = await TestClient.ConnectAsync(servers.Relay.Port);
        await viewer.SendAsync(FrameProtocol.MsgHello, new { Role = 1, TargetId = id });
        // Both sides receive a Hello when paired; after that the TLS streams carry raw bytes, not
        // frames.
        Assert.Equal(FrameProtocol.MsgHello, (await host.ReceiveAsync()).Type);
        Assert.Equal(FrameProtocol.MsgHello, (await viewer.ReceiveAsync()).Type);

        await AssertPassesAsync(host, viewer, [1, 2, 3]);
        await AssertPassesAsync(viewer, host, [4, 5]);

        // The host is paired now, so nothing waits under its id.
        await using var late = await TestClient.ConnectAsync(servers.Relay.Port);
        await late.SendAsync(FrameProtocol.MsgHello, new { Role = 1, TargetId = id });
        Assert.Equal(FrameProtocol.MsgError, (await late.ReceiveAsync()).Type);
    }

    [Fact]
    public async Task SecondStartLoadsTheSavedCertificate()
    {
        // Deleting the file forces the first start to create and save the certificate, and an
        // equal thumbprint on the second start shows it was loaded back.
        File.Delete(ServerPaths.RelayCertificateFile);
        string first = await RelayThumbprintAsync();
        Assert.True(File.Exists(ServerPaths.RelayCertificateFile));
        Assert.Equal(first, await RelayThumbprintAsync());
    }

    [Fact]
    public Task StartsAgainAfterAFailedStart() =>
        AssertStartsAgainAfterFailedStartAsync(port => new RelayServer("127.0.0.1", port, _ => { }), relay => relay.StartAsync(), relay => relay.Port);

    private static async Task AssertPassesAsync(TestClient from, TestClient to, byte[] bytes)
    {
        await from.Tls.WriteAsync(bytes);
        await from.Tls.FlushAsync();
        var received = new byte[bytes.Length];
        // The read is bounded to ten seconds, so a bridge that drops bytes fails the test instead
        // of hanging it.
        await to.Tls.ReadExactlyAsync(received).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(bytes, received);
    }

    private static async Task<string> RelayThumbprintAsync()
    {
        var relay = new RelayServer("127.0.0.1", 0, _ => { });
        await relay.StartAsync();
        try
        {
            await using var client = await TestClient.ConnectAsync(relay.Port);
            return client.Tls.RemoteCertificate!.GetCertHashString();
        }
        finally
        {
            await relay.StopAsync();
        }
    }
}
