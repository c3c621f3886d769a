/*
 * Shows this device, nearby peers from discovery and devices linked through the license server in
 * one list, and rebuilds it on load, every 10 seconds, on theme change and on the refresh button.
 * Each refresh first redraws the header and list from local state and the last cached server list,
 * then starts a background server fetch whose result is sent back to the dispatcher and triggers a
 * second redraw. A generation counter and a cancellation token together let only the newest fetch
 * publish, and unloading bumps the generation so pending fetches are dropped. The list holds self,
 * then peers, then server devices, with ids deduplicated case-insensitively.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Quarivio.Core;
using Quarivio.Core.Fleet;
using FleetDeviceSummary = Quarivio.Core.LicenseClient.FleetDeviceSummary;

namespace Quarivio.Views
{
    /// <summary>
    /// Fleet page. A read-only view of this device, the nearby devices found
    /// by Fleet Discovery, and the devices linked through the same license.
    /// </summary>
    public partial class FleetView : UserControl
    {
        /// <summary>
        /// Created on the first load and reused on later loads; stopped on unload and restarted on
        /// the next load.
        /// </summary>
        private DispatcherTimer _refreshTimer;
        /// <summary>
        /// Last server list published by a fetch, used to redraw at once before the next fetch
        /// returns; it starts empty, so the first draw shows the loading row.
        /// </summary>
        private IReadOnlyList<FleetDeviceSummary> _lastServerDevices = new List<FleetDeviceSummary>();
        /// <summary>
        /// Token source of the fetch in flight; only the UI thread swaps it, in BeginServerRefresh
        /// and OnUnloaded.
        /// </summary>
        private CancellationTokenSource _serverRefreshCts;
        /// <summary>
        /// Raised for each new fetch and on unload; a fetch may publish only while its own
        /// generation still equals this value. It is read with Interlocked.Read because the fetch
        /// continues on a pool thread.
        /// </summary>
        private long _serverRefreshGeneration;

        /// <summary>
        /// Loaded and Unloaded can each fire many times for one instance, so setup and teardown
        /// live in those handlers and not here.
        /// </summary>
        public FleetView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Fills the page right away instead of waiting for the first 10-second tick.
            RefreshAll();
            // The null check keeps a second load from adding another Tick handler to the same
            // timer.
            if (_refreshTimer == null)
            {
                _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                _refreshTimer.Tick += (s, a) => RefreshAll();
            }
            _refreshTimer.Start();
            // Removing before adding keeps a single subscription even if Loaded fires twice
            // without Unloaded in between.
            DxTheme.ThemeChanged -= OnThemeChanged;
            DxTheme.ThemeChanged += OnThemeChanged;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _refreshTimer?.Stop();
            }
            catch
            {
                // Best-effort lifecycle cleanup only.
            }

            try
            {
                DxTheme.ThemeChanged -= OnThemeChanged;
            }
            catch
            {
                // Best-effort lifecycle cleanup only.
            }

            // Raising the generation first makes any fetch still running fail its generation
            // check, even if the cancel below throws.
            Interlocked.Increment(ref _serverRefreshGeneration);
            // Clearing the field before cancelling keeps a later BeginServerRefresh from
            // cancelling or disposing this source again.
            CancellationTokenSource oldCts = _serverRefreshCts;
            _serverRefreshCts = null;
            try
            {
                oldCts?.Cancel();
            }
            catch
            {
                // Best-effort cancellation only.
            }
            try
            {
                oldCts?.Dispose();
            }
            catch
            {
                // Best-effort cancellation only.
            }
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Rows take their brushes from ThemeBrush when they are built, so existing rows keep
            // the old colours; queuing RefreshAll rebuilds them with the new theme's brushes.
            try { Dispatcher.BeginInvoke(new Action(RefreshAll)); } catch { }
        }

        private void RefreshAll()
        {
            // Each step is guarded on its own, so a failing header still lets the list redraw and
            // the fetch start.
            try { RefreshHeader(); } catch { }
            // Redraws from the cached list; with an empty cache (for example on first load)
            // serverLoading is true and the list shows the checking row until a fetch publishes.
            try { RefreshDevices(_lastServerDevices, null, false, _lastServerDevices.Count == 0); } catch { }
            // A fetch starts after every local redraw, so a timer tick, theme change or click each
            // replace the previous fetch.
            BeginServerRefresh();
        }

        private void BeginServerRefresh()
        {
            // The new source is installed before the old one is cancelled, so the field never
            // points at a cancelled source.
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationTokenSource oldCts = _serverRefreshCts;
            _serverRefreshCts = cts;
            try
            {
                oldCts?.Cancel();
            }
            catch
            {
                // Best-effort cancellation only.
            }

            try
            {
                oldCts?.Dispose();
            }
            catch
            {
                // Best-effort cancellation only.
            }

            // The generation is taken after the swap, so this fetch gets the newest number and all
            // earlier fetches become stale.
            long generation = Interlocked.Increment(ref _serverRefreshGeneration);
            _ = RefreshServerSnapshotAsync(generation, cts.Token);
        }

        private async Task RefreshServerSnapshotAsync(long generation, CancellationToken cancellationToken)
        {
            // Without both a license key and a device id no request is made; an empty list is
            // published with an explanatory unavailable message.
            string licenseKey = QuarivioSettings.Current?.LicenseKey ?? "";
            string deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
            if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(deviceId))
            {
                PublishServerSnapshot(generation, cancellationToken, new List<FleetDeviceSummary>(), "Linked devices are unavailable until this device has an active license.", true);
                return;
            }

            try
            {
                LicenseClient client = new LicenseClient();
                // ConfigureAwait(false) lets the rest of this method run off the UI thread, which
                // is why results go through PublishServerSnapshot and the dispatcher.
                List<FleetDeviceSummary> result = await client
                    .SnapshotFleetDevicesAsync(licenseKey, deviceId)
                    .ConfigureAwait(false);
                // A superseded or cancelled fetch returns quietly and publishes nothing, leaving
                // the newer fetch's result in place.
                if (cancellationToken.IsCancellationRequested ||
                    generation != Interlocked.Read(ref _serverRefreshGeneration))
                    return;
                // A null list is treated as a failure and turned into the unavailable message by
                // the catch below.
                if (result == null)
                    throw new InvalidOperationException("The linked-device service returned no device list.");
                // Drops null or blank ids, keeps one entry per id with the newest push, then sorts
                // newest first; for example "AB" at push 100 and "ab" at push 200 collapse to the
                // push-200 entry.
                List<FleetDeviceSummary> devices = result
                    .Where(device => device != null && !string.IsNullOrWhiteSpace(device.DeviceId))
                    .GroupBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group
                        .OrderByDescending(device => device.LastPushUnix)
                        .First())
                    .OrderByDescending(device => device.LastPushUnix)
                    .ToList();
                PublishServerSnapshot(generation, cancellationToken, devices, null, false);
            }
            catch (Exception ex)
            {
                // SafeDisplay flattens line breaks in the exception text and caps it at 240
                // characters before it reaches the list.
                PublishServerSnapshot(generation, cancellationToken, new List<FleetDeviceSummary>(), "Linked devices could not be refreshed: " + SafeDisplay(ex.Message, 240), true);
            }
        }

        /// <summary>
        /// Checks staleness before queuing and again inside the queued callback, because a newer
        /// refresh or an unload can happen between queuing and running.
        /// </summary>
        private void PublishServerSnapshot(long generation, CancellationToken cancellationToken, IReadOnlyList<FleetDeviceSummary> devices, string message, bool unavailable)
        {
            if (cancellationToken.IsCancellationRequested ||
                generation != Interlocked.Read(ref _serverRefreshGeneration))
                return;

            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (cancellationToken.IsCancellationRequested ||
                        generation != Interlocked.Read(ref _serverRefreshGeneration))
                        return;
                    _lastServerDevices = devices ?? new List<FleetDeviceSummary>();
                    // serverLoading is false because an answer, success or failure, has arrived.
                    RefreshDevices(_lastServerDevices, message, unavailable, false);
                }));
            }
            catch (InvalidOperationException)
            {
                // The page was removed while the worker was completing.
            }
        }

        /// <summary>
        /// Builds a server row whose dot and label show online when the last push is under 90
        /// seconds old.
        /// </summary>
        private Border BuildServerRow(FleetDeviceSummary d)
        {
            Border row = new Border
            {
                Padding = new Thickness(14, 12, 14, 12),
                BorderBrush = ThemeBrush("DxBorderSoft"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            // Same three-column layout as the other rows: a 38-pixel dot column, a text column
            // taking the rest, and a status column sized to fit.
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            DateTime now = DateTime.UtcNow;
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Age in seconds between now and the device's last push, from Unix seconds.
            long age = (long)(now - epoch).TotalSeconds - d.LastPushUnix;
            // Timestamps up to 30 seconds in the future are tolerated as clock skew; for example,
            // now 1000 with push 950 gives age 50 and online, push 1020 gives age -20, clamped to
            // 0 and online, while push 1040 or push 0 gives "report time unavailable" and offline.
            bool hasTrustedTimestamp = d.LastPushUnix > 0 && age >= -30;
            long ageSeconds = Math.Max(0, age);
            bool online = hasTrustedTimestamp && ageSeconds < 90;
            Ellipse dot = new Ellipse
            {
                Width = 9, Height = 9, Fill = ThemeBrush(online ? "DxAccent" : "DxTextDim"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(dot, 0);
            g.Children.Add(dot);

            StackPanel text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = SafeDisplay(string.IsNullOrEmpty(d.Machine) ? "Linked device" : d.Machine) + " - LINKED DEVICE",
                FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrush("DxText"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = SafeDisplay(d.Machine, 512),
            });
            // The connection code is derived from the device id and not taken from the server
            // summary.
            string identity = ConsumerConnectionIdentity(d.DeviceId);
            string updateAge = hasTrustedTimestamp
                ? ageSeconds + "s ago"
                : "report time unavailable";
            text.Children.Add(new TextBlock
            {
                Text = identity + " - last update " + updateAge,
                FontSize = 10.5, Foreground = ThemeBrush("DxTextDim"),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = identity + " - last update " + updateAge,
            });
            Grid.SetColumn(text, 1);
            g.Children.Add(text);

            TextBlock hasIt = new TextBlock
            {
                Text = online ? "online" : "offline",
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush(online ? "DxAccent" : "DxTextDim"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(hasIt, 2);
            g.Children.Add(hasIt);

            row.Child = g;
            return row;
        }

        /// <summary>
        /// Sets the device count, IOC count and discovery state; RefreshAll calls RefreshDevices
        /// right after, which overwrites the device count and label, so this count stays only if
        /// RefreshDevices throws before setting them.
        /// </summary>
        private void RefreshHeader()
        {
            FleetDiscovery discovery = QuarivioEngine.FleetDiscovery;
            int remoteCount = 0;
            bool remoteUnavailable = false;
            try
            {
                // Remote-only peers are left out here as in RefreshDevices; an exception from
                // GetPeers marks nearby results unavailable instead of showing zero.
                remoteCount = discovery != null ? discovery.GetPeers().Count(p => !p.IsRemoteOnly) : 0;
            }
            catch
            {
                remoteUnavailable = true;
            }
            if (discovery == null)
            {
                StatDevicesText.Text = "-";
                StatDevicesLabel.Text = "device discovery unavailable";
            }
            else if (remoteUnavailable)
            {
                StatDevicesText.Text = "-";
                StatDevicesLabel.Text = "nearby device discovery unavailable";
            }
            else
            {
                // Adds one for this device, so with two nearby peers the header shows 3.
                int visibleCount = remoteCount + 1;
                StatDevicesText.Text = visibleCount.ToString();
                StatDevicesLabel.Text = visibleCount == 1 ? "this device only" : "seen including this device";
            }
            int iocCount = 0;
            // Falls back to 0 when the IOC collection is missing or counting throws.
            try { iocCount = QuarivioEngine.FleetIocs?.Count ?? 0; } catch { }
            StatIocsText.Text = iocCount.ToString();

            // Three states: discovery running, discovery present but stopped, and no discovery
            // object at all.
            if (discovery?.IsRunning == true)
            {
                StatMeshDot.Fill = ThemeBrush("DxSuccess");
                StatMeshText.Text = "Live";
                StatMeshLabel.Text = "Nearby device discovery is active";
            }
            else if (discovery != null)
            {
                StatMeshDot.Fill = ThemeBrush("DxWarning");
                StatMeshText.Text = "Unavailable";
                StatMeshLabel.Text = "Nearby device discovery is not running";
            }
            else
            {
                StatMeshDot.Fill = ThemeBrush("DxTextDim");
                StatMeshText.Text = "Off";
                StatMeshLabel.Text = "Nearby device discovery is unavailable";
            }
        }

        /// <summary>
        /// Clears and rebuilds the whole list, so no row keeps state between refreshes. The shown
        /// set holds this device's id, so a server entry for this device is skipped, and a nearby
        /// peer takes precedence over a server entry with the same id.
        /// </summary>
        private void RefreshDevices(IReadOnlyList<FleetDeviceSummary> serverDevices, string serverMessage, bool serverUnavailable, bool serverLoading)
        {
            DeviceList.Items.Clear();
            DeviceList.Items.Add(BuildSelfRow());

            HashSet<string> shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string selfId = QuarivioEngine.FleetIdentity?.DeviceId;
            if (!string.IsNullOrWhiteSpace(selfId)) shown.Add(selfId);

            int remoteCount = 0;
            bool remoteUnavailable = false;
            try
            {
                // GetPeers is called again here, so the list can differ from the header count
                // taken moments earlier.
                List<FleetPeer> peers = QuarivioEngine.FleetDiscovery?
                    .GetPeers()
                    .Where(p => !p.IsRemoteOnly)
                    .OrderByDescending(p => p.LastSeen)
                    .ToList();
                if (peers != null)
                {
                    foreach (FleetPeer p in peers)
                    {
                        // Peers with no id are skipped and not counted.
                        if (p == null || string.IsNullOrWhiteSpace(p.DeviceId))
                            continue;
                        if (!shown.Add(p.DeviceId))
                            continue;
                        DeviceList.Items.Add(BuildPeerRow(p));
                        remoteCount++;
                    }
                }
            }
            catch
            {
                remoteUnavailable = true;
            }

            int serverCount = 0;
            if (serverDevices != null)
            {
                // Sorted again here because the cache may come from any publish path, not only the
                // sorted fetch result.
                foreach (FleetDeviceSummary summary in serverDevices.OrderByDescending(item => item.LastPushUnix))
                {
                    if (summary == null || string.IsNullOrWhiteSpace(summary.DeviceId))
                        continue;
                    if (!shown.Add(summary.DeviceId))
                        continue;
                    DeviceList.Items.Add(BuildServerRow(summary));
                    serverCount++;
                }
            }

            // State rows go after all device rows; a discovery error and a server message can both
            // appear.
            if (remoteUnavailable)
            {
                AddFleetStateRow("Nearby device discovery results are unavailable.", true);
            }

            // Only one server state row is shown: an unavailable message comes first, then the
            // loading row when nothing is listed yet, then the empty-list row.
            if (serverUnavailable)
            {
                AddFleetStateRow(string.IsNullOrWhiteSpace(serverMessage)
                    ? "Linked devices are temporarily unavailable."
                    : serverMessage, true);
            }
            else if (serverLoading && serverCount == 0)
            {
                AddFleetStateRow("Checking for devices linked to this license...", false);
            }
            else if (remoteCount == 0 && serverCount == 0)
            {
                AddFleetStateRow("No other Quarivio devices were found nearby or on this license.", false);
            }

            // For example, self plus 2 peers plus 3 server devices gives 6, labelled "3 linked
            // through this license".
            int visibleCount = 1 + remoteCount + serverCount;
            StatDevicesText.Text = visibleCount.ToString();
            // Label precedence mirrors the state rows: unavailable, then loading, then the linked
            // count, then the self-only or combined wording.
            StatDevicesLabel.Text = serverUnavailable
                ? "nearby devices shown; linked devices unavailable"
                : serverLoading
                    ? "refreshing linked devices"
                    : serverCount > 0 ? serverCount + " linked through this license" : visibleCount == 1 ? "this device only" : "seen including this device";
        }

        /// <summary>
        /// The Tag marks a row as an error or a plain state row, and the text is flattened and
        /// capped at 300 characters.
        /// </summary>
        private void AddFleetStateRow(string text, bool error)
        {
            DeviceList.Items.Add(new TextBlock
            {
                Text = SafeDisplay(text, 300),
                Foreground = ThemeBrush(error ? "DxWarning" : "DxTextDim"),
                FontSize = 12,
                Margin = new Thickness(14, 12, 14, 12),
                TextWrapping = TextWrapping.Wrap,
                Tag = error ? "server-unavailable" : "fleet-state",
            });
        }

        /// <summary>
        /// The self row always uses the accent dot and "Quarivio local"; only the identity line
        /// changes, depending on whether a non-blank device id exists. No connection code is shown
        /// here.
        /// </summary>
        private Border BuildSelfRow()
        {
            Border row = new Border
            {
                Padding = new Thickness(14, 12, 14, 12),
                BorderBrush = ThemeBrush("DxBorderSoft"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Ellipse dot = new Ellipse
            {
                Width = 9, Height = 9, Fill = ThemeBrush("DxAccent"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(dot, 0);
            g.Children.Add(dot);

            StackPanel text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = SafeDisplay(Environment.MachineName ?? "This device") + " - THIS DEVICE",
                FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrush("DxText"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            FleetIdentity identity = QuarivioEngine.FleetIdentity;
            string identityText = identity != null && !string.IsNullOrWhiteSpace(identity.DeviceId)
                ? "Secure device identity ready for trusted connections"
                : "Secure device identity unavailable in this session";
            text.Children.Add(new TextBlock
            {
                Text = identityText,
                FontSize = 10.5, Foreground = ThemeBrush("DxTextDim"),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = identityText,
            });
            Grid.SetColumn(text, 1);
            g.Children.Add(text);

            TextBlock status = new TextBlock
            {
                Text = "Quarivio local",
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush("DxAccent"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(status, 2);
            g.Children.Add(status);

            row.Child = g;
            return row;
        }

        /// <summary>
        /// A peer's status sets both the dot colour and the label; any status other than the two
        /// named ones shows a dim "Checking device".
        /// </summary>
        private Border BuildPeerRow(FleetPeer p)
        {
            Border row = new Border
            {
                Padding = new Thickness(14, 12, 14, 12),
                BorderBrush = ThemeBrush("DxBorderSoft"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            string brushKey =
                p.Status == FleetPeerStatus.HasQuarivio ? "DxSuccess" :
                p.Status == FleetPeerStatus.NotProtected ? "DxWarning" : "DxTextDim";
            Ellipse dot = new Ellipse
            {
                Width = 9, Height = 9, Fill = ThemeBrush(brushKey),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(dot, 0);
            g.Children.Add(dot);

            StackPanel text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = SafeDisplay(string.IsNullOrEmpty(p.DeviceName) ? "Unknown device" : p.DeviceName) +
                       " - " + SafeDisplay(p.IpAddress?.ToString() ?? "No address", 64),
                FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrush("DxText"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = SafeDisplay(p.DeviceName, 512),
            });
            string code = ConsumerConnectionIdentity(p.DeviceId);
            string lastSeen = Relative(p.LastSeen);
            text.Children.Add(new TextBlock
            {
                Text = code + " - last seen " + lastSeen,
                FontSize = 10.5, Foreground = ThemeBrush("DxTextDim"),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = code + " - last seen " + lastSeen,
            });
            Grid.SetColumn(text, 1);
            g.Children.Add(text);

            string label =
                p.Status == FleetPeerStatus.HasQuarivio ? "Quarivio detected" :
                p.Status == FleetPeerStatus.NotProtected ? "No recent Quarivio signal" : "Checking device";
            TextBlock statusBlock = new TextBlock
            {
                Text = label,
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush(brushKey),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(statusBlock, 2);
            g.Children.Add(statusBlock);

            row.Child = g;
            return row;
        }

        /// <summary>
        /// Only a normalized 9-character code other than all zeros counts as valid; anything else
        /// yields the fallback text instead of a code.
        /// </summary>
        private static string ConsumerConnectionIdentity(string deviceId)
        {
            string code = FleetIdentity.NormalizeConnectionId(
                FleetIdentity.DeriveConnectionId(deviceId));
            if (code.Length != 9 || string.Equals(code, "000000000", StringComparison.Ordinal))
                return "Secure device identity unavailable";
            return "Connection code " + FleetIdentity.FormatConnectionId(code);
        }

        /// <summary>
        /// Turns a time into a coarse age: MinValue means "never", future times clamp to 0, and
        /// each unit truncates, so 3599 seconds is "59m ago", 3600 is "1h ago" and 90000 is "1d
        /// ago".
        /// </summary>
        private static string Relative(DateTime t)
        {
            if (t == DateTime.MinValue) return "never";
            // ToUniversalTime leaves UTC values unchanged and treats Local and Unspecified kinds
            // as local time.
            double s = (DateTime.UtcNow - t.ToUniversalTime()).TotalSeconds;
            if (s < 0) s = 0;
            if (s < 60) return ((int)s) + "s ago";
            if (s < 3600) return ((int)(s / 60)) + "m ago";
            if (s < 86400) return ((int)(s / 3600)) + "h ago";
            return ((int)(s / 86400)) + "d ago";
        }

        /// <summary>
        /// TryFindResource searches this control's resource chain up to the application resources;
        /// a missing key or a non-brush value falls back to gray.
        /// </summary>
        private Brush ThemeBrush(string key)
        {
            try { Brush b = TryFindResource(key) as Brush; if (b != null) return b; } catch { }
            return Brushes.Gray;
        }

        /// <summary>
        /// Turns carriage returns and line feeds into spaces and trims, so every label stays on one
        /// line; null becomes empty.
        /// </summary>
        private static string SafeDisplay(string value, int max = 160)
        {
            string safe = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            // Over the limit, the text is cut to max minus 3 characters plus "..."; for example
            // max 10 turns 12 letters into 7 letters and "...", 10 characters in all.
            if (safe.Length > max)
                return safe.Substring(0, Math.Max(0, max - 3)) + "...";
            return safe;
        }

        /// <summary>
        /// Runs the same path as a timer tick, so rapid clicks each cancel the previous fetch and
        /// only the last one publishes.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshAll();
        }
    }
}
