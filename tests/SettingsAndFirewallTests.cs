/*
 * Checks that ServerSettings.Load writes defaults, resets out-of-range values and leaves a broken
 * file untouched. It also checks that ServerFirewall.EnsureServerRules runs the firewall command
 * found first on PATH, logging each rule, and skips all rules when OpenFirewall is false.
 */
using System.Text.Json.Nodes;
using WeldaTec.App.Server;
using Xunit;

namespace WeldaTec.Tests;

public class SettingsAndFirewallTests
{
    [Fact]
    public void LoadWritesDefaultsAndResetsOutOfRangeValues()
    {
        File.Delete(ServerPaths.SettingsFile);
        // With no file, Load returns the defaults and writes them out, and the file's
        // RendezvousPort of 9014 confirms the write.
        Assert.Equal(9013, ServerSettings.Load().RelayPort);
        Assert.Equal(9014, JsonNode.Parse(File.ReadAllText(ServerPaths.SettingsFile))!["RendezvousPort"]!.GetValue<int>());

        File.WriteAllText(ServerPaths.SettingsFile,
            """{ "BindAddress": " ", "RelayPort": 70000, "RendezvousPort": 65535, "HostTimeoutSeconds": 5, "OpenFirewall": false }""");
        // A blank BindAddress becomes 0.0.0.0. RelayPort 70000 is past 65535 and falls back to
        // 9013, while 65535 itself is kept. HostTimeoutSeconds 5 goes back to 90, and OpenFirewall
        // false is honored.
        var loaded = ServerSettings.Load();
        Assert.Equal("0.0.0.0", loaded.BindAddress);
        Assert.Equal(9013, loaded.RelayPort);
        Assert.Equal(65535, loaded.RendezvousPort);
        Assert.Equal(90, loaded.HostTimeoutSeconds);
        Assert.False(loaded.OpenFirewall);

        // A file with a syntax error loads the defaults and keeps the user's values for the next start.
        const string typo = """{ "RelayPort": 9100, "OpenFirewall": false, }""";
        File.WriteAllText(ServerPaths.SettingsFile, typo);
        // OpenFirewall comes back true, its default, which shows the file's false was not read.
        Assert.True(ServerSettings.Load().OpenFirewall);
        Assert.Equal(typo, File.ReadAllText(ServerPaths.SettingsFile));
    }

    [Fact]
    public void EnsureServerRulesOpensEachRuleOnceThroughThePowerShellStandIn()
    {
        string? path = Environment.GetEnvironmentVariable("PATH");
        string rulesFile = Path.Combine(TestData.Folder, "firewall-rules.txt");
        // The stubs folder is put first on PATH so the command it holds runs, and
        // FIREWALL_RULES_FILE tells that command where to record rules.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepositoryRoot(), "stubs") + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("FIREWALL_RULES_FILE", rulesFile);
        try
        {
            var settings = new ServerSettings { RelayPort = 9013, RendezvousPort = 9014 };
            var log = new List<string>();
            ServerFirewall.EnsureServerRules(settings, log.Add);
            // There are three rules: relay TCP, rendezvous TCP and rendezvous UDP. The second call
            // logs three more openings, yet the rules file keeps one line per rule, compared on
            // name, protocol and port.
            Assert.Equal(3, log.Count(line => line.Contains("opened inbound")));
            ServerFirewall.EnsureServerRules(settings, log.Add);
            Assert.Equal(6, log.Count(line => line.Contains("opened inbound")));
            Assert.Equal(
                [$"{ServerFirewall.RelayRuleName}\tTCP\t9013", $"{ServerFirewall.RendezvousRuleName}\tTCP\t9014", $"{ServerFirewall.RendezvousUdpRuleName}\tUDP\t9014"],
                File.ReadLines(rulesFile).Select(line => string.Join('\t', line.Split('\t')[..3])));

            log.Clear();
            settings.OpenFirewall = false;
            ServerFirewall.EnsureServerRules(settings, log.Add);
            // With OpenFirewall false, exactly one log line is written, and it mentions disabled.
            Assert.Contains("disabled", Assert.Single(log));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("FIREWALL_RULES_FILE", null);
        }
    }

    private static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs from the test output folder to the first ancestor that holds a stubs folder.
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            directory = directory.Parent!;
        return directory.FullName;
    }
}
