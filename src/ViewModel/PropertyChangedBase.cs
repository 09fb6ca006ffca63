/*
 * Gives view models property-change notification and static helpers that run actions on the
 * application's UI dispatcher. Notifications are raised synchronously on the calling thread. The
 * helpers run the action inline when already on the dispatcher's thread, and otherwise either
 * queue it or wait for it. They silently skip the action when no Application exists.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace PortableLumberGrader.ViewModel
{
    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Background priority lets queued work run after pending input and rendering, unless a
        /// caller picks another priority.
        /// </summary>
        private const DispatcherPriority DefaultPriority = DispatcherPriority.Background;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected void ClearPropertyChanged()
        {
            // Removes every subscriber at once, so later raises notify no one.
            PropertyChanged = null;
        }

        private static Dispatcher CurrentDispatcher => Application.Current?.Dispatcher;

        internal static void BeginInvokeOnUI(Action action, DispatcherPriority priority = DefaultPriority)
        {
            CurrentDispatcher?.BeginInvoke(action, priority);
        }

        internal static void BeginInvokeIfRequired(Action action, DispatcherPriority priority = DefaultPriority)
        {
            var dispatcher = CurrentDispatcher;
            if (dispatcher == null)
                return;

            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.BeginInvoke(action, priority);
        }

        internal static void InvokeIfRequired(Action action, DispatcherPriority priority = DefaultPriority)
        {
            var dispatcher = CurrentDispatcher;
            if (dispatcher == null)
                return;

            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }

            // Blocks the calling thread until the UI thread has run the action.
            dispatcher.Invoke(action, priority);
        }
    }
}
