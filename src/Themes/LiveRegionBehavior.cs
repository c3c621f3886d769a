/*
 * Lets XAML mark a TextBlock so that its text is mirrored into its UI Automation name and its
 * changes are announced as live-region updates. Setting the attached flag creates a Subscription,
 * which is kept in a private attached property; clearing the flag disposes it. The subscription
 * listens for Text and visibility changes only while the element is loaded. It merges bursts of
 * changes into one background-priority flush and raises LiveRegionChanged only when the settled,
 * visible text differs from the text last announced.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Quarivio.Themes;

/// <summary>
/// Announces TextBlock text changes through UI Automation's LiveRegionChanged
/// event and keeps the element's automation name in step with its text.
/// </summary>
public static class LiveRegionBehavior
{
    public static readonly DependencyProperty AnnounceOnTextChangeProperty =
        DependencyProperty.RegisterAttached(
            "AnnounceOnTextChange",
            typeof(bool),
            typeof(LiveRegionBehavior),
            new PropertyMetadata(false, OnAnnounceOnTextChangeChanged));

    /// <summary>
    /// Holds the element's live Subscription so that a later change to the flag can find and
    /// dispose it.
    /// </summary>
    private static readonly DependencyProperty SubscriptionProperty =
        DependencyProperty.RegisterAttached(
            "Subscription",
            typeof(Subscription),
            typeof(LiveRegionBehavior),
            new PropertyMetadata(null));

    public static bool GetAnnounceOnTextChange(DependencyObject element)
    {
        if (element == null) throw new ArgumentNullException(nameof(element));
        return (bool)element.GetValue(AnnounceOnTextChangeProperty);
    }

    public static void SetAnnounceOnTextChange(DependencyObject element, bool value)
    {
        if (element == null) throw new ArgumentNullException(nameof(element));
        element.SetValue(AnnounceOnTextChangeProperty, value);
    }

    private static void OnAnnounceOnTextChangeChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        // Elements other than TextBlock accept the flag but get no behavior from it.
        if (dependencyObject is not TextBlock target) return;

        (target.GetValue(SubscriptionProperty) as Subscription)?.Dispose();
        // Any existing subscription is disposed and removed first, so setting false leaves none
        // and setting true always starts from a fresh one.
        target.ClearValue(SubscriptionProperty);
        if ((bool)args.NewValue) target.SetValue(SubscriptionProperty, new Subscription(target));
    }

    private sealed class Subscription : IDisposable
    {
        private readonly TextBlock _target;
        private readonly DependencyPropertyDescriptor _textDescriptor;
        private bool _listening;
        private bool _announcementQueued;
        /// <summary>
        /// Baseline for comparisons. It is reset to the current text whenever listening starts, so
        /// text already present on load is never announced.
        /// </summary>
        private string _lastAnnounced = string.Empty;

        internal Subscription(TextBlock target)
        {
            _target = target;
            _textDescriptor = DependencyPropertyDescriptor.FromProperty(
                TextBlock.TextProperty, typeof(TextBlock));
            _target.Loaded += OnLoaded;
            _target.Unloaded += OnUnloaded;

            UpdateAutomationName(CurrentValue());
            // Loaded does not fire for an element that is already loaded, so in that case
            // listening starts here.
            if (_target.IsLoaded) StartListening(initializeAnnouncementState: true);
        }

        public void Dispose()
        {
            StopListening();
            _target.Loaded -= OnLoaded;
            _target.Unloaded -= OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs args)
        {
            StartListening(initializeAnnouncementState: true);
        }

        private void OnUnloaded(object sender, RoutedEventArgs args)
        {
            StopListening();
            // A flush still queued on the dispatcher will find the element unloaded and return.
            // The flag is reset here so that the next load can queue again.
            _announcementQueued = false;
        }

        private void StartListening(bool initializeAnnouncementState)
        {
            // Prevents a double subscription when both the constructor and Loaded try to start
            // listening.
            if (_listening) return;

            string current = CurrentValue();
            UpdateAutomationName(current);
            if (initializeAnnouncementState) _lastAnnounced = current;

            _textDescriptor.AddValueChanged(_target, OnTextChanged);
            _target.IsVisibleChanged += OnIsVisibleChanged;
            _listening = true;
        }

        private void StopListening()
        {
            if (!_listening) return;

            _textDescriptor.RemoveValueChanged(_target, OnTextChanged);
            _target.IsVisibleChanged -= OnIsVisibleChanged;
            _listening = false;
        }

        private void OnTextChanged(object sender, EventArgs args)
        {
            UpdateAutomationName(CurrentValue());
            QueueAnnouncementIfNeeded();
        }

        private void OnIsVisibleChanged(
            object sender,
            DependencyPropertyChangedEventArgs args)
        {
            // A text change made while the element was hidden only updated the name. Becoming
            // visible queues the announcement that was skipped.
            if ((bool)args.NewValue) QueueAnnouncementIfNeeded();
        }

        private void QueueAnnouncementIfNeeded()
        {
            // Hidden surfaces and transient A/B/A text changes do not produce
            // stale or repetitive announcements; only the final visible value
            // is flushed at background dispatcher priority.
            if (!_target.IsLoaded || !_target.IsVisible || _announcementQueued) return;
            if (string.Equals(_lastAnnounced, CurrentValue(), StringComparison.Ordinal)) return;

            _announcementQueued = true;
            _target.Dispatcher.BeginInvoke(new Action(FlushAnnouncement), DispatcherPriority.Background);
        }

        private void FlushAnnouncement()
        {
            // Cleared first so that later changes can queue a new flush even when this one returns
            // early.
            _announcementQueued = false;
            if (!_target.IsLoaded || !_target.IsVisible) return;

            string current = CurrentValue();
            UpdateAutomationName(current);
            // Transient changes collapse here. With "A" announced, a change to "B" queues a flush.
            // A change back to "A" finds the flush already queued, and the flush then sees "A"
            // again and announces nothing.
            if (string.Equals(_lastAnnounced, current, StringComparison.Ordinal)) return;
            _lastAnnounced = current;

            // The automation peer is only looked up or created when a client
            // is actually listening for live-region announcements.
            if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;

            try
            {
                // Reuses the element's existing peer and creates one only when none exists. A null
                // peer simply raises nothing.
                AutomationPeer peer = UIElementAutomationPeer.FromElement(_target)
                    ?? UIElementAutomationPeer.CreatePeerForElement(_target);
                peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
            catch
            {
                // A transient provider/client fault must not take down the
                // surface that shows the text.
            }
        }

        private string CurrentValue()
        {
            return _target.Text ?? string.Empty;
        }

        private void UpdateAutomationName(string value)
        {
            AutomationProperties.SetName(_target, value);
        }
    }
}
