/*
 * Gives subclasses one-time, thread-safe disposal. An integer flag is swapped atomically, so
 * OnDispose runs once however many threads call Dispose or however often it is called. The nested
 * PropertyChangedBase adds change notification and forwards its UI dispatch helpers to the view
 * model's PropertyChangedBase.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;

namespace PortableLumberGrader
{
    public abstract class DisposableBase : IDisposable
    {
        /// <summary>
        /// CompareExchange with equal values reads the flag atomically without changing it.
        /// </summary>
        public bool IsDisposed { get { return Interlocked.CompareExchange(ref _isDisposed, 0, 0) != 0; } }

        protected abstract void OnDispose();

        public void Dispose()
        {
            // Exchange sets the flag to 1 and returns the old value, so only the first caller sees
            // 0 and runs OnDispose.
            if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
            {
                OnDispose();
            }
        }

        protected virtual void ThrowIfDisposed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(null);
            }
        }

        public abstract class PropertyChangedBase : DisposableBase, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            internal static void BeginInvokeOnUI(Action action, DispatcherPriority priority = DispatcherPriority.Background) => ViewModel.PropertyChangedBase.BeginInvokeOnUI(action, priority);
            internal static void BeginInvokeIfRequired(Action action, DispatcherPriority priority = DispatcherPriority.Background) => ViewModel.PropertyChangedBase.BeginInvokeIfRequired(action, priority);
            internal static void InvokeIfRequired(Action action, DispatcherPriority priority = DispatcherPriority.Background) => ViewModel.PropertyChangedBase.InvokeIfRequired(action, priority);

            protected void RaisePropertyChanged(PropertyChangedEventArgs e)
            {
                PropertyChanged?.Invoke(this, e);
            }

            protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
            {
                RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
            }

            protected override void OnDispose()
            {
                // The flag is already 1 by the time this runs, so Dispose returns at once. Setting
                // PropertyChanged to null then drops every subscriber.
                Dispose();

                PropertyChanged = null;
            }
        }

        private int _isDisposed;
    }
}
