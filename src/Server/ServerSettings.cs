using System;
using System.IO;
using System.Text.Json;

namespace WeldaTec.App.Server;

public sealed class ServerSettings {
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions JsonOptionsIndented = new() { WriteIndented = true };

    /// <summary>
    /// Any read or parse failure falls back to defaults; only a missing settings file is written with them.
    /// </summary>
    public static ServerSettings Load() {
        bool exists = File.Exists(ServerPaths.SettingsFile);
        try {
            if (exists) {
                ServerSettings? parsed = JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(ServerPaths.SettingsFile), JsonOptions);
                if (parsed != null) return parsed.Normalize();
            }
        } catch { }
        ServerSettings settings = new();
        // Writing the defaults back gives a fresh install an editable file; a file that is there but
        // does not read or parse (a typo, a lock) keeps the user's values for the next start.
        if (!exists) settings.Normalize().Save();
        return settings;
    }

    public void Save() {
        try { File.WriteAllText(ServerPaths.SettingsFile, JsonSerializer.Serialize(this, JsonOptionsIndented)); } catch { }
    }

    /// <summary>
    /// Out-of-range values are reset to defaults rather than clamped, e.g. a timeout of 5 becomes
    /// 90, not 10.
    /// </summary>
    public ServerSettings Normalize() {
        if (string.IsNullOrWhiteSpace(BindAddress)) BindAddress = "0.0.0.0";
        if (RelayPort is < 1 or > 65535) RelayPort = 9013;
        if (RendezvousPort is < 1 or > 65535) RendezvousPort = 9014;
        if (HostTimeoutSeconds is < 10 or > 3600) HostTimeoutSeconds = 90;
        return this;
    }

    /// <summary>
    /// An explicit RelayAddress is returned as written, without the port being appended.
    /// </summary>
    public string ResolveRelayAddress() {
        if (!string.IsNullOrWhiteSpace(RelayAddress)) return RelayAddress.Trim();
        string local = NetworkAddress.GetLocalIPv4();
        if (string.IsNullOrWhiteSpace(local)) local = "127.0.0.1";
        return local + ":" + RelayPort.ToString();
    }

    public string BindAddress { get; set; } = "0.0.0.0";
    public int RelayPort { get; set; } = 9013;
    public int RendezvousPort { get; set; } = 9014;
    public string RelayAddress { get; set; } = string.Empty;
    public int HostTimeoutSeconds { get; set; } = 90;
    public bool OpenFirewall { get; set; } = true;
}
