/*
 * Parses UDP text probes of the form "OZKU1 kind key" and builds the reply, which echoes back the
 * address and port the server saw for the sender.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace WeldaTec.App.Server;

internal static class UdpProbeProtocol
{
    public const string Prefix = "OZKU1";

    public static bool TryParseProbe(string text, out string kind, out string key)
    {
        kind = string.Empty;
        key = string.Empty;
        string[] parts = (text ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || !parts[0].Equals(Prefix, StringComparison.Ordinal))
            return false;
        kind = parts[1];
        key = parts[2];
        // Words after the key are ignored; kind must be host or viewer, and the key 1 to 128
        // characters.
        return (kind == "host" || kind == "viewer") && key.Length > 0 && key.Length <= 128;
    }

    public static byte[] BuildReply(IPEndPoint observed)
    {
        return Encoding.ASCII.GetBytes(Prefix + " OK " + observed.Address + " " + observed.Port + "\n");
    }

    public static string NewSessionId()
    {
        // Eight random bytes give a 16-character lowercase hex id.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    }
}
