/*
 * Checks and opens Windows Firewall inbound rules for the relay and rendezvous ports.
 * EnsureServerRules calls EnsureRule once per port and protocol. EnsureRule reads the named rule
 * through the HNetCfg COM objects and returns early if it already matches. Otherwise it writes the
 * rule through COM and, if that throws, through a hidden PowerShell run. The rule names are the
 * lookup keys on both paths, so reruns update or replace the same rule instead of adding another.
 * No state is kept between calls; each step creates a fresh policy object and reports only through
 * the optional log callback.
 */
using System;

namespace WeldaTec.App.Server;

/// <summary>
/// Ensures the Windows Firewall allows inbound connections to the server ports.
///
/// A fresh Windows install blocks incoming TCP by default. The ID/rendezvous and relay servers
/// both accept connections from outside this PC, so a rule is needed for each port. We first try the
/// built-in COM API directly (fast, and needs no process spawn), then fall back to a PowerShell helper
/// running the firewall cmdlets.
/// </summary>
internal static class ServerFirewall
{
    /// <summary>
    /// These names are matched against the COM rule Name and the PowerShell DisplayName. Changing
    /// one leaves any rule made under the old name untouched and creates a new one.
    /// </summary>
    public const string RelayRuleName = "WeldaTec TCP";
    public const string RendezvousRuleName = "Ozeki Desk Rendezvous TCP";
    public const string RendezvousUdpRuleName = "Ozeki Desk Rendezvous UDP";

    public static void EnsureServerRules(ServerSettings settings, Action<string> log)
    {
        if (!settings.OpenFirewall)
        {
            log?.Invoke("Firewall: automatic rule creation is disabled in server.json.");
            return;
        }

        // The two rendezvous rules share one port and differ only in protocol (6 with TCP, 17 with
        // UDP), so they need separate names to be checked and written independently.
        EnsureRule(RelayRuleName, "WeldaTec (inbound TCP " + settings.RelayPort + ")", settings.RelayPort, 6, "TCP", log);
        EnsureRule(RendezvousRuleName, "Ozeki Desk ID/rendezvous server (inbound TCP " + settings.RendezvousPort + ")", settings.RendezvousPort, 6, "TCP", log);
        EnsureRule(RendezvousUdpRuleName, "Ozeki Desk ID/rendezvous UDP reflector (inbound UDP " + settings.RendezvousPort + ")", settings.RendezvousPort, 17, "UDP", log);
    }

    private static void EnsureRule(string ruleName, string description, int port, int protocol, string label, Action<string> log)
    {
        // A port outside 1–65535 is logged and skipped, so it is never passed to either write
        // path.
        if (port is < 1 or > 65535)
        {
            log?.Invoke($"Firewall: invalid {ruleName} port {port}, rule not changed.");
            return;
        }

        // A false return means the read threw, but the write is still attempted. A true return
        // with exists false, or with a rule that differs in any checked field, also falls through
        // to the write.
        if (TryReadRule(ruleName, port, protocol, out var exists, out var matches, out var readError))
        {
            if (exists && matches)
            {
                log?.Invoke($"Firewall: '{ruleName}' already allows inbound {label} {port}.");
                return;
            }
        }
        else if (!string.IsNullOrEmpty(readError))
        {
            log?.Invoke("Firewall: could not read '" + ruleName + "': " + readError);
        }

        // First, the built-in COM API (fast, no process spawn).
        if (TryWriteRuleWithCom(ruleName, description, port, protocol, out var comError))
        {
            log?.Invoke($"Firewall: opened inbound {label} {port} for '{ruleName}'.");
            return;
        }

        // Fallback: a PowerShell helper.
        if (TryRunRuleCommand(ruleName, description, port, protocol, label, out var message))
        {
            log?.Invoke(message);
            return;
        }

        // This message carries the COM exception text. The PowerShell helper's own failure message
        // is not logged on this path.
        log?.Invoke($"Firewall: could not open inbound {label} {port} for '{ruleName}'. {comError} " + "Run WeldaTec as administrator or add the rule manually.");
    }

    private static bool TryReadRule(string ruleName, int port, int protocol, out bool exists, out bool matches, out string error)
    {
        exists = false;
        matches = false;
        error = string.Empty;

        try
        {
            dynamic policy = CreatePolicy();
            dynamic rule = FindRule(policy.Rules, ruleName);
            if (rule is null)
            {
                // A missing rule counts as a successful read, with exists and matches both left
                // false.
                return true;
            }

            exists = true;
            // Every field must equal what TryWriteRuleWithCom sets: enabled, Direction and Action
            // 1, the requested protocol, a local port entry covering the port, and a '*' remote
            // address entry. The three low Profiles bits must all be set; extra bits still match.
            matches = rule.Enabled
                && (int)rule.Direction == 1
                && (int)rule.Action == 1
                && (int)rule.Protocol == protocol
                && PortsMatch(rule.LocalPorts, port)
                && ((int)rule.Profiles & 7) == 7
                && RemoteAddressesAllowAny(rule.RemoteAddresses);
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    private static bool TryWriteRuleWithCom(string ruleName, string description, int port, int protocol, out string error)
    {
        error = string.Empty;

        try
        {
            dynamic policy = CreatePolicy();
            dynamic rules = policy.Rules;
            dynamic rule = FindRule(rules, ruleName);
            if (rule is null)
            {
                // A new rule object is created only when the name is not found. A rule found by
                // name is edited through the property writes below instead.
                rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwRule") ?? throw new InvalidOperationException("HNetCfg.FwRule is not registered."))
                    ?? throw new InvalidOperationException("Could not create a firewall rule object.");
                rule.Name = ruleName;
            }

            rule.Description = description;
            rule.Grouping = "Ozeki Desk";
            rule.Direction = 1;
            rule.Action = 1;
            rule.Protocol = protocol;
            rule.LocalPorts = port.ToString();
            rule.RemoteAddresses = "*";
            rule.Profiles = 7;
            rule.Enabled = true;
            rule.EdgeTraversal = false;
            // The name is looked up again before Add, so only a newly created rule is added and an
            // existing one is not added a second time.
            if (FindRule(rules, ruleName) is null)
            {
                rules.Add(rule);
            }

            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    private static dynamic CreatePolicy()
    {
        return Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2") ?? throw new InvalidOperationException("The Windows Firewall COM API is not available."))
            ?? throw new InvalidOperationException("Could not create the Windows Firewall policy object.");
    }

    private static dynamic FindRule(dynamic rules, string ruleName)
    {
        try
        {
            // Item throws when no rule has that name. The bare catch turns that, and any other
            // failure, into null, so callers treat both as "not found".
            return rules.Item(ruleName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fallback path: run a PowerShell helper that replaces the rule using the firewall cmdlets,
    /// then wait for it and check its exit code.
    /// </summary>
    private static bool TryRunRuleCommand(string ruleName, string description, int port, int protocol, string label, out string message)
    {
        // Remove runs with SilentlyContinue so a missing rule does not stop the script. The Stop
        // preference makes a failing New-NetFirewallRule end PowerShell with a nonzero exit code.
        // Names and descriptions go inside single-quoted strings through Escape, and the label
        // (TCP or UDP) becomes the -Protocol value.
        var command =
            "$ErrorActionPreference='Stop'; " +
            "Remove-NetFirewallRule -DisplayName '" + Escape(ruleName) + "' -ErrorAction SilentlyContinue; " +
            "New-NetFirewallRule -DisplayName '" + Escape(ruleName) + "' -Group 'Ozeki Desk' " +
            $"-Description '{Escape(description)}' -Direction Inbound -Action Allow -Protocol {label} " +
            $"-LocalPort {port} -RemoteAddress Any -Profile Any -Enabled True";

        try
        {
            // Output is not captured because shell execute is on. Success is judged only by the
            // exit code, after waiting up to 60 seconds.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" + command + "\"",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };

            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process is null)
            {
                message = "Firewall: the helper for '" + ruleName + "' did not start.";
                return false;
            }

            if (!process.WaitForExit(60000))
            {
                message = "Firewall: rule creation for '" + ruleName + "' timed out.";
                return false;
            }

            if (process.ExitCode != 0)
            {
                message = $"Firewall: rule creation for '{ruleName}' failed (exit code {process.ExitCode}).";
                return false;
            }

            message = $"Firewall: opened inbound {label} {port} for '{ruleName}' (PowerShell).";
            return true;
        }
        catch (Exception exception)
        {
            message = "Firewall: rule creation for '" + ruleName + "' failed: " + exception.Message;
            return false;
        }
    }

    private static string Escape(string value)
    {
        // Doubles each single quote, which is how a quote is written inside a PowerShell
        // single-quoted string: it's becomes it''s. Null becomes an empty string.
        return (value ?? string.Empty).Replace("'", "''");
    }

    private static bool PortsMatch(string ports, int port)
    {
        var expected = port.ToString();
        // Each comma-separated entry may be a single port or a min-max range. For "80, 5000-6000"
        // and port 5500, "80" neither equals "5500" nor splits into two bounds, while "5000-6000"
        // gives 5000 ≤ 5500 ≤ 6000 and returns true. Null, empty or unparsable entries return
        // false.
        var candidates = (ports ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var candidate in candidates)
        {
            if (candidate == expected)
            {
                return true;
            }

            var bounds = candidate.Split('-', StringSplitOptions.None);
            if (bounds.Length == 2 && int.TryParse(bounds[0], out var min) && int.TryParse(bounds[1], out var max) && port >= min && port <= max)
            {
                return true;
            }
        }

        return false;
    }

    private static bool RemoteAddressesAllowAny(string addresses)
    {
        // Only an entry that is exactly "*" counts. "*" and "LocalSubnet,*" pass, while an empty
        // value or a list of specific addresses fails, which makes EnsureRule rewrite the rule.
        var values = (addresses ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var value in values)
        {
            if (value == "*")
            {
                return true;
            }
        }

        return false;
    }
}
