using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Quarivio.Views
{
    public class ToastManager
    {
        private readonly Canvas _toastContainer;
        private readonly List<ToastNotification> _activeToasts;
        private const int MaxVisibleToasts = 5;
        private const double ToastSpacing = 8;

        public ToastManager(Canvas container)
        {
            _toastContainer = container ?? throw new ArgumentNullException(nameof(container));
            _activeToasts = new List<ToastNotification>();
        }

        public void ShowToast(string title, string message, ToastType type, int durationMs = 5000)
        {
            if (_toastContainer == null) return;

            // Each Close is expected to raise Closed, whose handler removes the oldest toast from
            // _activeToasts, so the count drops and the loop ends; at most MaxVisibleToasts - 1
            // remain before the new one is added.
            while (_activeToasts.Count >= MaxVisibleToasts)
            {
                _activeToasts[0].Close();
            }

            var toast = new ToastNotification();
            toast.Show(title, message, type, durationMs);

            // The handler captures this toast, so closing it from its own timer or from the
            // eviction loop removes exactly this entry.
            toast.Closed += (s, e) => RemoveToast(toast);

            _activeToasts.Add(toast);
            _toastContainer.Children.Add(toast);

            RepositionToasts();
        }

        private void RemoveToast(ToastNotification toast)
        {
            // Guards against a second Closed event for the same toast, so it is not removed or
            // restacked twice.
            if (_activeToasts.Contains(toast))
            {
                _activeToasts.Remove(toast);
                _toastContainer.Children.Remove(toast);
                RepositionToasts();
            }
        }

        /// <summary>
        /// Stacks toasts top-down in list order, oldest at the top, each flush with the container's
        /// right edge.
        /// </summary>
        private void RepositionToasts()
        {
            double offset = 0;
            for (int i = 0; i < _activeToasts.Count; i++)
            {
                var toast = _activeToasts[i];
                Canvas.SetTop(toast, offset);
                Canvas.SetRight(toast, 0);
                // Forces a measure pass so ActualHeight is valid for a toast added moments ago.
                toast.UpdateLayout();
                double h = toast.ActualHeight;
                // A toast with no measured height yet is assumed to be 80 tall, so it still moves
                // the next one down; for example two such toasts give tops of 0 and 88.
                if (h <= 0) h = 80;
                offset += h + ToastSpacing;
            }
        }
    }
}
