/*
 * Drives the server window: the constructor loads settings once and shows the advertised
 * rendezvous endpoint and data paths, and one button toggles a relay server and a rendezvous
 * server that share those settings. A busy flag lets only one start or stop run at a time. Start
 * opens firewall rules off the UI thread and then starts the relay before the rendezvous server;
 * stop tears them down in the reverse order. Server callbacks log through AppendLog, which hops
 * onto the UI thread, so it may be called from any thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using WeldaTec.App.Server;

namespace WeldaTec.App;

public partial class App : System.Windows.Application
{
}

public partial class MainWindow : System.Windows.Window
{
    private readonly ServerSettings _settings;
    private RelayServer? _relay;
    private RendezvousServer? _rendezvous;
    private bool _busy;

    public MainWindow()
    {
        InitializeComponent();

        // Loaded once and shared by the display text, the firewall step and both servers.
        _settings = ServerSettings.Load();

        // The shown host is the configured relay address with its port removed. If that is blank,
        // the machine's outbound IPv4 address is used, and loopback is the last resort.
        string localAddress = NetworkAddress.SplitHost(_settings.ResolveRelayAddress());
        if (string.IsNullOrWhiteSpace(localAddress))
            localAddress = NetworkAddress.GetLocalIPv4();
        if (string.IsNullOrWhiteSpace(localAddress))
            localAddress = "127.0.0.1";

        RendezvousAddressText.Text = "Rendezvous Server: " +
            NetworkAddress.FormatEndpoint(localAddress, _settings.RendezvousPort);
        PathsText.Text =
            $"Data: {ServerPaths.DataDirectory}    Config: {ServerPaths.SettingsFile}    " +
            $"Relay: {_settings.BindAddress}:{_settings.RelayPort}    " +
            $"Rendezvous: {_settings.BindAddress}:{_settings.RendezvousPort}";

        AppendLog("WeldaTec/rendezvous server ready.");
        AppendLog("Settings loaded from " + ServerPaths.SettingsFile + ".");
        AppendLog("Advertised relay address: " + _settings.ResolveRelayAddress() + ".");

        Closed += MainWindow_Closed;
    }

    private async void StartStop_Click(object sender, RoutedEventArgs e)
    {
        // Reentrancy guard: a click during a pending await returns at once, and the button is also
        // disabled until the finally block.
        if (_busy) return;
        _busy = true;
        StartStopButton.IsEnabled = false;
        try
        {
            // Either server being non-null counts as running, so a half-started state is stopped
            // rather than started twice.
            if (_relay is not null || _rendezvous is not null)
            {
                await StopServersAsync();
            }
            else
            {
                await StartServersAsync();
            }
        }
        catch (Exception ex)
        {
            AppendLog("ERROR " + ex.Message);
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
            StartStopButton.IsEnabled = true;
            UpdateUi();
        }
    }

    private async Task StartServersAsync()
    {
        // Firewall setup runs on a worker thread; ConfigureAwait(true) resumes on the UI thread
        // before the servers are created.
        await Task.Run(() => ServerFirewall.EnsureServerRules(_settings, AppendLog)).ConfigureAwait(true);

        _relay = new RelayServer(_settings.BindAddress, _settings.RelayPort, AppendLog);
        _rendezvous = new RendezvousServer(_settings.BindAddress, _settings.RendezvousPort, _settings, AppendLog);
        await _relay.StartAsync();
        // If the rendezvous server fails, the running relay is stopped and both fields are cleared
        // so the window shows Stopped, then the error is rethrown to the click handler.
        try
        {
            await _rendezvous.StartAsync();
        }
        catch
        {
            await _relay.StopAsync();
            _relay = null;
            _rendezvous = null;
            throw;
        }

        AppendLog("Servers started.");
    }

    private async Task StopServersAsync()
    {
        if (_rendezvous is not null)
        {
            await _rendezvous.StopAsync();
            _rendezvous = null;
        }
        if (_relay is not null)
        {
            await _relay.StopAsync();
            _relay = null;
        }
        AppendLog("Servers stopped.");
    }

    private void UpdateUi()
    {
        bool running = _relay is not null || _rendezvous is not null;

        StartStopButton.Content = running ? "Stop" : "Start";
        StatusText.Text = running
            ? $"Running — relay :{_relay?.Port}, rendezvous :{_rendezvous?.Port}, hosts {_rendezvous?.HostCount ?? 0}"
            : "Stopped";
    }

    private void AppendLog(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => AppendLog(message));
            return;
        }

        // Past 500,000 characters only the last 250,000 are kept, which bounds memory and makes
        // trims rare.
        if (LogBox.Text.Length > 500_000)
            LogBox.Text = LogBox.Text[^250_000..];

        LogBox.AppendText(message + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    private async void MainWindow_Closed(object? sender, EventArgs e)
    {
        // Errors while stopping during window close are ignored.
        try { await StopServersAsync(); } catch { }
    }
}
