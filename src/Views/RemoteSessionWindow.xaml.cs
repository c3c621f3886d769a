/*
 * Runs the admin-side viewer window for one remote support peer. It takes tile frames and cursor
 * updates from the fleet transport, patches them onto a tile surface, and sends mouse, keyboard,
 * chat, clipboard, file, annotation and session-config messages back. Every action is gated on the
 * permissions the support session manager currently grants. ApplyGrantedPermissions reshapes the
 * UI and bumps a tool generation counter, and async sends compare against that counter so results
 * from an older grant or a closed window are discarded. Timers drive stats, pings, and a watchdog
 * that shows a reconnect overlay after 3s without frames and redials on a backoff.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Quarivio.Themes;
using Quarivio.Core;
using Quarivio.Core.Fleet;
using Quarivio.Core.Remote;

namespace Quarivio.Views
{
    public partial class RemoteSessionWindow : Window
    {
        /// <summary>
        /// One row of the chat list. FromLabel is built in OnChatAdded as the sender label plus the
        /// local time formatted HH:mm.
        /// </summary>
        public class ChatItem
        {
            public string FromLabel { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// The remote device this window serves. It must be non-null, and its DeviceId is checked
        /// through IsAuthorizedSender in every permission test.
        /// </summary>
        private readonly FleetPeer _peer;
        /// <summary>
        /// Backs ChatList. It is only changed on the UI thread through the dispatcher in
        /// OnChatAdded, and ApplyGrantedPermissions clears it when Chat is withdrawn.
        /// </summary>
        private readonly ObservableCollection<ChatItem> _chat = new ObservableCollection<ChatItem>();
        /// <summary>
        /// One row per dropped file. OnFileDrop writes Status and Progress on these rows, and
        /// OnFileAck finds them by FileId.
        /// </summary>
        private readonly ObservableCollection<TransferViewItem> _transfers = new ObservableCollection<TransferViewItem>();

        /// <summary>
        /// Counts distinct frame sequence numbers seen since the last stats tick. It is incremented
        /// with Interlocked on the transport thread and swapped back to 0 by OnStatsTick.
        /// </summary>
        private long _frameCount;
        /// <summary>
        /// Sum of JPEG tile payload bytes since the last stats tick. It is added with Interlocked
        /// and swapped to 0 in OnStatsTick.
        /// </summary>
        private long _bytesThisSecond;
        /// <summary>
        /// Extra keyframe requests the watchdog has sent while frames arrive but no image is
        /// showing. FirstKeyframeNudgeCap stops them after 15, which is about 15 seconds at the 1s
        /// watchdog cadence. The count resets when an image appears or the stream state is reset.
        /// </summary>
        private int _firstKeyframeNudges;
        private const int FirstKeyframeNudgeCap = 15;

        // FPS / stats
        private DispatcherTimer _statsTimer;
        /// <summary>
        /// Set when the window is constructed, so the first stats tick measures its rate over the
        /// whole time since construction.
        /// </summary>
        private long _lastStatsTickMs = Environment.TickCount;
        /// <summary>
        /// Watchdog that ticks every second. It only runs while View is granted, because it
        /// compares against the time of the last tile frame.
        /// </summary>
        private DispatcherTimer _reconnectWatchTimer;
        /// <summary>
        /// Sends a ping every 2 seconds. The replies feed _lastLatencyMs through OnPongReceived.
        /// </summary>
        private DispatcherTimer _pingTimer;
        /// <summary>
        /// Last round-trip time in ms. OnMediaRtt always overwrites it, and OnPongReceived only
        /// does so when no media RTT arrived in the last 2s.
        /// </summary>
        private int _lastLatencyMs;
        /// <summary>
        /// Tick time of the most recent media RTT, written and read with Interlocked so
        /// OnPongReceived can tell whether UDP RTT is still current.
        /// </summary>
        private long _lastMediaRttAtMs;
        /// <summary>
        /// Starts at construction time, so the watchdog waits more than 3s after the window is
        /// created before it declares the stream dead.
        /// </summary>
        private long _lastFrameAtMs = Environment.TickCount;

        /// <summary>
        /// Cursor overlay elements, created once by EnsureCursorHost on the first usable cursor
        /// update. They stay null until then, and the stats tick checks for that.
        /// </summary>
        private Grid _cursorHost;
        private Image _cursorImage;
        private System.Windows.Shapes.Path _cursorGlyph;
        /// <summary>
        /// Hotspot of a PNG cursor in host pixels. It is multiplied by the current screen scale
        /// when the cursor is placed.
        /// </summary>
        private int _cursorHotX;
        private int _cursorHotY;
        /// <summary>
        /// Hotspot of the vector glyph in viewer pixels. It is not scaled, because the glyph is
        /// drawn at a fixed size.
        /// </summary>
        private double _glyphHotX;
        private double _glyphHotY;
        /// <summary>
        /// True while the PNG child is the visible cursor and false while the vector glyph is
        /// shown.
        /// </summary>
        private bool _cursorUsesPng;
        /// <summary>
        /// 255 means no glyph has been applied yet. This lets the first ApplyStandardCursorGlyph
        /// call run and makes OnCursorArrived fall back to the arrow glyph.
        /// </summary>
        private byte _appliedGlyphId = 255;
        /// <summary>
        /// Tick time of the last cursor message. OnStatsTick hides the cursor once this is more
        /// than 3s old.
        /// </summary>
        private long _lastCursorMsgMs;

        /// <summary>
        /// Rates from the last stats tick. UpdateQualityDot reads the fps value together with
        /// _lastLatencyMs.
        /// </summary>
        private double _lastFps;
        private double _lastKbps;

        // Host-side input masking.
        private volatile bool _viewOnly;
        /// <summary>
        /// While true, press, move and wheel events are refused both when enqueued and when the
        /// queue sends them; release events still pass.
        /// </summary>
        private volatile bool _inputSuppressed; // set only while OnViewOnly flips _viewOnly
        private bool _fullscreen;
        /// <summary>
        /// The window state, style and resize mode captured on entering fullscreen and restored on
        /// leaving it.
        /// </summary>
        private WindowState _preFullscreenState;
        private WindowStyle _preFullscreenStyle = WindowStyle.SingleBorderWindow;
        private ResizeMode _preFullscreenResizeMode = ResizeMode.CanResize;
        /// <summary>
        /// The user's show/hide choice for the tools sidebar. ApplyGrantedPermissions combines it
        /// with the permissions and the fullscreen flag.
        /// </summary>
        private bool _sidebarVisible = true;

        // Quality preset currently requested (mirrors the combo).
        private RemoteQualityPreset _currentPreset = RemoteQualityPreset.Auto;

        // Multi Monitor: how many monitors the host reports.
        private int _monitorCount = 1;
        /// <summary>
        /// Zero-based monitor index sent to the host in the session config. OnMonitorList resets it
        /// to 0 when a new list no longer contains it.
        /// </summary>
        private int _currentMonitorIndex;
        /// <summary>
        /// Set while OnMonitorList repopulates the picker, so the SelectionChanged events raised by
        /// rebuilding are ignored by OnMonitorChanged.
        /// </summary>
        private bool _rebuildingMonitorPicker;

        /// <summary>
        /// Guards NotifyHostSessionEnd so the end message goes out at most once per window.
        /// </summary>
        private bool _endSent;
        // Resilient reconnect: the opaque token from SessionGranted, and the
        // give-up/backoff state. While the stream is dead we redial the host with
        // backoff (SendSessionResumeAsync) instead of dropping the user back to the
        // list, so a flaky link heals without the admin re-issuing an invite.
        private byte[] _resumeToken;
        /// <summary>
        /// Number of resume redials already made. Reaching ResumeDelaysMs.Length means give up, and
        /// a refused resume ack jumps straight to that value.
        /// </summary>
        private int _resumeAttempts;
        /// <summary>
        /// Earliest tick time at which the watchdog may send the next resume redial.
        /// </summary>
        private long _nextResumeAtMs;
        /// <summary>
        /// The wait after each redial; the six entries allow at most six redials. For example, the
        /// first redial goes out on the first tick after 8s without frames, the second no sooner
        /// than 2s later, then 4s, 8s, 16s and 30s. On the tick after the sixth redial the give-up
        /// text is shown.
        /// </summary>
        private static readonly int[] ResumeDelaysMs = { 2000, 4000, 8000, 16000, 30000, 30000 };

        // Viewer-side frame buffer: incremental tile frames patch this surface.
        private WriteableTileSurface _surface;
        /// <summary>
        /// Highest frame sequence accepted so far, with -1 meaning none. Frames below it are
        /// dropped unless they are a bootstrap keyframe.
        /// </summary>
        private int _highestSeq = -1;
        /// <summary>
        /// Sequence of the last frame counted for fps. Several tile messages that share one
        /// sequence count as a single frame.
        /// </summary>
        private int _lastSeenSeq = -1;
        /// <summary>
        /// Number of surface applies queued on the dispatcher but not yet finished. It is
        /// incremented on the transport thread and decremented in the UI-thread finally block.
        /// </summary>
        private int _pendingRenders;
        /// <summary>
        /// Inter frames are dropped when more than 3 applies are pending, so from the 4th pending
        /// apply on. Keyframes are never dropped by this check.
        /// </summary>
        private const int MaxPendingRenders = 3;

        // Host restart detection: frameSeq drops by more than this without a keyframe.
        private const int SeqRestartGap = 1024;

        // Zoom mode + record.
        private string _zoomMode = "Fit"; // Fit | Actual | Stretch
        /// <summary>
        /// Snapshot timer that runs only while recording; it is null otherwise.
        /// </summary>
        private DispatcherTimer _recordTimer;
        /// <summary>
        /// Also read on the transport thread in OnTilesArrived to decide whether raw tile frames
        /// are recorded.
        /// </summary>
        private bool _recording;

        // Clipboard sync / blank / lock. When on, local clipboard changes are pushed to
        // the host and host clipboard changes apply locally (ClipboardSyncService). _clipSync
        // tracks whether we enabled it so stop can be idempotent.
        private bool _clipSync;
        /// <summary>
        /// The exact delegate attached to ClipboardSyncService.OutgoingText, kept so
        /// StopClipboardSyncUi can detach it.
        /// </summary>
        private EventHandler<string> _clipOutHandler;
        private bool _inputLocked;  // remote input locked via SessionState
        private bool _blanked;      // screen blanked via SessionState

        // Annotate / laser pointer mode.
        private bool _annotateMode;
        /// <summary>
        /// Laser mode and annotate mode exclude each other; each toggle turns the other off.
        /// </summary>
        private bool _laserMode;
        /// <summary>
        /// Normalized stroke points held in two parallel lists. They are filled while the left
        /// button drags in annotate mode and sent as one line on release.
        /// </summary>
        private readonly List<double> _strokeX = new List<double>();
        private readonly List<double> _strokeY = new List<double>();
        /// <summary>
        /// True between BeginStroke and EndStroke. Moves only add points while it is set and the
        /// left button is down.
        /// </summary>
        private bool _stroking;
        /// <summary>
        /// Tick time of the last laser update, used to throttle laser sends to one every 60 ms.
        /// </summary>
        private long _lastLaserSendMs;
        /// <summary>
        /// Created in OnLoaded with DispatchQueuedInputAsync as its sender and an overflow
        /// callback. It is disposed and nulled on close or session end, which is why every use is
        /// null-conditional.
        /// </summary>
        private RemoteInputSendQueue _inputQueue;
        /// <summary>
        /// Starts at 1 and is incremented on a permission change, on close and when the session
        /// goes inactive. Async tool operations capture it first and stop touching the UI once it
        /// has moved on.
        /// </summary>
        private long _toolGeneration = 1;
        /// <summary>
        /// Earliest UTC time another chat message may be sent. SendChat sets it 1.1s ahead after
        /// each successful queue.
        /// </summary>
        private DateTime _nextChatSendUtc = DateTime.MinValue;
        /// <summary>
        /// Single-flight flags, each 0 or 1, claimed with CompareExchange so that one chat send,
        /// one clipboard push and one file drop can be in progress at a time.
        /// </summary>
        private int _chatSendInProgress;
        private int _clipboardSendInProgress;
        private int _fileSendInProgress;
        /// <summary>
        /// Set to 1 on close or when the session goes inactive. IsSameToolSession reads it so late
        /// async results are ignored.
        /// </summary>
        private int _windowClosed;
        /// <summary>
        /// The permission set last applied. A difference from the current grant bumps
        /// _toolGeneration.
        /// </summary>
        private RemotePermissions _appliedToolPermissions;

        /// <summary>
        /// Selects which theme brushes SetToolStatus uses.
        /// </summary>
        private enum ToolStatusTone { Information, Success, Error }

        /// <summary>
        /// Throws on a null peer. The header shows DeviceName, or DeviceId when the name is null.
        /// Transport wiring is deferred to Loaded.
        /// </summary>
        public RemoteSessionWindow(FleetPeer peer)
        {
            InitializeComponent();
            WindowBounds.Attach(this);
            _peer = peer ?? throw new ArgumentNullException(nameof(peer));
            HeaderPeerText.Text = "Remote session - " + (peer.DeviceName ?? peer.DeviceId);
            ChatList.ItemsSource = _chat;
            TransfersList.ItemsSource = _transfers;
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>
        /// In a window narrower than 1100 the stats text is hidden and the header narrowed. The
        /// sidebar is only resized while it is open (width above 0) and not fullscreen, so a hidden
        /// sidebar stays hidden.
        /// </summary>
        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            bool compact = ActualWidth > 0 && ActualWidth < 1100;
            if (StatsText != null) StatsText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            if (HeaderPeerText != null) HeaderPeerText.MaxWidth = compact ? 150 : 240;
            if (SidebarCol != null && SidebarCol.Width.Value > 0 && !_fullscreen)
                SidebarCol.Width = new GridLength(GetSessionSidebarWidth());
        }

        /// <summary>
        /// Examples: a window 1000 wide gets 300, one 1200 wide gets 380. Before layout,
        /// ActualWidth is 0 and the result is 380.
        /// </summary>
        private double GetSessionSidebarWidth()
        {
            // Responsive: in a narrow window, cap so the screen surface isn't starved.
            return (ActualWidth > 0 && ActualWidth < 1050) ? 300 : 380;
        }

        /// <summary>
        /// The surface and input queue are built before the transport events are subscribed, so the
        /// first frame or key handler finds them in place.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _surface = new WriteableTileSurface(ScreenImage);

            // The 512 and the overflow callback go to the queue; on overflow the session is ended
            // and the window closed.
            _inputQueue = new RemoteInputSendQueue(DispatchQueuedInputAsync, 512, OnInputQueueSafetyOverflow);

            // Subscribe to fleet frame event
            var fleet = QuarivioEngine.FleetSupport;
            // With no transport there are no subscriptions, and the window just shows its waiting
            // state.
            if (fleet != null)
            {
                fleet.RemoteTilesArrived += OnTilesArrived;
                fleet.RemoteChatReceived += OnChatNetwork;
                fleet.RemoteMonitorListReceived += OnMonitorList;
                fleet.RemotePongReceived += OnPongReceived;   // Ping/pong latency
                fleet.RemoteSessionResumeAckReceived += OnResumeAck; // resilient reconnect
                fleet.RemoteFileAckReceived += OnFileAck;
                fleet.RemoteMediaRttChanged += OnMediaRtt;          // UDP media RTT wins over TCP pongs
                fleet.RemoteTransportModeChanged += OnTransportMode; // Relayed status
                fleet.RemoteCursorArrived += OnCursorArrived;       // Remote shape-aware cursor
            }

            // The session token is the resume credential for SendSessionResumeAsync.
            _resumeToken = SupportSessionManager.Instance.SessionToken;
            // At this point _reconnectWatchTimer is still null, so the Start inside
            // ApplyGrantedPermissions does nothing. The watchdog is started further down only if
            // View is granted.
            ApplyGrantedPermissions();
            // Subscribe to chat events
            ChatService.MessageAdded += OnChatAdded;

            // Listen for session end / change — revokes the remote-input gate synchronously,
            // fires on the UI thread (see EndSessionInternal).
            SupportSessionManager.Instance.StateChanged += OnSessionStateChanged;

            // Stats timer ticks every second
            _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000)  };
            // OnStatsTick updates the stats text, the quality dot and the cursor timeout each
            // second.
            _statsTimer.Tick += OnStatsTick;
            _statsTimer.Start();

            _pingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2)  };
            _pingTimer.Tick += OnPingTick;
            _pingTimer.Start();

            // Reconnect watchdog: if we haven't seen a tile frame for >3s, show the overlay
            // and tell the admin the stream is down.
            _reconnectWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            _reconnectWatchTimer.Tick += OnReconnectWatchTick;
            // Without View there are no frames to watch, so the watchdog would only show a false
            // reconnect overlay.
            if (HasGrantedPermission(RemotePermissions.View)) _reconnectWatchTimer.Start();

            // Tell the host our initial quality preset and monitor selection.
            if (HasGrantedPermission(RemotePermissions.View))
                PushSessionConfigToClient();

            // Multi Monitor: ask the host how many monitors it has.
            if (HasGrantedPermission(RemotePermissions.View | RemotePermissions.MonitorPick))
                RequestMonitorList();

            // Applies the default Fit layout before any frame arrives.
            ApplyZoomMode();
            // Focuses the screen image so key events reach the window handlers from the start.
            ScreenImage.Focus();

            // Sweep stuck modifiers when the window loses focus (cross-OS key policy).
            Deactivated += OnWindowDeactivated;

            // Ask the host for an initial keyframe straight away, and re-ask until the
            // first frame actually lands — the host's ASK-first listener needs a UDP packet
            // from us to learn our endpoint before it can push anything.
            RequestKeyframe();
        }

        /// <summary>
        /// Fire-and-forget keyframe request. It does nothing without View, and transport errors are
        /// swallowed because the watchdog asks again.
        /// </summary>
        private async void RequestKeyframe()
        {
            try
            {
                if (!HasGrantedPermission(RemotePermissions.View)) return;
                var fleet = QuarivioEngine.FleetSupport;
                if (fleet != null) await fleet.SendRemoteKeyframeRequestAsync(_peer);
            }
            catch { }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // The closed flag and a new generation are set first, so any chat, clipboard or file
            // send still awaiting sees a stale context and leaves the UI alone.
            Interlocked.Exchange(ref _windowClosed, 1);
            Interlocked.Increment(ref _toolGeneration);
            try
            {
                // Disposing the queue first stops further input from reaching the host while the
                // rest of the teardown runs.
                try { _inputQueue?.Dispose(); } catch { }
                _inputQueue = null;
                var fleet = QuarivioEngine.FleetSupport;
                if (fleet != null)
                {
                    fleet.RemoteTilesArrived -= OnTilesArrived;
                    fleet.RemoteChatReceived -= OnChatNetwork;
                    fleet.RemoteMonitorListReceived -= OnMonitorList;
                    fleet.RemotePongReceived -= OnPongReceived;
                    fleet.RemoteSessionResumeAckReceived -= OnResumeAck;
                    fleet.RemoteFileAckReceived -= OnFileAck;
                    fleet.RemoteMediaRttChanged -= OnMediaRtt;
                    fleet.RemoteTransportModeChanged -= OnTransportMode;
                    fleet.RemoteCursorArrived -= OnCursorArrived;
                }

                // Tell the host the admin closed this window so it stops streaming
                // immediately — otherwise the sharer hands over remote input for the
                // whole session lifetime. Belt-and-suspenders: the session timeout
                // would catch this too.
                if (SupportSessionManager.Instance.IsActive)
                    NotifyHostSessionEnd();

                ChatService.MessageAdded -= OnChatAdded;
                SupportSessionManager.Instance.StateChanged -= OnSessionStateChanged;

                // Timers are stopped so no tick runs against a closed window.
                _statsTimer?.Stop();
                _reconnectWatchTimer?.Stop();
                _pingTimer?.Stop();
                StopRecordingUi();
                StopClipboardSyncUi();

                // Ends the local session last, after the host notification, using the close
                // reason.
                if (SupportSessionManager.Instance.IsActive)
                    SupportSessionManager.Instance.End("Closed by admin");
            }
            catch { }
        }

        private void OnSessionStateChanged(object sender, EventArgs e)
        {
            // This handler runs synchronously on the UI thread for EVERY caller of
            // EndSessionInternal() — the timeout, MarkInactive(), the failure paths. It
            // only closes the window here; the sharer is told through the dedicated
            // SendSupportSessionEndAsync paths. Notifying HERE too made every
            // timeout-driven end broadcast a spurious host-side SupportEnd that cancelled
            // an unrelated session. State checks stay as defense in depth.
            bool active = SupportSessionManager.Instance.IsActive;
            // These flags are set synchronously, before the dispatcher hop, so async tool
            // operations stop at once even though the close itself is queued.
            if (!active)
            {
                Interlocked.Exchange(ref _windowClosed, 1);
                Interlocked.Increment(ref _toolGeneration);
            }
            // The inactive test uses both the captured value and a fresh read, so a session that
            // ended between the event and this callback is still torn down.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only tear down on an actual transition to INACTIVE; a state change while
                // the session stays active just re-applies the granted permissions.
                if (!active || !SupportSessionManager.Instance.IsActive)
                {
                    // Drop remote input immediately — don't wait for Close/Dispose to run.
                    try { _inputQueue?.Dispose(); } catch { }
                    _inputQueue = null;
                    StopRecordingUi();
                    try { Close(); } catch { }
                }
                else
                {
                    ApplyGrantedPermissions();
                }
            }));
        }

        /// <summary>
        /// An empty requirement is never satisfied. Example: granted View|Chat with required
        /// View|MonitorPick gives false, because MonitorPick is missing.
        /// </summary>
        internal static bool HasAllPermissions(RemotePermissions granted, RemotePermissions required)
            => required != RemotePermissions.None && (granted & required) == required;

        /// <summary>
        /// The peer must also be the session's authorized sender, so a window left open for another
        /// device gets no permissions.
        /// </summary>
        private bool HasGrantedPermission(RemotePermissions required)
        {
            var session = SupportSessionManager.Instance;
            return session.IsAuthorizedSender(_peer.DeviceId) && HasAllPermissions(session.Permissions, required);
        }

        /// <summary>
        /// Must run on the UI thread. The text is cut to 512 characters, theme brushes are resolved
        /// with hard-coded fallbacks, and a LiveRegionChanged event is raised so assistive
        /// technology announces the new status.
        /// </summary>
        private void SetToolStatus(string message, ToolStatusTone tone)
        {
            if (SessionToolStatusPanel == null || SessionToolStatusText == null) return;
            SessionToolStatusText.Text = SafeToolDisplay(message, 512);
            SessionToolStatusText.ToolTip = SessionToolStatusText.Text;
            SessionToolStatusPanel.Visibility = Visibility.Visible;
            bool error = tone == ToolStatusTone.Error;
            bool info = tone == ToolStatusTone.Information;
            SessionToolStatusPanel.Background = ResolveToolBrush(error ? "DxDangerSoftBg" : info ? "DxAccentSoft" : "DxSuccessSoftBg", System.Windows.Media.Brushes.Transparent);
            SessionToolStatusPanel.BorderBrush = ResolveToolBrush(error ? "DxDanger" : info ? "DxAccent" : "DxSuccess", error ? System.Windows.Media.Brushes.IndianRed : info ? System.Windows.Media.Brushes.SteelBlue : System.Windows.Media.Brushes.SeaGreen);
            SessionToolStatusText.Foreground = ResolveToolBrush(error ? "DxDangerSoft" : info ? "DxAccent" : "DxSuccessSoft", error ? System.Windows.Media.Brushes.IndianRed : info ? System.Windows.Media.Brushes.SteelBlue : System.Windows.Media.Brushes.SeaGreen);
            string announcement = "Remote session tool status: " + SessionToolStatusText.Text;
            System.Windows.Automation.AutomationProperties.SetName(SessionToolStatusPanel, announcement);
            System.Windows.Automation.AutomationProperties.SetHelpText(SessionToolStatusPanel, announcement);
            var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(SessionToolStatusText)
                       ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(SessionToolStatusText);
            peer?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        }

        private System.Windows.Media.Brush ResolveToolBrush(string key, System.Windows.Media.Brush fallback)
            => TryFindResource(key) as System.Windows.Media.Brush ?? fallback;

        /// <summary>
        /// Line breaks become spaces before trimming. Example: max 10 with a 12-character value
        /// keeps the first 7 characters plus "...". With max below 3 only "..." remains.
        /// </summary>
        private static string SafeToolDisplay(string value, int max)
        {
            string clean = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return clean.Length <= max ? clean : clean.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        /// <summary>
        /// Hides the panel and resets its accessibility name and help text to their idle values.
        /// </summary>
        private void ClearToolStatus()
        {
            if (SessionToolStatusPanel == null || SessionToolStatusText == null) return;
            SessionToolStatusText.Text = string.Empty;
            SessionToolStatusText.ToolTip = null;
            SessionToolStatusPanel.Visibility = Visibility.Collapsed;
            System.Windows.Automation.AutomationProperties.SetName(SessionToolStatusPanel, "Remote session tool status");
            System.Windows.Automation.AutomationProperties.SetHelpText(SessionToolStatusPanel, string.Empty);
        }

        /// <summary>
        /// Runs directly on the UI thread and posts through the dispatcher otherwise. If posting
        /// throws InvalidOperationException the message is dropped.
        /// </summary>
        private void SetToolStatusFromAnyThread(string message, ToolStatusTone tone)
        {
            if (Dispatcher.CheckAccess())
            {
                SetToolStatus(message, tone);
                return;
            }
            try { Dispatcher.BeginInvoke(new Action(() => SetToolStatus(message, tone))); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// All four must hold: the window is open, the generation is unchanged, the session is
        /// active, and this peer is still the authorized sender.
        /// </summary>
        private bool IsSameToolSession(long generation)
        {
            var session = SupportSessionManager.Instance;
            return Volatile.Read(ref _windowClosed) == 0
                && generation == Interlocked.Read(ref _toolGeneration)
                && session.IsActive
                && session.IsAuthorizedSender(_peer.DeviceId);
        }

        /// <summary>
        /// The permission is re-checked against the live grant as well as the generation.
        /// </summary>
        private bool IsCurrentToolContext(long generation, RemotePermissions permission)
            => IsSameToolSession(generation) && HasGrantedPermission(permission);

        /// <summary>
        /// Failures become exceptions rather than a false result, so each caller's catch block can
        /// show the reason. A null payload is sent as an empty array, and a send the transport
        /// refuses surfaces as an IOException.
        /// </summary>
        private async System.Threading.Tasks.Task DispatchToolActionAsync(long generation, RemotePermissions permission,
            FleetMessageKind kind, byte[] payload)
        {
            if (!IsCurrentToolContext(generation, permission))
                throw new InvalidOperationException("The remote session or permission changed.");
            var fleet = QuarivioEngine.FleetSupport;
            if (fleet == null) throw new InvalidOperationException("Remote support transport is unavailable.");
            bool accepted = await fleet.SendSessionBoundPayloadAsync(_peer, kind, payload ?? Array.Empty<byte>());
            if (!accepted) throw new IOException("The secure transport did not accept the request.");
        }

        /// <summary>
        /// Safe to call repeatedly. It runs on load, on session changes, after the view-only
        /// toggle, when leaving fullscreen and when the sidebar is toggled. The generation is
        /// bumped only when the permission set has actually changed.
        /// </summary>
        private void ApplyGrantedPermissions()
        {
            var granted = SupportSessionManager.Instance.Permissions;
            if (_appliedToolPermissions != granted)
            {
                _appliedToolPermissions = granted;
                Interlocked.Increment(ref _toolGeneration);
            }
            bool view = HasAllPermissions(granted, RemotePermissions.View);
            bool control = HasAllPermissions(granted, RemotePermissions.Control);
            bool chat = HasAllPermissions(granted, RemotePermissions.Chat);
            bool clipboard = HasAllPermissions(granted, RemotePermissions.Clipboard);
            bool files = HasAllPermissions(granted, RemotePermissions.FileTransfer);
            // Monitor picking, annotating and recording all require View as well, since each acts
            // on the viewed screen.
            bool monitorPick = HasAllPermissions(granted, RemotePermissions.View | RemotePermissions.MonitorPick);
            bool annotate = HasAllPermissions(granted, RemotePermissions.View | RemotePermissions.Annotate);
            bool record = HasAllPermissions(granted, RemotePermissions.View | RemotePermissions.Record);

            ChatPanel.Visibility = chat ? Visibility.Visible : Visibility.Collapsed;
            ChatInput.IsEnabled = chat;
            // Send buttons and the drop surface stay disabled while their single-flight flag is
            // set, even when the permission is present.
            ChatSendBtn.IsEnabled = chat && Volatile.Read(ref _chatSendInProgress) == 0;

            ClipboardPanel.Visibility = clipboard ? Visibility.Visible : Visibility.Collapsed;
            ClipboardInput.IsEnabled = clipboard;
            ClipboardPushBtn.IsEnabled = clipboard && Volatile.Read(ref _clipboardSendInProgress) == 0;
            FileTransferPanel.Visibility = files ? Visibility.Visible : Visibility.Collapsed;
            FileDropSurface.AllowDrop = files && Volatile.Read(ref _fileSendInProgress) == 0;

            // The picker only appears once the host has reported more than one monitor.
            MonitorPicker.Visibility = monitorPick && _monitorCount > 1 ? Visibility.Visible : Visibility.Collapsed;
            MonitorPicker.IsEnabled = monitorPick;
            QualityPicker.IsEnabled = view;
            ZoomModePicker.IsEnabled = view;
            ViewOnlyBtn.Visibility = view && control ? Visibility.Visible : Visibility.Collapsed;
            ViewOnlyBtn.IsEnabled = control;
            // The screen takes mouse input when control is allowed and view-only is off, or when
            // annotation is allowed, because annotation uses the same mouse handlers.
            ScreenImage.IsHitTestVisible = (view && control && !_viewOnly) || annotate;
            CadBtn.Visibility = control ? Visibility.Visible : Visibility.Collapsed;
            WinKeyBtn.Visibility = control ? Visibility.Visible : Visibility.Collapsed;
            LockWorkstationBtn.Visibility = control ? Visibility.Visible : Visibility.Collapsed;
            ScreenshotBtn.Visibility = view ? Visibility.Visible : Visibility.Collapsed;
            QuickActionsPanel.Visibility = view || control ? Visibility.Visible : Visibility.Collapsed;
            KeyCombosPanel.Visibility = control ? Visibility.Visible : Visibility.Collapsed;
            RecordBtn.Visibility = record ? Visibility.Visible : Visibility.Collapsed;
            RecordBtn.IsEnabled = record;
            ClipSyncBtn.Visibility = clipboard ? Visibility.Visible : Visibility.Collapsed;
            InputLockBtn.Visibility = control ? Visibility.Visible : Visibility.Collapsed;
            BlankBtn.Visibility = control ? Visibility.Visible : Visibility.Collapsed;
            AnnotateBtn.Visibility = annotate ? Visibility.Visible : Visibility.Collapsed;
            LaserBtn.Visibility = annotate ? Visibility.Visible : Visibility.Collapsed;
            SessionControlsPanel.Visibility = record || clipboard || control || annotate ? Visibility.Visible : Visibility.Collapsed;

            // The sidebar column collapses to 0 when no tool is granted, when the user has hidden
            // it, or in fullscreen.
            bool hasAnyTool = chat || clipboard || files || view || control || annotate || record;
            SidebarBorder.Visibility = hasAnyTool ? Visibility.Visible : Visibility.Collapsed;
            SidebarCol.Width = hasAnyTool && _sidebarVisible && !_fullscreen
                ? new GridLength(GetSessionSidebarWidth())
                : new GridLength(0);
            ToggleSidebarBtn.Visibility = hasAnyTool ? Visibility.Visible : Visibility.Collapsed;

            // When View is withdrawn the picture, cursor, pulses and annotations are wiped, and
            // the watchdog and recording stop, so no stale screen stays visible.
            if (!view)
            {
                WaitingText.Text = "Screen viewing was not granted for this session.";
                WaitingText.Visibility = Visibility.Visible;
                try { _surface?.Reset(); } catch { }
                ScreenImage.Source = null;
                CursorLayer.Children.Clear();
                PulseLayer.Children.Clear();
                AnnotationLayer.Children.Clear();
                if (_cursorHost != null) _cursorHost.Visibility = Visibility.Collapsed;
                ReconnectOverlay.Visibility = Visibility.Collapsed;
                _reconnectWatchTimer?.Stop();
                StopRecordingUi();
            }
            else
            {
                // Restarting an already running DispatcherTimer is harmless, so this path runs on
                // every call.
                _reconnectWatchTimer?.Start();
            }

            // Losing Control drops queued input and forces view-only. The lock and blank flags are
            // reset locally only; no state message goes to the host.
            if (!control)
            {
                try { _inputQueue?.Clear(); } catch { }
                _viewOnly = true;
                ViewOnlyBadge.Visibility = view ? Visibility.Visible : Visibility.Collapsed;
                _inputLocked = false;
                _blanked = false;
                InputLockBtn.Content = "Lock remote input";
                BlankBtn.Content = "Blank remote screen";
            }
            // Losing a tool permission also clears its local data: the chat history, clipboard
            // text, transfer rows and the clipboard sync subscription.
            if (!chat)
            {
                _chat.Clear();
                ChatInput.Clear();
            }
            if (!clipboard)
            {
                ClipboardInput.Clear();
                StopClipboardSyncUi();
            }
            if (!files)
            {
                _transfers.Clear();
                try { FileTransferService.ResetSession(); } catch { }
            }
            // The status panel is only cleared once none of the tools that post to it remain.
            if (!chat && !clipboard && !files) ClearToolStatus();
            if (!record) StopRecordingUi();
            if (!annotate)
            {
                _annotateMode = false;
                _laserMode = false;
                _stroking = false;
                _strokeX.Clear();
                _strokeY.Clear();
                AnnotationLayer.Children.Clear();
                // Leaving annotation restores the default cursor over the screen image.
                ScreenImage.Cursor = null;
            }
        }

        // --- Frame arrival ---
        private void OnTilesArrived(object sender, FleetSupport.RemoteTilesReceived ev)
        {
            // Runs on the transport thread. Timestamps, counters and sequence checks are done
            // here, and only the surface apply is queued to the UI thread.
            if (!HasGrantedPermission(RemotePermissions.View)) return;
            var f = ev?.Frame;
            if (f == null) return;
            // The watchdog reads this timestamp. Any frame, even one dropped below as stale,
            // proves the stream is alive.
            Interlocked.Exchange(ref _lastFrameAtMs, Environment.TickCount);
            // Record the raw tile frame so playback is lossless.
            if (_recording && ev.Raw != null && HasGrantedPermission(RemotePermissions.View | RemotePermissions.Record))
                SessionRecorder.RecordTileFrame(ev.Raw);

            // Detect host restart — seq went backwards by more than the wrap gap without a keyframe.
            if (_highestSeq >= 0 && f.FrameSeq < _highestSeq - SeqRestartGap)
            {
                // Resetting both counters makes the next frame count as the first after the host
                // restart.
                _lastSeenSeq = -1;
                _highestSeq = -1;
            }

            // FPS counts distinct sequences, so several tile messages for one frame add only one.
            if (f.FrameSeq != _lastSeenSeq)
            {
                _lastSeenSeq = f.FrameSeq;
                Interlocked.Increment(ref _frameCount);
            }
            if (f.Tiles != null)
            {
                long bytes = 0;
                // Only JPEG payload bytes are counted, and null tiles are skipped.
                foreach (var t in f.Tiles) if (t?.Jpeg != null) bytes += t.Jpeg.Length;
                Interlocked.Add(ref _bytesThisSecond, bytes);
            }

            // Bootstrap rule (no screen and no input after a reconnect): a keyframe whose seq is
            // lower than ours is normally dropped, but if we have NOTHING on screen (no image yet)
            // we must accept it — otherwise a host restart or a missed early frame leaves the viewer
            // blank forever with input already flowing to a screen it can't see. Once an image is
            // showing, stale frames are still dropped as before.
            bool bootstrapKeyframe = f.IsKeyframe && _surface != null && !_surface.HasImage;
            // Example: with _highestSeq 100, a non-keyframe with seq 98 is dropped. A keyframe
            // with seq 98 while no image is shown is applied, and _highestSeq stays 100.
            if (_highestSeq >= 0 && f.FrameSeq < _highestSeq && !bootstrapKeyframe) return;
            if (f.FrameSeq > _highestSeq) _highestSeq = f.FrameSeq;

            // Drop non-keyframe frames if UI is flooded (apply is still in flight).
            if (!f.IsKeyframe && Volatile.Read(ref _pendingRenders) > MaxPendingRenders) return;

            // Incremented before queuing and decremented in finally, so the counter stays balanced
            // even when Apply throws.
            Interlocked.Increment(ref _pendingRenders);
            // Render priority puts the apply ahead of ordinary dispatcher work.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                try
                {
                    // The surface is checked again on the UI thread, since a reset may have run in
                    // between.
                    _surface?.Apply(f);
                    if (_surface != null && _surface.HasImage)
                    {
                        WaitingText.Visibility = Visibility.Collapsed;
                        // Once we've got a usable image, stop the keyframe retry loop —
                        // the host is now feeding us via inter frames and hitting the
                        // periodic keyframe schedule is all we need.
                        _firstKeyframeNudges = 0;
                        // Actual-size zoom must track the tile surface dimensions when a keyframe
                        // arrives (they may differ from the capture-time image size).
                        if (_zoomMode == "Actual") SyncActualSize();
                    }
                }
                catch (Exception ex)
                {
                    // A silently-dropped frame looks like "stuck overlay" to the admin.
                    // Throttled so a bad stream can't flood the log.
                    RemoteDiag.WarnThrottled("RemoteViewer", "apply", "tile apply failed: " + ex.Message);
                }
                finally
                {
                    Interlocked.Decrement(ref _pendingRenders);
                }
            }));
        }

        /// <summary>
        /// Fire-and-forget every 2s; errors are ignored and the next tick tries again.
        /// </summary>
        private async void OnPingTick(object sender, EventArgs e)
        {
            try
            {
                var fleet = QuarivioEngine.FleetSupport;
                if (fleet != null) await fleet.SendRemotePingAsync(_peer);
            }
            catch { }
        }

        // TCP pong latency only counts while no UDP media RTT has arrived for 2s.
        private void OnPongReceived(object sender, int rttMs)
        {
            // Example: a media RTT at tick 10000 followed by a pong at 11500 leaves the latency
            // unchanged; a pong at 12500 replaces it.
            if (Environment.TickCount - Interlocked.Read(ref _lastMediaRttAtMs) > 2000)
                _lastLatencyMs = rttMs;
        }

        /// <summary>
        /// Media RTT always wins. Its timestamp then mutes pongs for the next 2s.
        /// </summary>
        private void OnMediaRtt(object sender, int rttMs)
        {
            _lastLatencyMs = rttMs;
            Interlocked.Exchange(ref _lastMediaRttAtMs, Environment.TickCount);
        }

        /// <summary>
        /// Transport events can arrive off the UI thread, so the status text is set through the
        /// dispatcher. A null mode shows "Connected".
        /// </summary>
        private void OnTransportMode(object sender, string mode)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { StatusText.Text = mode ?? "Connected"; }
                catch { }
            }));
        }

        // 1s tick — snapshot, reset counters, update FPS/KBps display.
        private void OnStatsTick(object sender, EventArgs e)
        {
            // Rates use the real elapsed time, at least 1 ms. Example: 45 frames and 2,304,000
            // bytes over 1000 ms show 45.0 fps and 2250 KB/s.
            try
            {
                long now = Environment.TickCount;
                long elapsedMs = Math.Max(1, now - _lastStatsTickMs);
                _lastStatsTickMs = now;

                long frames = Interlocked.Exchange(ref _frameCount, 0);
                long bytes = Interlocked.Exchange(ref _bytesThisSecond, 0);

                _lastFps = frames * 1000.0 / elapsedMs;
                _lastKbps = bytes / 1024.0 * 1000.0 / elapsedMs;

                StatsText.Text = $"{_lastFps:F1} fps - {_lastKbps:F0} KB/s - {_lastLatencyMs} ms - {_currentPreset}";
                // The quality dot uses the rates just computed.
                UpdateQualityDot();

                // Cursor shape source of truth = the remote CursorMessage. If no message has
                // arrived for a while, hide the cursor (host unavailable) instead of leaving
                // a stale glyph at a frozen position.
                if (_cursorHost != null && _cursorHost.Visibility == Visibility.Visible &&
                    now - Interlocked.Read(ref _lastCursorMsgMs) > 3000)
                    _cursorHost.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        // --- Cursor overlay ---
        private void OnCursorArrived(object sender, FleetSupport.RemoteCursorReceived ev)
        {
            // Runs on the transport thread. The arrival time is recorded at once, and the overlay
            // work is queued at Render priority.
            var u = ev?.Update;
            if (u == null) return;
            Interlocked.Exchange(ref _lastCursorMsgMs, Environment.TickCount);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                try
                {
                    // Without surface dimensions there is no scale to map host coordinates, so the
                    // update is dropped.
                    if (_surface == null || _surface.PixelWidth <= 0 || _surface.PixelHeight <= 0) return;
                    EnsureCursorHost();

                    // A PNG (classic custom cursor / URL-theme bitmap) wins over the glyph.
                    if (u.HasPngShape && u.Png != null && u.Png.Length > 0)
                    {
                        try
                        {
                            // OnLoad caching decodes the PNG fully before the stream is disposed,
                            // and Freeze makes the bitmap read-only.
                            var bmp = new System.Windows.Media.Imaging.BitmapImage();
                            using (var ms = new System.IO.MemoryStream(u.Png))
                            {
                                bmp.BeginInit();
                                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                bmp.StreamSource = ms;
                                bmp.EndInit();
                            }
                            bmp.Freeze();
                            _cursorImage.Source = bmp;
                            _cursorImage.Visibility = Visibility.Visible;
                            _cursorGlyph.Visibility = Visibility.Collapsed;
                            // The Tag keeps the host-side draw size, at least 1x1, so placement
                            // below can scale it.
                            _cursorImage.Tag = new Size(Math.Max(1, u.DrawW), Math.Max(1, u.DrawH));
                            _cursorHotX = u.HotX;
                            _cursorHotY = u.HotY;
                            _cursorUsesPng = true;
                        }
                        catch { /* undecodable png — keep current glyph */ }
                    }
                    else if (u.HasShapeId)
                    {
                        // Standard shape: approximate with the closest vector glyph. Never let a
                        // stale PNG overlay a newer standard shape.
                        ApplyStandardCursorGlyph(u.ShapeId);
                    }
                    // When no PNG is showing and no glyph has been applied yet (sentinel 255), the
                    // default arrow glyph is set so something is drawn.
                    if (!_cursorUsesPng && _appliedGlyphId == 255) ApplyStandardCursorGlyph(0);

                    // A hidden cursor keeps its shape; only the host element is collapsed.
                    if (!u.Visible)
                    {
                        _cursorHost.Visibility = Visibility.Collapsed;
                        return;
                    }

                    // Host pixel space -> viewer coords: scale by the rendered ScreenImage size,
                    // then translate into the CursorLayer canvas (handles Fit letterbox centering).
                    double scaleX = ScreenImage.ActualWidth / _surface.PixelWidth;
                    // Example: a 1920x1080 surface drawn at 960x540 gives a scale of 0.5, so host
                    // point (100,200) becomes (50,100) in the image. TranslatePoint then adds any
                    // Fit letterbox offset inside the cursor layer.
                    double scaleY = ScreenImage.ActualHeight / _surface.PixelHeight;
                    // Before layout the image has zero size, which would place the cursor at the
                    // origin, so the update is skipped.
                    if (scaleX <= 0 || scaleY <= 0) return;
                    Point p;
                    // If the image and layer share no visual tree, the untranslated scaled point
                    // is used instead.
                    try { p = ScreenImage.TranslatePoint(new Point(u.X * scaleX, u.Y * scaleY), CursorLayer); }
                    catch { p = new Point(u.X * scaleX, u.Y * scaleY); }

                    // Hotspot scaled into viewer pixels so the spot sits ON host coords.
                    if (_cursorUsesPng && _cursorImage.Tag is Size drawn)
                    {
                        // Example: a PNG drawn 32x32 with hotspot (16,16) at scale 0.5 becomes
                        // 16x16 and is placed 8 px left and up of the mapped point.
                        _cursorImage.Width = Math.Max(1, drawn.Width * scaleX);
                        _cursorImage.Height = Math.Max(1, drawn.Height * scaleY);
                        Canvas.SetLeft(_cursorHost, p.X - _cursorHotX * scaleX);
                        Canvas.SetTop(_cursorHost, p.Y - _cursorHotY * scaleY);
                    }
                    else
                    {
                        // The glyph hotspot is already in viewer pixels, so it is subtracted
                        // without scaling.
                        Canvas.SetLeft(_cursorHost, p.X - _glyphHotX);
                        Canvas.SetTop(_cursorHost, p.Y - _glyphHotY);
                    }
                    _cursorHost.Visibility = Visibility.Visible;
                }
                catch { }
            }));
        }

        /// <summary>
        /// Creates the overlay once. Hit testing is off on all three elements so the cursor never
        /// takes mouse events from the screen image underneath.
        /// </summary>
        private void EnsureCursorHost()
        {
            if (_cursorHost != null) return;
            _cursorImage = new Image { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(_cursorImage, System.Windows.Media.BitmapScalingMode.HighQuality);
            _cursorGlyph = new System.Windows.Shapes.Path { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
            _cursorHost = new Grid { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            _cursorHost.Children.Add(_cursorImage);
            _cursorHost.Children.Add(_cursorGlyph);
            CursorLayer.Children.Add(_cursorHost);
        }

        /// <summary>
        /// Returns early when the same glyph is already showing. Any id other than 1 or 9,
        /// including the 0 default, draws the arrow. Applying a glyph always hides the PNG child.
        /// </summary>
        private void ApplyStandardCursorGlyph(byte shapeId)
        {
            if (_appliedGlyphId == shapeId && !_cursorUsesPng) return;
            _cursorUsesPng = false;
            _appliedGlyphId = shapeId;
            _cursorImage.Visibility = Visibility.Collapsed;
            // Classic Windows cursors drawn at an approximate hotspot. Outline style so the
            // glyph reads on any background.
            string data;
            bool outlineOnly = false;
            switch (shapeId)
            {
                case 1: // IBeam — I-beam
                    data = "M 4,0 H 10 M 7,0 V 18 M 4,18 H 10";
                    outlineOnly = true;
                    _glyphHotX = 7; _glyphHotY = 9;
                    break;
                case 9: // SizeAll — four-way
                    data = "M 8,0 V 16 M 0,8 H 16";
                    outlineOnly = true;
                    _glyphHotX = 8; _glyphHotY = 8;
                    break;
                default: // Arrow (white w/ black outline)
                    data = "M 0,0 L 0,17 L 4,13 L 7,19 L 10,17.5 L 7,12 L 12.5,12 Z";
                    _glyphHotX = 0; _glyphHotY = 0;
                    break;
            }
            try
            {
                // The path strings are fixed; if parsing fails the glyph keeps its previous look.
                _cursorGlyph.Data = System.Windows.Media.Geometry.Parse(data);
                if (outlineOnly)
                {
                    _cursorGlyph.Fill = null;
                    _cursorGlyph.Stroke = System.Windows.Media.Brushes.White;
                    _cursorGlyph.StrokeThickness = 2;
                    _cursorGlyph.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    { Color = System.Windows.Media.Colors.Black, BlurRadius = 2, ShadowDepth = 0 };
                }
                else
                {
                    _cursorGlyph.Fill = System.Windows.Media.Brushes.White;
                    _cursorGlyph.Stroke = System.Windows.Media.Brushes.Black;
                    _cursorGlyph.StrokeThickness = 1;
                    _cursorGlyph.Effect = null;
                }
                _cursorGlyph.Visibility = Visibility.Visible;
            }
            catch { }
        }

        // Colored dot reflects perceived quality using current fps + latency.
        private void UpdateQualityDot()
        {
            // Examples: 30 fps at 79 ms gives the success brush, 40 fps at 120 ms the warning
            // brush, and 10 fps the danger brush whatever the latency. A missing resource throws,
            // and the previous fill is kept.
            try
            {
                System.Windows.Media.Brush newBrush;
                if (_lastFps >= 30 && _lastLatencyMs < 80)
                    newBrush = (System.Windows.Media.Brush)FindResource("DxSuccess");
                else if (_lastFps >= 15)
                    newBrush = (System.Windows.Media.Brush)FindResource("DxWarning");
                else
                    newBrush = (System.Windows.Media.Brush)FindResource("DxDanger");
                QualityDot.Fill = newBrush;
            }
            catch { }
        }

        private void OnReconnectWatchTick(object sender, EventArgs e)
        {
            try
            {
                long now = Environment.TickCount;
                long last = Interlocked.Read(ref _lastFrameAtMs);
                // Example: a last frame at tick 50000 and now 53500 gives 3500, which is over
                // 3000, so the overlay path runs.
                long sinceMs = now - last;

                // Stream is dead (>3s): stop showing a frozen frame, start redialling the host
                // with backoff, and give up gracefully after the last attempt.
                if (sinceMs > 3000)
                {
                    // The overlay is shown and the stale frame reset only on the tick that first
                    // sees the silence.
                    if (ReconnectOverlay.Visibility != Visibility.Visible)
                    {
                        ReconnectOverlay.Visibility = Visibility.Visible;
                        ResetStreamState();
                    }
                    // Checked first, so after the last redial or a refusal every tick only shows
                    // the give-up text.
                    if (_resumeAttempts >= ResumeDelaysMs.Length)
                    {
                        ReconnectSubText.Text = "Connection lost - close this window and reconnect.";
                    }
                    else if (sinceMs > 8000 && _resumeToken != null && now >= _nextResumeAtMs)
                    {
                        // The delay is chosen before incrementing, so the first redial waits
                        // ResumeDelaysMs[0] = 2000 ms before the next one is allowed.
                        _nextResumeAtMs = now + ResumeDelaysMs[_resumeAttempts];
                        _resumeAttempts++;
                        ReconnectSubText.Text = "Attempting to resume session (try " + _resumeAttempts + "/" + ResumeDelaysMs.Length + ")...";
                        AttemptResumeAsync();
                    }
                    else
                    {
                        // Between 3s and 8s of silence, or between redials, a keyframe is
                        // requested every tick in case only frames were lost.
                        ReconnectSubText.Text = "No frames for " + (sinceMs / 1000) + "s - waiting for stream to resume.";
                        RequestKeyframe();
                    }
                }
                else if (ReconnectOverlay.Visibility == Visibility.Visible)
                {
                    // Frames are back, so the overlay is hidden and the backoff reset, and a later
                    // outage starts from the first delay.
                    ReconnectOverlay.Visibility = Visibility.Collapsed;
                    _resumeAttempts = 0;
                    _nextResumeAtMs = 0;
                }
                else if (_surface != null && !_surface.HasImage && _firstKeyframeNudges < FirstKeyframeNudgeCap)
                {
                    // Stream is alive but we still have no picture: keep nudging for a
                    // keyframe at a gentle cadence until the first one lands.
                    _firstKeyframeNudges++;
                    // Up to FirstKeyframeNudgeCap requests, one per tick, while frames arrive but
                    // nothing has been drawn yet.
                    RequestKeyframe();
                }
            }
            catch { }
        }

        /// <summary>
        /// Refreshes a remote-only peer's rendezvous entry before redialling, then sends the resume
        /// token. Errors at either stage are swallowed, and the watchdog schedules the next try.
        /// </summary>
        private async System.Threading.Tasks.Task AttemptResumeAsync()
        {
            try
            {
                var fleet = QuarivioEngine.FleetSupport;
                if (fleet == null) return;

                // Rendezvous re-discovery: the friend may have restarted and
                // bound a new host:port, which would make the file-persisted peer address stale
                // and send the resume redial into the void. Actively look the friend up first —
                // only IsRemoteOnly peers have a rendezvous entry.
                try
                {
                    if (_peer.IsRemoteOnly)
                    {
                        var rdzv = QuarivioEngine.GetOrStartRendezvous();
                        if (rdzv != null)
                        {
                            // The connection id is derived from the peer's DeviceId, and the
                            // lookup makes 2 attempts with a 2s setting per the call's arguments.
                            var connId = FleetIdentity.DeriveConnectionId(_peer.DeviceId);
                            var fresh = await rdzv.LookupWithRetryAsync(connId, 2,
                                TimeSpan.FromSeconds(2), CancellationToken.None);
                            if (fresh != null && !string.IsNullOrEmpty(fresh.DeviceId))
                            {
                                // Registers the looked-up peer with fresh identity fields so later
                                // sends use the new entry.
                                QuarivioEngine.FleetDiscovery?.RegisterRemotePeer(new FleetPeer
                                {
                                    DeviceId = fresh.DeviceId,
                                    DeviceName = fresh.DeviceName,
                                    Fingerprint = fresh.Fingerprint,
                                    StaticPublicBlob = fresh.StaticPublicBlob,
                                    Status = FleetPeerStatus.HasQuarivio,
                                    IsRemoteOnly = true,
                                    FirstSeen = DateTime.UtcNow,
                                    LastSeen = DateTime.UtcNow
                                });
                            }
                        }
                    }
                }
                catch { /* best-effort: resume redial still proceeds with the cached address */ }

                // Sends the token saved from SessionGranted in OnLoaded.
                await fleet.SendSessionResumeAsync(_peer, _resumeToken);
            }
            catch { }
        }

        /// <summary>
        /// On a grant the backoff resets and a keyframe is requested after clearing the stale
        /// frame. A refusal exhausts the attempts, so the watchdog stops redialling and shows the
        /// give-up path.
        /// </summary>
        private void OnResumeAck(object sender, FleetSupport.RemoteResumeAckEventArgs e)
        {
            if (e == null) return;
            if (e.Granted)
            {
                _resumeAttempts = 0;
                _nextResumeAtMs = 0;
                ResetStreamState();
                RequestKeyframe();
            }
            else
            {
                // Host refused (token expired / window closed): stop hammering the watch loop
                // and tell the admin to reconnect with a fresh code instead of spinning forever.
                _resumeAttempts = ResumeDelaysMs.Length;
                // Only the text change is marshalled; the attempts counter is set directly above.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { ReconnectSubText.Text = "Session could not be resumed - close this window and reconnect."; }
                    catch { }
                }));
            }
        }

        // Wipe the stale frame and forget the last frame seq.
        private void ResetStreamState()
        {
            // Posted to the dispatcher, so any thread may call it. _highestSeq is kept, so older
            // non-keyframes are still dropped afterwards.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    _lastSeenSeq = -1;
                    _firstKeyframeNudges = 0;
                    _surface?.Reset();
                    WaitingText.Visibility = Visibility.Visible;
                }
                catch { }
            }));
        }

        // --- Input mapping ---
        private void GetNormalizedPoint(MouseEventArgs e, out double xn, out double yn)
        {
            // Example: a pointer at (480,270) over a 960x540 image gives (0.5,0.5). Points outside
            // the image are clamped to 0..1, and a zero-sized image gives 0.
            var pos = e.GetPosition(ScreenImage);
            double w = ScreenImage.ActualWidth;
            double h = ScreenImage.ActualHeight;
            xn = w > 0 ? pos.X / w : 0;
            yn = h > 0 ? pos.Y / h : 0;
            if (xn < 0) xn = 0; else if (xn > 1) xn = 1;
            if (yn < 0) yn = 0; else if (yn > 1) yn = 1;
        }

        /// <summary>
        /// Buttons outside the five mapped ones leave Button at its default value.
        /// </summary>
        private RemoteInputEvent BuildMouseEvent(MouseEventArgs e, RemoteInputKind kind, MouseButton? btn = null, int wheel = 0)
        {
            double xn, yn;
            GetNormalizedPoint(e, out xn, out yn);
            var ev = new RemoteInputEvent { Kind = kind, XNorm = xn, YNorm = yn, WheelDelta = wheel };
            if (btn.HasValue)
            {
                switch (btn.Value)
                {
                    case MouseButton.Left: ev.Button = RemoteMouseButton.Left; break;
                    case MouseButton.Right: ev.Button = RemoteMouseButton.Right; break;
                    case MouseButton.Middle: ev.Button = RemoteMouseButton.Middle; break;
                    case MouseButton.XButton1: ev.Button = RemoteMouseButton.X1; break;
                    case MouseButton.XButton2: ev.Button = RemoteMouseButton.X2; break;
                }
            }
            return ev;
        }

        // Release events bypass view-only/suppress (so we never strand remote buttons when
        // the flag flips mid-drag). Press/move/wheel are still gated.
        private void SendInputAsync(RemoteInputEvent ev)
        {
            try
            {
                bool isRelease = RemoteInputSendQueue.IsRelease(ev);
                if (ev == null || (!isRelease && (_viewOnly || _inputSuppressed))) return;
                // Checked at enqueue time; DispatchQueuedInputAsync checks again when the queue
                // actually sends.
                if (!HasGrantedPermission(RemotePermissions.Control)) return;
                _inputQueue?.TryEnqueue(ev);
            }
            catch { }
        }

        /// <summary>
        /// The queue's sender. The gates are re-checked here because an event can wait in the queue
        /// while view-only turns on or Control is withdrawn. Returning false tells the queue the
        /// event was not sent.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> DispatchQueuedInputAsync(
            RemoteInputEvent ev,
            System.Threading.CancellationToken cancellationToken)
        {
            bool isRelease = RemoteInputSendQueue.IsRelease(ev);
            if (ev == null || cancellationToken.IsCancellationRequested ||
                (!isRelease && (_viewOnly || _inputSuppressed)) ||
                !HasGrantedPermission(RemotePermissions.Control))
                return false;
            var fleet = QuarivioEngine.FleetSupport;
            return fleet != null &&
                await fleet.SendRemoteInputAsync(_peer, ev, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Used by the queue and by every failure in the view-only toggle. It ends the session and
        /// closes the window on the UI thread, unless the session is already inactive.
        /// </summary>
        private void OnInputQueueSafetyOverflow()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!SupportSessionManager.Instance.IsActive) return;
                try { SupportSessionManager.Instance.End("Remote input queue safety limit reached"); }
                catch { }
                try { Close(); } catch { }
            }));
        }

        /// <summary>
        /// While either mode is on, mouse events feed annotation instead of remote input.
        /// </summary>
        private bool AnnotationActive => _annotateMode || _laserMode;

        /// <summary>
        /// In annotate or laser mode, moves go to annotation and none reach the host as input.
        /// </summary>
        private void OnScreenMouseMove(object sender, MouseEventArgs e)
        {
            if (AnnotationActive) { HandleAnnotateMove(e); return; }
            SendInputAsync(BuildMouseEvent(e, RemoteInputKind.MouseMove));
        }

        /// <summary>
        /// Focus is taken first so later keys reach the window handlers. In annotate mode any
        /// button starts a stroke, and in laser mode presses do nothing.
        /// </summary>
        private void OnScreenMouseDown(object sender, MouseButtonEventArgs e)
        {
            ScreenImage.Focus();
            if (_annotateMode) { BeginStroke(e); return; }
            if (_laserMode) return;
            SendInputAsync(BuildMouseEvent(e, RemoteInputKind.MouseDown, e.ChangedButton));

            // Local instant pulse for low click-to-visuals latency. Skipped in laser mode above
            // so a left-button drag never drops permanent markers.
            try
            {
                // The normalized point goes to the host; the raw position drives the local pulse.
                double xn, yn;
                GetNormalizedPoint(e, out xn, out yn);
                var pos = e.GetPosition(ScreenImage);
                ShowLocalPulse(pos.X, pos.Y);
                // The task is discarded on purpose; the pulse is fire-and-forget.
                _ = SendClickPulseAsync(xn, yn);
            }
            catch { }
        }

        /// <summary>
        /// Mirrors the down handler, so annotate ends the stroke and laser sends nothing.
        /// </summary>
        private void OnScreenMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_annotateMode) { EndStroke(); return; }
            if (_laserMode) return;
            SendInputAsync(BuildMouseEvent(e, RemoteInputKind.MouseUp, e.ChangedButton));
        }

        /// <summary>
        /// The raw WPF wheel delta is forwarded unchanged.
        /// </summary>
        private void OnScreenMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (AnnotationActive) return;
            SendInputAsync(BuildMouseEvent(e, RemoteInputKind.MouseWheel, wheel: e.Delta));
        }

        /// <summary>
        /// The local pulse always shows, but it is only sent to the host when View and Annotate are
        /// both granted.
        /// </summary>
        private async System.Threading.Tasks.Task SendClickPulseAsync(double xn, double yn)
        {
            try
            {
                if (!HasGrantedPermission(RemotePermissions.View | RemotePermissions.Annotate)) return;
                var fleet = QuarivioEngine.FleetSupport;
                if (fleet != null) await fleet.SendRemoteClickPulseAsync(_peer, xn, yn);
            }
            catch { }
        }

        /// <summary>
        /// Draws a 16 px ring at the click point (offset by half its size), grows it to 80 px and
        /// fades it over 420 ms. A one-shot timer removes it at 500 ms, after the animation ends.
        /// </summary>
        private void ShowLocalPulse(double x, double y)
        {
            try
            {
                var ellipse = new System.Windows.Shapes.Ellipse
                {
                    Width = 16,
                    Height = 16,
                    StrokeThickness = 3,
                    Stroke = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(255, 0x4D, 0xD0, 0xE1)),
                    Fill = System.Windows.Media.Brushes.Transparent,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(ellipse, x - 8);
                Canvas.SetTop(ellipse, y - 8);
                PulseLayer.Children.Add(ellipse);

                double startSize = 16;
                double endSize = 80;
                int durationMs = 420;

                var growAnim = new System.Windows.Media.Animation.DoubleAnimation(
                    startSize, endSize, TimeSpan.FromMilliseconds(durationMs))
                { EasingFunction = new System.Windows.Media.Animation.CubicEase
                    { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };

                var fadeAnim = new System.Windows.Media.Animation.DoubleAnimation(
                    1.0, 0.0, TimeSpan.FromMilliseconds(durationMs));

                ellipse.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, growAnim);
                ellipse.BeginAnimation(System.Windows.FrameworkElement.HeightProperty, growAnim);
                ellipse.BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeAnim);

                // The timer stops itself before removing the ellipse, so it fires only once.
                var cleanup = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                cleanup.Tick += (s, ev) =>
                {
                    try { cleanup.Stop(); PulseLayer.Children.Remove(ellipse); }
                    catch { }
                };
                cleanup.Start();
            }
            catch { }
        }

        // Quality preset changed -> tell host.
        private void OnQualityChanged(object sender, SelectionChangedEventArgs e)
        {
            // A missing tag or an unparsable one falls back to Balanced, which is then recorded
            // and sent.
            try
            {
                if (!HasGrantedPermission(RemotePermissions.View)) return;
                var item = QualityPicker.SelectedItem as ComboBoxItem;
                var tag = item?.Tag as string ?? "Balanced";
                RemoteQualityPreset preset;
                if (!Enum.TryParse<RemoteQualityPreset>(tag, out preset))
                    preset = RemoteQualityPreset.Balanced;
                _currentPreset = preset;
                PushSessionConfigToClient();
            }
            catch { }
        }

        /// <summary>
        /// A negative selection counts as 0, and reselecting the same index does nothing. A real
        /// change clears the old monitor's frame before the new config goes out.
        /// </summary>
        private void OnMonitorChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (_rebuildingMonitorPicker || !HasGrantedPermission(RemotePermissions.View | RemotePermissions.MonitorPick)) return;
                int newIdx = MonitorPicker.SelectedIndex;
                if (newIdx < 0) newIdx = 0;
                if (newIdx == _currentMonitorIndex) return;
                _currentMonitorIndex = newIdx;
                ResetStreamState();
                PushSessionConfigToClient();
            }
            catch { }
        }

        /// <summary>
        /// Toggle order: suppress input, disable the button, send a flushed ReleaseAll when
        /// entering view-only, then send the config carrying the new flag. _viewOnly changes only
        /// after the host accepts. Any failure ends the session through the overflow path.
        /// </summary>
        private async void OnViewOnly(object sender, RoutedEventArgs e)
        {
            // Without Control, view-only is forced on and the UI refreshed instead of toggling.
            if (!HasGrantedPermission(RemotePermissions.Control))
            {
                _viewOnly = true;
                try { _inputQueue?.Clear(); } catch { }
                ApplyGrantedPermissions();
                return;
            }
            bool next = !_viewOnly;
            _inputSuppressed = true; // drop queued/in-flight press events while we flip
            try
            {
                ViewOnlyBtn.IsEnabled = false; // guard against double-toggle while the send is in flight
                ScreenImage.IsHitTestVisible = false;
                if (next)
                {
                    // Going view-only: flush a ReleaseAll first so no remote button or key stays held.
                    if (_inputQueue == null || !_inputQueue.TryEnqueue(new RemoteInputEvent
                    {
                        Kind = RemoteInputKind.ReleaseAll
                    }))
                    {
                        // A ReleaseAll that cannot be queued means remote buttons might stay held,
                        // so the session is ended.
                        OnInputQueueSafetyOverflow();
                        return;
                    }
                    // ConfigureAwait(true) resumes on the UI thread, where the button and badge
                    // are updated.
                    await _inputQueue.FlushAsync().ConfigureAwait(true);
                    // Returning here still runs the finally block, which clears suppression and
                    // refreshes the UI.
                    if (!HasGrantedPermission(RemotePermissions.Control)) return;
                }
                var fleet = QuarivioEngine.FleetSupport;
                // The new flag is sent before the local flag flips, so the host and viewer do not
                // disagree after a failed send.
                if (fleet == null || !await fleet.SendRemoteSessionConfigAsync(_peer, _currentPreset, _currentMonitorIndex, next).ConfigureAwait(true))
                {
                    OnInputQueueSafetyOverflow();
                    return;
                }
                // Only now does local gating change. Turning view-only on also drops anything
                // still queued.
                _viewOnly = next;
                if (_viewOnly)
                {
                    _inputQueue?.Clear();
                }
            }
            catch
            {
                OnInputQueueSafetyOverflow();
            }
            finally
            {
                _inputSuppressed = false;
                ViewOnlyBtn.Content = _viewOnly ? "Take control" : "View only";
                ViewOnlyBadge.Visibility = _viewOnly ? Visibility.Visible : Visibility.Collapsed;
                ApplyGrantedPermissions();
            }
        }

        private void OnFullscreen(object sender, RoutedEventArgs e)
        {
            ToggleFullscreen();
        }

        /// <summary>
        /// On entry the window state, style and resize mode are saved, and the sidebar and header
        /// hidden. On exit they are restored, and ApplyGrantedPermissions sets the sidebar width
        /// from the permissions.
        /// </summary>
        private void ToggleFullscreen()
        {
            if (!_fullscreen)
            {
                _preFullscreenState = WindowState;
                _preFullscreenStyle = WindowStyle;
                _preFullscreenResizeMode = ResizeMode;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
                SidebarCol.Width = new GridLength(0);
                HeaderBar.Visibility = Visibility.Collapsed;
                _fullscreen = true;
                FullscreenBtn.Content = "Windowed";
            }
            else
            {
                WindowStyle = _preFullscreenStyle;
                ResizeMode = _preFullscreenResizeMode;
                WindowState = _preFullscreenState;
                // ApplyGrantedPermissions() re-shows the sidebar based on permissions
                SidebarCol.Width = new GridLength(0); // will be fixed below
                HeaderBar.Visibility = Visibility.Visible;
                _fullscreen = false;
                FullscreenBtn.Content = "Fullscreen";
                ApplyGrantedPermissions();
            }
        }

        /// <summary>
        /// Sends the quality preset, monitor index and view-only flag together. Fire-and-forget,
        /// and nothing is sent without View.
        /// </summary>
        private async void PushSessionConfigToClient()
        {
            try
            {
                if (!HasGrantedPermission(RemotePermissions.View)) return;
                var fleet = QuarivioEngine.FleetSupport;
                if (fleet != null) await fleet.SendRemoteSessionConfigAsync(_peer, _currentPreset, _currentMonitorIndex, _viewOnly);
            }
            catch { }
        }

        /// <summary>
        /// Fire-and-forget; the reply arrives through OnMonitorList.
        /// </summary>
        private async void RequestMonitorList()
        {
            try
            {
                if (!HasGrantedPermission(RemotePermissions.View | RemotePermissions.MonitorPick)) return;
                var fleet = QuarivioEngine.FleetSupport;
                if (fleet != null) await fleet.RequestRemoteMonitorListAsync(_peer);
            }
            catch { }
        }

        // Multi Monitor: rebuild the picker from the host's monitor list.
        private void OnMonitorList(object sender, FleetSupport.MonitorListEventArgs e)
        {
            // The picker is rebuilt on the UI thread. A count of 0 or below is treated as 1.
            // Labels come from the monitor info when present, otherwise a generic one; for
            // example, a count of 3 with 2 infos labels the third entry "Monitor 3".
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (!HasGrantedPermission(RemotePermissions.View | RemotePermissions.MonitorPick)) return;
                    _monitorCount = Math.Max(1, e.Count);
                    _rebuildingMonitorPicker = true;
                    try
                    {
                        MonitorPicker.Items.Clear();
                        for (int i = 0; i < _monitorCount; i++)
                        {
                            var info = e.Monitors != null && i < e.Monitors.Count ? e.Monitors[i] : null;
                            string label = info != null
                                ? "Monitor " + (i + 1) + " - " + info.Width + "x" + info.Height + (info.Primary ? " (primary)" : "")
                                : i == 0 ? "Monitor 1 (primary)" : "Monitor " + (i + 1);
                            MonitorPicker.Items.Add(new ComboBoxItem { Content = label, Tag = i });
                        }
                        // An index the new list no longer holds falls back to the first monitor.
                        if (_currentMonitorIndex >= _monitorCount) _currentMonitorIndex = 0;
                        // Setting SelectedIndex raises SelectionChanged; the rebuilding flag keeps
                        // OnMonitorChanged from acting on it.
                        MonitorPicker.SelectedIndex = Math.Min(_currentMonitorIndex, _monitorCount - 1);
                        MonitorPicker.Visibility = _monitorCount > 1 ? Visibility.Visible : Visibility.Collapsed;
                    }
                    finally
                    {
                        // The flag is cleared in both finally and catch, so a failed rebuild does
                        // not leave monitor selection blocked.
                        _rebuildingMonitorPicker = false;
                    }
                }
                catch
                {
                    _rebuildingMonitorPicker = false;
                }
            }));
        }

        /// <summary>
        /// Alt combinations arrive as Key.System, so the real key is read from SystemKey. The scan
        /// code comes from MapVirtualKey, and the extended flag from the _extendedVks set.
        /// </summary>
        private RemoteInputEvent BuildKeyEvent(KeyEventArgs e, RemoteInputKind kind)
        {
            int vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
            ushort scan = (ushort)MapVirtualKey((uint)vk, MAPVK_VK_TO_VSC);
            bool ext = _extendedVks.Contains(vk);
            return new RemoteInputEvent { Kind = kind, VirtualKey = (ushort)vk, ScanCode = scan, Extended = ext };
        }

        // Fullscreen F11 hotkey.
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Let sidebar textboxes (chat / clipboard) receive their own key events.
            if (SidebarBorder.IsKeyboardFocusWithin || HeaderBar.IsKeyboardFocusWithin) return;

            // F11 always toggles fullscreen and is not forwarded.
            if (e.Key == Key.F11)
            {
                ToggleFullscreen();
                e.Handled = true;
                return;
            }
            // Escape only leaves fullscreen; when windowed it is forwarded like any other key.
            if (e.Key == Key.Escape && _fullscreen)
            {
                ToggleFullscreen();
                e.Handled = true;
                return;
            }

            // Marking the event handled keeps local keys such as Tab from also acting on this
            // window, for example moving focus.
            SendInputAsync(BuildKeyEvent(e, RemoteInputKind.KeyDown));
            e.Handled = true;
        }

        private void OnWindowKeyUp(object sender, KeyEventArgs e)
        {
            // Key-ups are skipped for the same sidebar and header focus cases as key-downs.
            if (SidebarBorder.IsKeyboardFocusWithin || HeaderBar.IsKeyboardFocusWithin) return;

            SendInputAsync(BuildKeyEvent(e, RemoteInputKind.KeyUp));
            e.Handled = true;
        }

        // Send chat button handler.
        private async void OnSendChat(object sender, RoutedEventArgs e)
        {
            // Awaited so errors surface inside SendChat's own handling.
            await SendChat();
        }

        private async void OnChatKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return sends; every other key goes to the text box.
            if (e.Key == Key.Return)
            {
                await SendChat();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Single-flight through CompareExchange, with the generation captured up front.
        /// transportAccepted tells "not sent" apart from "sent but the local echo failed", and the
        /// two get different status messages.
        /// </summary>
        private async System.Threading.Tasks.Task SendChat()
        {
            string txt = (ChatInput.Text ?? "").Trim();
            if (txt.Length == 0) return;
            long generation = Interlocked.Read(ref _toolGeneration);
            bool transportAccepted = false;
            if (Interlocked.CompareExchange(ref _chatSendInProgress, 1, 0) != 0)
            {
                if (IsSameToolSession(generation)) SetToolStatus("A chat message is already being sent.", ToolStatusTone.Information);
                return;
            }
            ChatSendBtn.IsEnabled = false;
            try
            {
                if (!HasGrantedPermission(RemotePermissions.Chat))
                    throw new InvalidOperationException("Chat permission is no longer active.");
                // Rate limit: after a successful queue, another message is refused for 1.1s.
                if (_nextChatSendUtc - DateTime.UtcNow > TimeSpan.Zero)
                    throw new InvalidOperationException("Wait a moment before sending another message.");
                await DispatchToolActionAsync(generation, RemotePermissions.Chat,
                    FleetMessageKind.RemoteChatMessage, ChatService.Encode("admin", txt));
                transportAccepted = true;
                // If the session or permission changed during the await, the result is dropped
                // quietly.
                if (!IsCurrentToolContext(generation, RemotePermissions.Chat)) return;
                _nextChatSendUtc = DateTime.UtcNow.AddMilliseconds(1100);
                // The local echo is labelled queued, since no delivery acknowledgement exists for
                // chat.
                ChatService.AppendLocal("me (queued)", txt);
                ChatInput.Text = "";
                ChatInput.Focus();
                SetToolStatus("Message queued for delivery. The remote device has not acknowledged it.", ToolStatusTone.Information);
            }
            catch (Exception ex)
            {
                if (IsSameToolSession(generation))
                {
                    // Once the transport has accepted the message, the input is still cleared so
                    // the user does not resend it.
                    if (transportAccepted)
                    {
                        ChatInput.Text = "";
                        SetToolStatus("Message was queued, but local chat history could not update: " + ex.Message, ToolStatusTone.Error);
                    }
                    else SetToolStatus("Message was not sent: " + ex.Message, ToolStatusTone.Error);
                }
            }
            finally
            {
                // The flag is released first; the button then reflects only the current
                // permission.
                Interlocked.Exchange(ref _chatSendInProgress, 0);
                ChatSendBtn.IsEnabled = HasGrantedPermission(RemotePermissions.Chat);
            }
        }

        // Local history changed — refresh the sidebar log.
        private void OnChatAdded(object sender, ChatMessage m)
        {
            // Permission is checked before posting and again on the UI thread, since it can be
            // withdrawn in between.
            if (!HasGrantedPermission(RemotePermissions.Chat)) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!HasGrantedPermission(RemotePermissions.Chat)) return;
                try
                {
                    // A null message becomes a status error rather than an empty row.
                    if (m == null) throw new InvalidOperationException("The chat update was empty.");
                    _chat.Add(new ChatItem
                    {
                        FromLabel = m.FromLabel + " - " + m.TimeLocal.ToString("HH:mm"),
                        Text = m.Text
                    });
                    ChatScroller.ScrollToEnd();
                }
                catch (Exception ex) { SetToolStatus("Chat history could not update: " + ex.Message, ToolStatusTone.Error); }
            }));
        }

        // Legacy path — OnChatAdded now handles everything, kept for event compatibility.
        private void OnChatNetwork(object sender, string text) { }

        private async void OnPushClipboard(object sender, RoutedEventArgs e)
        {
            // Same single-flight and generation pattern as SendChat. Empty text is allowed and is
            // sent as an empty update.
            long generation = Interlocked.Read(ref _toolGeneration);
            if (Interlocked.CompareExchange(ref _clipboardSendInProgress, 1, 0) != 0)
            {
                if (IsSameToolSession(generation)) SetToolStatus("A clipboard update is already being sent.", ToolStatusTone.Information);
                return;
            }
            ClipboardPushBtn.IsEnabled = false;
            try
            {
                if (!HasGrantedPermission(RemotePermissions.Clipboard))
                    throw new InvalidOperationException("Clipboard permission is no longer active.");
                string text = ClipboardInput.Text ?? "";
                await DispatchToolActionAsync(generation, RemotePermissions.Clipboard,
                    FleetMessageKind.RemoteClipboardSync, ClipboardSyncService.EncodeOutgoing(text));
                // A stale context after the await drops the result without touching the status.
                if (!IsCurrentToolContext(generation, RemotePermissions.Clipboard)) return;
                SetToolStatus("Clipboard update queued. The remote device has not acknowledged it.", ToolStatusTone.Information);
            }
            catch (Exception ex)
            {
                if (IsSameToolSession(generation))
                    SetToolStatus("Clipboard text was not sent: " + ex.Message, ToolStatusTone.Error);
            }
            finally
            {
                Interlocked.Exchange(ref _clipboardSendInProgress, 0);
                ClipboardPushBtn.IsEnabled = HasGrantedPermission(RemotePermissions.Clipboard);
            }
        }

        private void OnFileDragEnter(object sender, DragEventArgs e)
        {
            // Copy is offered only with FileTransfer granted and file-drop data present.
            e.Effects = HasGrantedPermission(RemotePermissions.FileTransfer) &&
                e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Files go one at a time and chunks one at a time, with the context re-checked after each
        /// await. The Status strings are shared with OnFileAck: an ack can mark a row failed while
        /// chunks are still being sent, which stops the loop.
        /// </summary>
        private async void OnFileDrop(object sender, DragEventArgs e)
        {
            TransferViewItem currentTransfer = null;
            long generation = Interlocked.Read(ref _toolGeneration);
            if (Interlocked.CompareExchange(ref _fileSendInProgress, 1, 0) != 0)
            {
                if (IsSameToolSession(generation)) SetToolStatus("A file transfer is already in progress.", ToolStatusTone.Information);
                return;
            }
            FileDropSurface.AllowDrop = false;
            try
            {
                if (!HasGrantedPermission(RemotePermissions.FileTransfer))
                    throw new InvalidOperationException("File-transfer permission is no longer active.");
                if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                    throw new InvalidOperationException("No files were included in the drop.");
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files == null || files.Length == 0)
                    throw new InvalidOperationException("No files were included in the drop.");
                int preparedFiles = 0;
                foreach (var f in files)
                {
                    if (!IsCurrentToolContext(generation, RemotePermissions.FileTransfer))
                        throw new InvalidOperationException("The remote session or file-transfer permission changed.");
                    // Missing paths and directories are skipped; only existing files count toward
                    // preparedFiles.
                    if (string.IsNullOrEmpty(f) || !File.Exists(f)) continue;
                    preparedFiles++; // validated local path, not a remote delivery claim
                    currentTransfer = new TransferViewItem
                    {
                        Name = Path.GetFileName(f),
                        Progress = 0,
                        Total = new FileInfo(f).Length,
                        Status = "Sending securely..."
                    };
                    _transfers.Add(currentTransfer);
                    bool producedChunk = false;
                    foreach (var chunk in FileTransferService.ChunkFile(f))
                    {
                        producedChunk = true;
                        // The FileId of the first chunk is what OnFileAck matches acks against.
                        if (string.IsNullOrEmpty(currentTransfer.FileId)) currentTransfer.FileId = chunk.FileId;
                        // The total comes from the chunker, since OnFileAck compares it with the
                        // host-reported total.
                        currentTransfer.Total = chunk.TotalBytes;
                        await DispatchToolActionAsync(generation, RemotePermissions.FileTransfer,
                            FleetMessageKind.RemoteFileChunk, FileTransferService.EncodeChunk(chunk));
                        if (!IsCurrentToolContext(generation, RemotePermissions.FileTransfer))
                            throw new InvalidOperationException("The remote session or file-transfer permission changed.");
                        // Awaits resume on the UI thread, where OnFileAck also writes Status, so a
                        // failure ack seen here aborts the rest of the file.
                        if (string.Equals(currentTransfer.Status, "Remote delivery failed", StringComparison.Ordinal))
                            throw new IOException("The remote device reported a transfer failure.");
                    }
                    // A file that yields no chunks is reported as empty or over the limit and
                    // stops the whole drop.
                    if (!producedChunk)
                        throw new InvalidOperationException("The file is empty or exceeds the session transfer limit.");
                    // Only a row still in its initial state moves to awaiting receipt, so an ack
                    // that already arrived is not overwritten.
                    if (string.Equals(currentTransfer.Status, "Sending securely...", StringComparison.Ordinal))
                    {
                        currentTransfer.Status = "Awaiting remote receipt";
                        SetToolStatus(currentTransfer.Name + " was sent to the network. Waiting for the remote device to confirm receipt.", ToolStatusTone.Information);
                    }
                }
                // Reached when every dropped path was skipped, for example a drop of folders only.
                if (preparedFiles == 0)
                    throw new InvalidOperationException("Only regular files can be transferred.");
            }
            catch (Exception ex)
            {
                // The error text on the row is cut to 160 characters.
                if (currentTransfer != null) currentTransfer.Status = "Failed - " + SafeToolDisplay(ex.Message, 160);
                if (IsSameToolSession(generation)) SetToolStatus("File transfer failed: " + ex.Message, ToolStatusTone.Error);
            }
            finally
            {
                Interlocked.Exchange(ref _fileSendInProgress, 0);
                // The drop surface is re-enabled from the live permission, not from its state
                // before the drop.
                FileDropSurface.AllowDrop = HasGrantedPermission(RemotePermissions.FileTransfer);
            }
        }

        // Host confirmed delivery of one of our chunks — match by FileId (assigned on the
        // first chunk we queued). Marshalled to the UI thread.
        private void OnFileAck(object sender, FleetSupport.RemoteFileAckEventArgs e)
        {
            // Acks are validated on the UI thread: bytes received must lie within 0..TotalBytes
            // and the status must be 0, 1 or 2. Example: 600 of 1000 with status 0 shows "Remote
            // device receiving - 60%".
            if (e == null || !HasGrantedPermission(RemotePermissions.FileTransfer)) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (!HasGrantedPermission(RemotePermissions.FileTransfer) ||
                        string.IsNullOrEmpty(e.FileId) || e.TotalBytes <= 0 ||
                        e.BytesReceived < 0 || e.BytesReceived > e.TotalBytes || e.Status > 2) return;
                    TransferViewItem match = null;
                    foreach (var t in _transfers)
                    {
                        if (string.Equals(t.FileId, e.FileId, System.StringComparison.Ordinal)) { match = t; break; }
                    }
                    if (match == null) return;
                    // A total that differs from the one recorded while sending marks the row as a
                    // mismatch, whatever the status.
                    if (match.Total != e.TotalBytes)
                    {
                        match.Status = "Receipt metadata mismatch";
                        SetToolStatus(match.Name + " returned inconsistent receipt metadata.", ToolStatusTone.Error);
                    }
                    else if (e.Status == 1)
                    {
                        // Status 1 is accepted as delivered only when the full byte count was
                        // received.
                        if (e.BytesReceived != e.TotalBytes)
                        {
                            match.Status = "Incomplete remote receipt";
                            SetToolStatus(match.Name + " returned an incomplete delivery receipt.", ToolStatusTone.Error);
                            return;
                        }
                        match.Progress = match.Total;
                        match.Status = "Delivered";
                        SetToolStatus(match.Name + " was delivered to the remote device.", ToolStatusTone.Success);
                    }
                    else if (e.Status == 2)
                    {
                        match.Status = "Remote delivery failed";
                        SetToolStatus(match.Name + " was not accepted by the remote device.", ToolStatusTone.Error);
                    }
                    else
                    {
                        match.Progress = e.BytesReceived;
                        // Integer division rounds down, so 999 of 1000 shows 99%.
                        match.Status = "Remote device receiving - " + (e.BytesReceived * 100 / e.TotalBytes) + "%";
                    }
                }
                catch (Exception ex)
                {
                    SetToolStatus("File receipt update failed: " + ex.Message, ToolStatusTone.Error);
                }
            }));
        }

        // CTRL+ALT+DEL emitted as a plain key chord (Delete with both modifiers held).
        private void OnSendCAD(object sender, RoutedEventArgs e)
        {
            // Six separate events through SendInputAsync. In view-only the downs are dropped but
            // the ups still pass, being releases.
            SendInputAsync(new RemoteInputEvent { Kind = RemoteInputKind.KeyDown, VirtualKey = 0x11 }); // CTRL
            SendInputAsync(new RemoteInputEvent { Kind = RemoteInputKind.KeyDown, VirtualKey = 0x12 }); // ALT
            SendInputAsync(new RemoteInputEvent { Kind = RemoteInputKind.KeyDown, VirtualKey = 0x2E }); // DEL
            SendInputAsync(new RemoteInputEvent { Kind = RemoteInputKind.KeyUp,   VirtualKey = 0x2E });
            SendInputAsync(new RemoteInputEvent { Kind = RemoteInputKind.KeyUp,   VirtualKey = 0x12 });
            SendInputAsync(new RemoteInputEvent { Kind = RemoteInputKind.KeyUp,   VirtualKey = 0x11 });
        }

        /// <summary>
        /// A press and a release, each gated like any other key event.
        /// </summary>
        private void OnSendWinKey(object sender, RoutedEventArgs e)
        {
            // VK_LWIN tap.
            SendInputAsync(new RemoteInputEvent { Kind = RemoteInputKind.KeyDown, VirtualKey = 0x5B });
            SendInputAsync(new RemoteInputEvent { Kind = RemoteInputKind.KeyUp,   VirtualKey = 0x5B });
        }

        private async void OnLockWorkstation(object sender, RoutedEventArgs e)
        {
            // Requires Control. Transport errors are logged, not shown.
            if (!HasGrantedPermission(RemotePermissions.Control)) return;
            try
            {
                var fleet = QuarivioEngine.FleetSupport;
                if (fleet != null) await fleet.SendRemoteLockWorkstationAsync(_peer);
                StatusText.Text = "Lock sent";
            }
            catch (Exception ex) { RemoteDiag.Warn("RemoteViewer", "lock workstation: " + ex.Message); }
        }

        // High-Quality Screenshot — grab the current viewer frame and save to
        // Pictures\Quarivio\.
        private void OnHqScreenshot(object sender, RoutedEventArgs e)
        {
            // Encodes the frame currently displayed as PNG into a folder under My Pictures, named
            // from the local time down to the second.
            try
            {
                if (!HasGrantedPermission(RemotePermissions.View)) return;
                var src = ScreenImage.Source as BitmapSource;
                // Nothing is shown yet, so the status says so instead of writing an empty file.
                if (src == null) { StatusText.Text = "No frame to capture"; return; }
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Quarivio");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "Remote_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(src));
                using (var fs = File.Create(path)) enc.Save(fs);
                StatusText.Text = "Saved " + Path.GetFileName(path);
            }
            catch (Exception ex) { RemoteDiag.WarnThrottled("RemoteViewer", "shot", "screenshot failed: " + ex.Message); }
        }

        // Zoom to Actual — 1:1 pixel view; scrollbars when image is larger than the viewer.
        private void OnZoomModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // A missing tag selects Fit; an unknown tag also lands in the Fit branch of
            // ApplyZoomMode.
            var item = ZoomModePicker.SelectedItem as ComboBoxItem;
            _zoomMode = item?.Tag as string ?? "Fit";
            ApplyZoomMode();
        }

        private void ApplyZoomMode()
        {
            try
            {
                // Guards calls made before these named elements exist.
                if (ScreenScroller == null || ScreenHost == null) return;
                if (_zoomMode == "Actual")
                {
                    ScreenScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                    ScreenScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    ScreenHost.HorizontalAlignment = HorizontalAlignment.Left;
                    ScreenHost.VerticalAlignment = VerticalAlignment.Top;
                    ScreenImage.Stretch = System.Windows.Media.Stretch.None;
                    // Nearest-neighbour scaling keeps a 1:1 view free of smoothing.
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(ScreenImage, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
                    SyncActualSize();
                }
                else if (_zoomMode == "Stretch")
                {
                    ScreenScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    ScreenScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    ScreenHost.HorizontalAlignment = HorizontalAlignment.Stretch;
                    ScreenHost.VerticalAlignment = VerticalAlignment.Stretch;
                    // NaN restores automatic sizing after Actual mode fixed the host to pixel
                    // dimensions.
                    ScreenHost.Width = double.NaN; ScreenHost.Height = double.NaN;
                    ScreenImage.Stretch = System.Windows.Media.Stretch.Fill;
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(ScreenImage, System.Windows.Media.BitmapScalingMode.HighQuality);
                }
                else
                {
                    // Fit (default) — Uniform letterbox, no scroll.
                    ScreenScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    ScreenScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    ScreenHost.HorizontalAlignment = HorizontalAlignment.Stretch;
                    ScreenHost.VerticalAlignment = VerticalAlignment.Stretch;
                    ScreenHost.Width = double.NaN; ScreenHost.Height = double.NaN;
                    ScreenImage.Stretch = System.Windows.Media.Stretch.Uniform;
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(ScreenImage, System.Windows.Media.BitmapScalingMode.HighQuality);
                }
            }
            catch { }
        }

        private void SyncActualSize()
        {
            // Used both by ApplyZoomMode and after each applied frame, and only has an effect in
            // Actual mode.
            if (_zoomMode != "Actual") return;
            // Tile surface dimensions are authoritative: the surface reallocs when a keyframe
            // changes capture size, so surface.PixelWidth/Height is the correct source.
            if (_surface != null && _surface.PixelWidth > 0)
            {
                ScreenHost.Width = _surface.PixelWidth;
                ScreenHost.Height = _surface.PixelHeight;
            }
        }

        // Start/stop recording.
        private void OnToggleRecord(object sender, RoutedEventArgs e)
        {
            // Without View and Record, any running recording stops and nothing starts.
            if (!HasGrantedPermission(RemotePermissions.View | RemotePermissions.Record))
            {
                StopRecordingUi();
                return;
            }
            if (!_recording)
            {
                try
                {
                    // The UI switches to recording only when Start reports success; a failed start
                    // only logs a warning.
                    if (SessionRecorder.Start("remote_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")))
                    {
                        _recording = true;
                        RecordBtn.Content = "Stop recording";
                        RecBadge.Visibility = Visibility.Visible;
                        // Besides the raw tile frames written in OnTilesArrived, a JPEG snapshot
                        // is recorded every 2s.
                        _recordTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2)  };
                        _recordTimer.Tick += OnRecordTick;
                        _recordTimer.Start();
                    }
                }
                catch (Exception ex) { RemoteDiag.Warn("RemoteViewer", "record start: " + ex.Message); }
            }
            else
            {
                StopRecordingUi();
            }
        }

        /// <summary>
        /// Safe to repeat and to call when nothing is recording. Each step is guarded on its own,
        /// and SessionRecorder.Stop is always called.
        /// </summary>
        private void StopRecordingUi()
        {
            _recording = false;
            try { RecordBtn.Content = "Start recording"; } catch { }
            try { RecBadge.Visibility = Visibility.Collapsed; } catch { }
            try { _recordTimer?.Stop(); } catch { }
            _recordTimer = null;
            try { SessionRecorder.Stop(); } catch { }
        }

        /// <summary>
        /// The tick stops recording when the permission is gone. Each snapshot is JPEG at quality
        /// 70 with the source's pixel size.
        /// </summary>
        private void OnRecordTick(object sender, EventArgs e)
        {
            try
            {
                if (!_recording || !HasGrantedPermission(RemotePermissions.View | RemotePermissions.Record))
                {
                    StopRecordingUi();
                    return;
                }
                var src = ScreenImage.Source as BitmapSource;
                if (src == null) return;
                var enc = new JpegBitmapEncoder { QualityLevel = 70 };
                enc.Frames.Add(BitmapFrame.Create(src));
                using (var ms = new System.IO.MemoryStream())
                {
                    enc.Save(ms);
                    SessionRecorder.RecordFrame(ms.ToArray(), src.PixelWidth, src.PixelHeight);
                }
            }
            catch { }
        }

        // Clipboard sync toggle (bidirectional, plain text).
        private void OnToggleClipboardSync(object sender, RoutedEventArgs e)
        {
            // Without Clipboard, sync is forced off. Otherwise the toggle starts or stops it.
            if (!HasGrantedPermission(RemotePermissions.Clipboard))
            {
                StopClipboardSyncUi();
                return;
            }
            if (!_clipSync)
            {
                try
                {
                    // Each outgoing clipboard change captures the generation when it fires, so a
                    // change raised after a permission change is not sent.
                    _clipOutHandler = async (s, text) =>
                    {
                        long generation = Interlocked.Read(ref _toolGeneration);
                        try
                        {
                            if (!IsCurrentToolContext(generation, RemotePermissions.Clipboard)) return;
                            await DispatchToolActionAsync(generation, RemotePermissions.Clipboard,
                                FleetMessageKind.RemoteClipboardSync, ClipboardSyncService.EncodeOutgoing(text ?? string.Empty));
                        }
                        catch (Exception ex)
                        {
                            if (IsSameToolSession(generation))
                                SetToolStatusFromAnyThread("Clipboard sync update was not sent: " + ex.Message, ToolStatusTone.Error);
                        }
                    };
                    ClipboardSyncService.OutgoingText += _clipOutHandler;
                    ClipboardSyncService.Start();
                    _clipSync = true;
                    ClipSyncBtn.Content = "Clipboard sync: on";
                    SetToolStatus("Clipboard sync is on. Updates are queued without a remote delivery acknowledgement.", ToolStatusTone.Information);
                }
                catch (Exception ex)
                {
                    RemoteDiag.Warn("RemoteViewer", "clip sync: " + ex.Message);
                    StopClipboardSyncUi();
                    SetToolStatus("Clipboard sync could not start: " + ex.Message, ToolStatusTone.Error);
                }
            }
            else
            {
                StopClipboardSyncUi();
            }
        }

        /// <summary>
        /// Detaches exactly the saved handler and stops the service. The flags and button text are
        /// reset even if those calls throw.
        /// </summary>
        private void StopClipboardSyncUi()
        {
            try
            {
                if (_clipOutHandler != null) ClipboardSyncService.OutgoingText -= _clipOutHandler;
                ClipboardSyncService.Stop();
            }
            catch { }
            _clipOutHandler = null;
            _clipSync = false;
            try { ClipSyncBtn.Content = "Clipboard sync: off"; } catch { }
        }

        // Input lock toggle.
        private async void OnToggleInputLock(object sender, RoutedEventArgs e)
        {
            // The local flag flips before sending, and the message always carries both the lock
            // and blank flags, so the host receives the full state each time.
            if (!HasGrantedPermission(RemotePermissions.Control))
            {
                _inputLocked = false;
                InputLockBtn.Content = "Lock remote input";
                return;
            }
            _inputLocked = !_inputLocked;
            InputLockBtn.Content = _inputLocked ? "Unlock remote input" : "Lock remote input";
            try { var f = QuarivioEngine.FleetSupport; if (f != null) await f.SendRemoteSessionStateAsync(_peer, false, _inputLocked, _blanked); }
            catch { }
        }

        // Blank remote screen toggle.
        private async void OnToggleBlank(object sender, RoutedEventArgs e)
        {
            // Same pattern as the input lock. Without Control only the local flag and label are
            // reset.
            if (!HasGrantedPermission(RemotePermissions.Control))
            {
                _blanked = false;
                BlankBtn.Content = "Blank remote screen";
                return;
            }
            _blanked = !_blanked;
            BlankBtn.Content = _blanked ? "Unblank remote screen" : "Blank remote screen";
            try { var f = QuarivioEngine.FleetSupport; if (f != null) await f.SendRemoteSessionStateAsync(_peer, false, _inputLocked, _blanked); }
            catch { }
        }

        // Annotate / laser pointer toggles.
        private void OnToggleAnnotate(object sender, RoutedEventArgs e)
        {
            // Turning annotate on turns laser off. Turning it off sends a Clear so the host
            // removes drawn strokes.
            if (!HasGrantedPermission(RemotePermissions.View | RemotePermissions.Annotate)) return;
            _annotateMode = !_annotateMode;
            if (_annotateMode) { _laserMode = false; LaserBtn.Content = "Laser pointer"; }
            AnnotateBtn.Content = _annotateMode ? "Annotate: on" : "Annotate: off";
            if (!_annotateMode) SendClearAnnotation();
            UpdateAnnotateCursor();
        }

        private void OnToggleLaser(object sender, RoutedEventArgs e)
        {
            if (!HasGrantedPermission(RemotePermissions.View | RemotePermissions.Annotate)) return;
            _laserMode = !_laserMode;
            if (_laserMode) { _annotateMode = false; AnnotateBtn.Content = "Annotate: off"; }
            LaserBtn.Content = _laserMode ? "Laser: on" : "Laser pointer";
            if (!_laserMode) SendClearAnnotation();
            UpdateAnnotateCursor();
        }

        private void UpdateAnnotateCursor()
        {
            // The pen cursor marks that mouse actions now annotate instead of controlling the
            // host.
            ScreenImage.Cursor = AnnotationActive ? System.Windows.Input.Cursors.Pen : null;
        }

        // In annotate mode the left button drags a stroke instead of sending remote input.
        private void BeginStroke(MouseButtonEventArgs e)
        {
            // The points of any earlier stroke are discarded, and the press point becomes the
            // first point.
            _stroking = true;
            _strokeX.Clear(); _strokeY.Clear();
            AddStrokePoint(e);
        }

        private void HandleAnnotateMove(MouseEventArgs e)
        {
            if (!HasGrantedPermission(RemotePermissions.View | RemotePermissions.Annotate)) return;
            if (_laserMode)
            {
                long now = Environment.TickCount;
                // Example: moves at ticks 1000, 1030 and 1065 send at 1000 and 1065 only.
                if (now - _lastLaserSendMs < 60) return; // ~16fps spot updates
                _lastLaserSendMs = now;
                double xn, yn; GetNormalizedPoint(e, out xn, out yn);
                // The laser is sent as a single-point Arrow annotation at the pointer's normalized
                // position.
                SendAnnotation(AnnotationKind.Arrow, new double[] { xn }, new double[] { yn });
                return;
            }
            // Points are only added while a stroke is open and the left button is still down.
            if (_stroking && e.LeftButton == MouseButtonState.Pressed) AddStrokePoint(e);
        }

        private void AddStrokePoint(MouseEventArgs e)
        {
            double xn, yn; GetNormalizedPoint(e, out xn, out yn);
            _strokeX.Add(xn); _strokeY.Add(yn);
        }

        private void EndStroke()
        {
            _stroking = false;
            // A click without movement gives one point, which is not sent as a line.
            if (_strokeX.Count >= 2) SendAnnotation(AnnotationKind.Line, _strokeX.ToArray(), _strokeY.ToArray());
            _strokeX.Clear(); _strokeY.Clear();
        }

        /// <summary>
        /// Each annotation takes a fresh sequence number from AnnotationService. Errors and missing
        /// permission end it quietly.
        /// </summary>
        private async void SendAnnotation(AnnotationKind kind, double[] xs, double[] ys)
        {
            try
            {
                if (!HasGrantedPermission(RemotePermissions.View | RemotePermissions.Annotate)) return;
                var ev = new AnnotationEvent { Kind = kind, Color = "#4DD0E1", SequenceId = AnnotationService.NextSequence() };
                ev.XNorms.AddRange(xs); ev.YNorms.AddRange(ys);
                var f = QuarivioEngine.FleetSupport;
                if (f != null) await f.SendRemoteAnnotationAsync(_peer, ev);
            }
            catch { }
        }

        private async void SendClearAnnotation()
        {
            try
            {
                if (!HasGrantedPermission(RemotePermissions.View | RemotePermissions.Annotate)) return;
                // A Clear carries no points, only a kind and a sequence number.
                var ev = new AnnotationEvent { Kind = AnnotationKind.Clear, SequenceId = AnnotationService.NextSequence() };
                var f = QuarivioEngine.FleetSupport;
                if (f != null) await f.SendRemoteAnnotationAsync(_peer, ev);
            }
            catch { }
        }

        // Quick-action keyboard combos. Extended keys set RemoteInputEvent.Extended (bit0).
        // Arrow/nav keys + Insert/Delete are extended in virtual-key form.
        private static readonly HashSet<int> _extendedVks = new HashSet<int>
        {
            0x21,0x22,0x23,0x24,0x25,0x26,0x27,0x28,0x2D,0x2E,0x5B,0x5C,0x5D,0xA3,0xA5,0x90,0x6F,0x2C // ins del win alt-gr numlk numpad/ pause
        };

        /// <summary>
        /// Builds a key event with the scan code and extended flag and sends it through the normal
        /// input gates.
        /// </summary>
        private void SendKeyVk(int vk, bool down)
        {
            ushort scan = (ushort)MapVirtualKey((uint)vk, MAPVK_VK_TO_VSC);
            bool ext = _extendedVks.Contains(vk);
            SendInputAsync(new RemoteInputEvent
            {
                Kind = down ? RemoteInputKind.KeyDown : RemoteInputKind.KeyUp,
                VirtualKey = (ushort)vk, ScanCode = scan, Extended = ext
            });
        }

        /// <summary>
        /// Presses in the order given and releases in reverse. For example, SendCombo(a, b, c)
        /// sends a down, b down, c down, c up, b up, a up.
        /// </summary>
        private void SendCombo(params int[] vks)
        {
            foreach (var vk in vks) SendKeyVk(vk, true);
            for (int i = vks.Length - 1; i >= 0; i--) SendKeyVk(vks[i], false);
        }

        /// <summary>
        /// Win32 MapVirtualKey from user32. With MAPVK_VK_TO_VSC (0) it maps a virtual key to its
        /// scan code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint uCode, uint uMapType);
        private const uint MAPVK_VK_TO_VSC = 0;

        /// <summary>
        /// Quick-action buttons, each a single SendCombo, so all of them are subject to view-only
        /// and Control gating.
        /// </summary>
        private void OnSendEsc(object sender, RoutedEventArgs e) => SendCombo(0x1B);
        private void OnSendAltTab(object sender, RoutedEventArgs e) => SendCombo(0x12, 0x09);
        private void OnSendWinD(object sender, RoutedEventArgs e) => SendCombo(0x5B, 0x44);
        private void OnSendTaskMgr(object sender, RoutedEventArgs e) => SendCombo(0x11, 0x10, 0x1B); // ctrl+shift+esc
        private void OnSendPrtSc(object sender, RoutedEventArgs e) => SendCombo(0x2C);
        private void OnSendAltF4(object sender, RoutedEventArgs e) => SendCombo(0x12, 0x73);

        // Sweep stuck modifiers when viewer loses focus.
        private void OnWindowDeactivated(object sender, EventArgs e)
        {
            // ReleaseAll counts as a release, so it goes out even in view-only.
            SendInputAsync(new RemoteInputEvent { Kind = RemoteInputKind.ReleaseAll });
        }

        /// <summary>
        /// Notify the host, end the local session, then close. OnClosed then finds _endSent set and
        /// the session inactive, so nothing is sent twice.
        /// </summary>
        private void OnEndSession(object sender, RoutedEventArgs e)
        {
            NotifyHostSessionEnd();
            try { SupportSessionManager.Instance.End("Ended by admin"); } catch { }
            Close();
        }

        // Best-effort fire-and-forget. Sent at most once — Close() does the same via
        // OnClosed, but End-then-Close would otherwise double-send.
        private void NotifyHostSessionEnd()
        {
            // Set before sending, so a failed send is not retried.
            if (_endSent) return;
            _endSent = true;
            try
            {
                var fleet = QuarivioEngine.FleetSupport;
                // Not awaited; the close continues without waiting for the send.
                if (fleet != null) fleet.SendSupportSessionEndAsync(_peer);
            }
            catch { }
        }

        private void OnToggleSidebar(object sender, RoutedEventArgs e)
        {
            // Only the preference flips; ApplyGrantedPermissions decides the actual width.
            _sidebarVisible = !_sidebarVisible;
            ToggleSidebarBtn.Content = _sidebarVisible ? "Hide tools" : "Show tools";
            ApplyGrantedPermissions();
        }
    }
}
