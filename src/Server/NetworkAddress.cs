/*
 * Helpers for host and port text in host:port or [ipv6]:port form, plus a best-effort lookup of
 * this machine's IPv4 address.
 */
using System.Net;
using System.Net.Sockets;

namespace WeldaTec.App.Server;

internal static class NetworkAddress
{
    public static string GetLocalIPv4()
    {
        try
        {
            // Connecting a UDP socket sends no packet, but the OS picks the local interface it
            // would route through, and that address is read back. Failures fall through to the DNS
            // lookup.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(new IPEndPoint(IPAddress.Parse("8.8.8.8"), 65_530));
            if (socket.LocalEndPoint is IPEndPoint endpoint)
                return endpoint.Address.ToString();
        }
        catch
        {
        }

        try
        {
            // Returns the first non-loopback IPv4 address of the host name, or an empty string if
            // none is found.
            foreach (var address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                    return address.ToString();
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    public static string SplitHost(string endpoint)
    {
        string value = endpoint.Trim();
        // Bracketed form: "[::1]:5000" gives "::1"; an empty "[]" or a missing bracket returns the
        // input unchanged.
        if (value.StartsWith('['))
        {
            int bracket = value.IndexOf(']');
            return bracket > 1 ? value.Substring(1, bracket - 1) : value;
        }

        int separator = value.LastIndexOf(':');
        return separator > 0 ? value[..separator] : value;
    }

    public static int SplitPort(string endpoint)
    {
        string value = endpoint.Trim();
        if (value.StartsWith('['))
        {
            int bracket = value.IndexOf(']');
            // The port starts two characters after the bracket, skipping the colon; any parse
            // failure gives 0.
            return bracket > 1 && bracket + 2 <= value.Length &&
                   int.TryParse(value[(bracket + 2)..], out int bracketedPort)
                ? bracketedPort
                : 0;
        }

        int separator = value.LastIndexOf(':');
        return separator > 0 && int.TryParse(value[(separator + 1)..], out int port) ? port : 0;
    }

    public static string FormatEndpoint(string host, int port)
    {
        // Any colon is taken to mean IPv6, which gets brackets.
        return host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
    }
}
