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

            // The oldest toast is taken out of _activeToasts before Close, so the count drops and
            // the loop ends even though Closed fires later; at most MaxVisibleToasts - 1
            // remain before the new one is added.
            while (_activeToasts.Count >= MaxVisibleToasts)
            {
                var oldest = _activeToasts[0];
                _activeToasts.RemoveAt(0);
                oldest.Close();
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
            // The toast leaves the container once its Closed event fires; the list check guards
            // against a second Closed event for the same toast, so it is not restacked twice.
            _toastContainer.Children.Remove(toast);
            if (_activeToasts.Contains(toast))
            {
                _activeToasts.Remove(toast);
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
