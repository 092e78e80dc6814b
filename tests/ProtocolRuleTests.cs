/*
 * Exercises the shared wire rules directly on in-memory streams and strings, with no server
 * running: FrameProtocol's length-prefixed frames, NetworkAddress's host and port handling, and
 * UdpProbeProtocol's text probes.
 */
using WeldaTec.App.Server;
using Xunit;

namespace WeldaTec.Tests;

public class ProtocolRuleTests
{
    /// <summary>
    /// Each header is read big-endian as a signed length, so {2,0,0,1} is 0x02000001 (33,554,433,
    /// one past the limit), and every case must throw InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0, 0, 0, 0 })]             // no room for the type byte
    [InlineData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })] // negative
    [InlineData(new byte[] { 2, 0, 0, 1 })]             // one past MaxFrameSize
    public async Task FrameWithBadLengthIsRejected(byte[] header)
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => FrameProtocol.ReadAsync(new MemoryStream(header), default));
    }

    [Fact]
    public async Task FrameLengthCountsTheTypeByteAndEndsAreTold()
    {
        var written = new MemoryStream();
        // The length 3 counts the type byte 21 plus the two payload bytes, and it is written
        // big-endian ahead of them.
        await FrameProtocol.WriteAsync(written, 21, [7, 8], default);
        Assert.Equal(new byte[] { 0, 0, 0, 3, 21, 7, 8 }, written.ToArray());

        // An empty stream is a clean end and yields null. A header cut after two bytes, or a body
        // one byte short, throws EndOfStreamException.
        Assert.Null(await FrameProtocol.ReadAsync(new MemoryStream(), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => FrameProtocol.ReadAsync(new MemoryStream([0, 0]), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => FrameProtocol.ReadAsync(new MemoryStream([0, 0, 0, 3, 21, 7]), default));
    }

    /// <summary>
    /// A bracketed IPv6 host loses its brackets, surrounding spaces are trimmed, and a missing,
    /// unclosed or non-numeric port gives 0.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1:9014", "127.0.0.1", 9014)]
    [InlineData("[::1]:9014", "::1", 9014)]
    [InlineData(" relay.local ", "relay.local", 0)]
    [InlineData("[::1]", "::1", 0)]
    [InlineData("[::1", "[::1", 0)]
    [InlineData("relay.local:port", "relay.local", 0)]
    public void EndpointSplitsIntoHostAndPort(string endpoint, string host, int port)
    {
        Assert.Equal(host, NetworkAddress.SplitHost(endpoint));
        Assert.Equal(port, NetworkAddress.SplitPort(endpoint));
    }

    [Fact]
    public void Ipv6HostIsBracketedSoThePortStaysSeparable()
    {
        Assert.Equal("[::1]:9014", NetworkAddress.FormatEndpoint("::1", 9014));
        Assert.Equal("relay.local:9014", NetworkAddress.FormatEndpoint("relay.local", 9014));
    }

    /// <summary>
    /// These are rejected in turn: a missing key, an unknown kind, a different first word, and an
    /// empty probe.
    /// </summary>
    [Theory]
    [InlineData(UdpProbeProtocol.Prefix + " host")]
    [InlineData(UdpProbeProtocol.Prefix + " relay id-1")]
    [InlineData("ozku1 host id-1")]
    [InlineData("")]
    public void MalformedProbeIsRejected(string probe)
    {
        Assert.False(UdpProbeProtocol.TryParseProbe(probe, out _, out _));
    }

    [Fact]
    public void ProbeKeyIsBoundedAndExtraWordsAreIgnored()
    {
        // A 129-character key is refused, while surrounding spaces and a fourth word still parse
        // to kind and key.
        Assert.False(UdpProbeProtocol.TryParseProbe(UdpProbeProtocol.Prefix + " host " + new string('k', 129), out _, out _));
        Assert.True(UdpProbeProtocol.TryParseProbe(" " + UdpProbeProtocol.Prefix + " viewer tok extra ", out string kind, out string key));
        Assert.Equal(("viewer", "tok"), (kind, key));
    }
}
