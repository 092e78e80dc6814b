/*
 * Resolves where the relay and rendezvous server keeps its settings, logs, certificates and
 * per-host records, all under one folder in the user's roaming application data. The directory
 * properties create their folder on every read, so any path built from them lands in an existing
 * directory; the file paths themselves are not created.
 */
using System;
using System.IO;

namespace WeldaTec.App.Server;

public static class ServerPaths {
    public static string DataDirectory {
        get {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ozeki", "OzekiDesk", "Relay");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    public static string SettingsFile => Path.Combine(DataDirectory, "server.json");
    public static string RelayLogFile => Path.Combine(DataDirectory, "relay.log");
    public static string RendezvousLogFile => Path.Combine(DataDirectory, "rendezvous.log");
    public static string RelayCertificateFile => Path.Combine(DataDirectory, "relay.pfx");
    public static string RendezvousCertificateFile => Path.Combine(DataDirectory, "rendezvous.pfx");
    public static string RendezvousDirectory {
        get {
            string directory = Path.Combine(DataDirectory, "rendezvous");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    public static string RendezvousHostsDirectory {
        get {
            string directory = Path.Combine(RendezvousDirectory, "hosts");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    public static string RendezvousEventsFile => Path.Combine(RendezvousDirectory, "events.txt");
    public static string RendezvousRequestsFile => Path.Combine(RendezvousDirectory, "requests.txt");
    /// <summary>
    /// The id is joined as given, so "abc" maps to rendezvous/hosts/abc.json.
    /// </summary>
    public static string HostFile(string id) => Path.Combine(RendezvousHostsDirectory, id + ".json");

    public static void AppendLine(string file, string line) {
        // Each call opens the file, appends one line ending in the platform newline and closes it
        // again; any failure is swallowed, so a logging call never throws to its caller.
        try { File.AppendAllText(file, line + Environment.NewLine); } catch { }
    }
}
