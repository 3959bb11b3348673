using System;
using System.Linq;
using System.Runtime.InteropServices;
using Sylavia.Shared;
using Sylavia.Tunnel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Sylavia.Views;

/// <summary>Developer tools. Lives in Settings — everything a user-facing screen here would frighten. Points the build at another API server; the default is built in and should not normally need changing.</summary>
public partial class DebugWindow : Window {
	/// <summary>
	/// This device source always returns null, so the window shows "Not registered yet" and the
	/// edge test uses ApiRoutes.Hosts[0].
	/// </summary>
	public DebugWindow() : this(() => null) { }

	/// <summary>
	/// Invoked on each Reload and edge test, so both see the device as it is at that moment, not as
	/// it was when the window opened.
	/// </summary>
	private readonly Func<StoredDevice?> device;
	private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(5) };
	private bool loading;

	public DebugWindow(Func<StoredDevice?> device) {
		this.device = device;
		InitializeComponent();
		timer.Tick += (_, _) => RenderLive();
		timer.Start();
		// Otherwise the timer keeps rendering into the closed window every five seconds.
		Closed += (_, _) => timer.Stop();
		Reload();
	}

	private void OnReload(object? sender, RoutedEventArgs e) => Reload();

	private void OnDone(object? sender, RoutedEventArgs e) => Close();

	private void Reload() {
		// Setting IsChecked below raises IsCheckedChanged; this flag stops the handlers writing
		// each loaded value back to SharedSettings.
		loading = true;
		ServerBox.Text = SharedSettings.ApiBaseUrl;
		DefaultServerText.Text = "https://api.valralor.example";
		AppText.Text = $"Version {APIClient.AppVersion}\nWindows {Environment.OSVersion.Version}\nFolder {FilePath.AppDirectory}";
		LogCheck.IsChecked = SharedSettings.SingBoxLogEnabled;
		DomainCheck.IsChecked = SharedSettings.DomainRoutingEnabled;
		EdgeCheck.IsChecked = SharedSettings.EdgeIpEnabled;
		RouteText.Text = "API route  " + ApiRoutes.CurrentLabel;
		TunnelApiText.Text = "API via tunnel  " + TunnelApi.StatusLabel;
		SimulateBlockCheck.IsChecked = SharedSettings.SimulateDirectBlocked;

		var mode = SharedSettings.ProtocolMode;
		foreach (var radio in new[] { ProtoAuto, ProtoReality, ProtoHy2, ProtoCdn })
			radio.IsChecked = (string?)radio.Tag == mode;
		loading = false;

		var cached = device();
		DeviceText.Text = cached is null
			? "Not registered yet"
			: $"Device ID     {cached.DeviceId}\nNodes cached  {cached.Config.Nodes.Count}\nSaved         {DateTimeOffset.FromUnixTimeMilliseconds(cached.SavedAt).ToLocalTime():yyyy-MM-dd HH:mm:ss}";

		// The sing-box console is only useful to a developer, so it is hidden while
		// the log is empty.
		var sing = ReadTail(FilePath.SingBoxLog, 200);
		SingBoxLogPanel.IsVisible = sing.Length > 0;
		SingBoxLogText.Text = sing;

		RenderLive();
	}

	/// <summary>The parts that move. Kept apart from <see cref="Reload"/> so the timer does not re-read the API server and the log switches.</summary>
	private void RenderLive() {
		LineText.Text = GroupMonitor.CurrentLine ?? "—";
		var events = TunnelEventLog.Read().Split('\n', StringSplitOptions.RemoveEmptyEntries);
		var log = events.Length == 0 ? "—" : string.Join("\n", events.TakeLast(100));

		// Compare before writing: an unchanged TextBlock still costs a re-measure, and
		// this runs every five seconds while the window is open.
		if (EventsText.Text != log) EventsText.Text = log;

		// What this is costing the machine. Refreshed with the rest of the window, so
		// loading it every few seconds is fine.
		using var self = System.Diagnostics.Process.GetCurrentProcess();
		self.Refresh();
		// Whole megabytes, truncated: 157,286,400 bytes / 1024 / 1024 = 150 MB.
		var memory = $"Sylavia    {self.WorkingSet64 / 1024 / 1024} MB";
		if (TunnelService.CoreProcessId is { } pid) {
			try {
				using var core = System.Diagnostics.Process.GetProcessById(pid);
				memory += $"\nsing-box   {core.WorkingSet64 / 1024 / 1024} MB";
			} catch (Exception x) when (x is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) {
				// The core runs under the tunnel service, so from the UI process the
				// PID may not be readable.
				memory += "\nsing-box   (run by SylaviaService)";
			}
		}
		MemoryText.Text = memory;
	}

	private static string ReadTail(string path, int lines) {
		try {
			// FileShare.ReadWrite allows opening the log while another process still has it open
			// for writing. A missing file throws an IOException, giving "".
			using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
			using var reader = new System.IO.StreamReader(stream);
			var all = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
			return string.Join("\n", all.TakeLast(lines));
		} catch (System.IO.IOException) { return ""; }
	}

	private void OnSaveServer(object? sender, RoutedEventArgs e) {
		var value = ServerBox.Text?.Trim() ?? "";
		if (value.StartsWith("http://") || value.StartsWith("https://")) SharedSettings.ApiBaseUrl = value;
		ServerBox.Text = SharedSettings.ApiBaseUrl;
	}

	private void OnDefaultServer(object? sender, RoutedEventArgs e) {
		SharedSettings.ResetApiBaseUrl();
		ServerBox.Text = SharedSettings.ApiBaseUrl;
	}

	private void OnLogChanged(object? sender, RoutedEventArgs e) {
		// IsChecked is nullable; anything but true, including null, is stored as off.
		if (!loading) SharedSettings.SingBoxLogEnabled = LogCheck.IsChecked == true;
	}

	private void OnDomainChanged(object? sender, RoutedEventArgs e) {
		if (!loading) SharedSettings.DomainRoutingEnabled = DomainCheck.IsChecked == true;
	}

	private void OnEdgeChanged(object? sender, RoutedEventArgs e) {
		if (!loading) SharedSettings.EdgeIpEnabled = EdgeCheck.IsChecked == true;
	}

	private void OnSimulateBlockChanged(object? sender, RoutedEventArgs e) {
		if (!loading) SharedSettings.SimulateDirectBlocked = SimulateBlockCheck.IsChecked == true;
	}

	private async void OnTestEdge(object? sender, RoutedEventArgs e) {
		EdgeTestButton.IsEnabled = false;
		EdgeResultText.Text = "Testing…";

		// Test the node the user would actually connect through, so the numbers answer
		// the question the control is asking. Fall back to the build default if the
		// device has not registered or has no CDN node.
		var host = device()?.Config.Nodes.FirstOrDefault(n => n.Protocol == "vless-ws")?.Server
			?? ApiRoutes.Hosts[0];
		var results = await EdgeProbe.Test(host, ApiRoutes.EdgeIpCandidates, TimeSpan.FromSeconds(5));
		EdgeResultText.Text = host + "\n" + string.Join("\n", results.Select(r => $"{r.Ip,-16} {(r.Milliseconds is { } ms ? $"{ms} ms" : r.Failure)}"));
		EdgeTestButton.IsEnabled = true;
	}

	private void OnProtocolChanged(object? sender, RoutedEventArgs e) {
		if (loading) return;
		// Switching raises the event on the radio turned off and on the one turned on; only the
		// checked one writes, so each switch stores one mode.
		if (sender is RadioButton { IsChecked: true, Tag: string mode }) SharedSettings.ProtocolMode = mode;
	}

	private void OnClearEvents(object? sender, RoutedEventArgs e) {
		try { System.IO.File.Delete(FilePath.TunnelEvents); } catch (System.IO.IOException) { }
		Reload();
	}

	/// <summary>Opens the log folder in the platform file manager.</summary>
	private void OnOpenLogs(object? sender, RoutedEventArgs e) {
		if (OperatingSystem.IsWindows()) {
			System.Diagnostics.Process.Start("explorer.exe", FilePath.LogsDirectory);
		} else if (OperatingSystem.IsMacOS()) {
			System.Diagnostics.Process.Start("open", FilePath.LogsDirectory);
		}
	}
}
