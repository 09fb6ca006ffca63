// Stand-in for the Zennorio.WPF.Utils library (not available here): own code written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Zennorio.Translation3;

namespace Zennorio.WPF.Utils
{
    public static class WpfUtils
    {
        /// <summary>
        /// The culture numbers, dates and times are shown in. Invariant, so shown numbers always use
        /// "." and read back through the program's invariant parsing (which also takes ",").
        /// </summary>
        public static CultureInfo NumberCulture => CultureInfo.InvariantCulture;

        /// <summary>Objects told after the language changed (see Translations.SetAppTranslations).</summary>
        public interface IWeakLanguageChangedHandler
        {
            void OnLanguageChanged();
        }

        private static readonly List<WeakReference<IWeakLanguageChangedHandler>> handlers = new List<WeakReference<IWeakLanguageChangedHandler>>();

        /// <summary>Keeps handler weakly: registering does not keep it alive.</summary>
        public static void Register(IWeakLanguageChangedHandler handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            lock (handlers)
            {
                handlers.RemoveAll(r => !r.TryGetTarget(out _));
                handlers.Add(new WeakReference<IWeakLanguageChangedHandler>(handler));
            }
        }

        /// <summary>An exception thrown by an action run through TryBeginInvoke(IfRequired), with the caller's place.</summary>
        public static event Action<(Exception exception, string file, string member, int line)> UnhandledException;

        private static void RaiseUnhandledException(Exception ex, string file, string member, int line)
        {
            UnhandledException?.Invoke((ex, file, member, line));
        }

        /// <summary>
        /// Queues action on the application's dispatcher. Returns false when there is no application
        /// (or it is shutting down). An exception from action goes to UnhandledException.
        /// </summary>
        public static bool TryBeginInvoke(
            Action action,
            DispatcherPriority priority,
            [CallerFilePath] string file = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
                return false;
            dispatcher.BeginInvoke(new Action(() => Run(action, file, member, line)), priority);
            return true;
        }

        /// <summary>As TryBeginInvoke, but runs action at once when called on the dispatcher's thread.</summary>
        public static bool TryBeginInvokeIfRequired(
            Action action,
            DispatcherPriority priority,
            [CallerFilePath] string file = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && dispatcher.CheckAccess())
            {
                Run(action, file, member, line);
                return true;
            }
            return TryBeginInvoke(action, priority, file, member, line);
        }

        private static void Run(Action action, string file, string member, int line)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex, file, member, line);
            }
        }

        public static class Translations
        {
            private static TranslationDict current;
            private static bool isLoadedHandlerRegistered;

            /// <summary>
            /// Labels every view (UserControl or Window) with dict[view class name, element x:Name]:
            /// the open windows now, and each view again whenever it is loaded later. Then tells every
            /// registered IWeakLanguageChangedHandler. Call on the UI thread.
            /// </summary>
            public static void SetAppTranslations(TranslationDict dict)
            {
                current = dict ?? throw new ArgumentNullException(nameof(dict));

                if (IsWpfAvailable)
                    LabelOpenAndLaterViews(dict);

                IWeakLanguageChangedHandler[] live;
                lock (handlers)
                {
                    handlers.RemoveAll(r => !r.TryGetTarget(out _));
                    live = handlers.Select(r => r.TryGetTarget(out var h) ? h : null).Where(h => h != null).ToArray();
                }
                foreach (var handler in live)
                {
                    try
                    {
                        handler.OnLanguageChanged();
                    }
                    catch (Exception ex)
                    {
                        RaiseUnhandledException(ex, "", nameof(SetAppTranslations), 0);
                    }
                }
            }

            private static readonly bool IsWpfAvailable =
                Type.GetType("System.Windows.Application, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") != null;

            [MethodImpl(MethodImplOptions.NoInlining)]
            private static void LabelOpenAndLaterViews(TranslationDict dict)
            {
                if (!isLoadedHandlerRegistered)
                {
                    isLoadedHandlerRegistered = true;
                    EventManager.RegisterClassHandler(typeof(UserControl), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnViewLoaded));
                    EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnViewLoaded));
                }

                var app = Application.Current;
                if (app != null)
                {
                    var visited = new HashSet<DependencyObject>();
                    foreach (Window window in app.Windows)
                        ApplyToTree(window, dict, visited);
                }

            }

            private static void OnViewLoaded(object sender, RoutedEventArgs e)
            {
                var dict = current;
                if (dict != null && sender is FrameworkElement view)
                    ApplyToView(view, dict);
            }

            /// <summary>Labels every view in the logical and visual tree below root (root included).</summary>
            private static void ApplyToTree(DependencyObject node, TranslationDict dict, HashSet<DependencyObject> visited)
            {
                if (!visited.Add(node))
                    return;
                if (node is UserControl || node is Window)
                    ApplyToView((FrameworkElement)node, dict);
                foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
                    ApplyToTree(child, dict, visited);
                if (node is Visual || node is System.Windows.Media.Media3D.Visual3D)
                {
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                        ApplyToTree(VisualTreeHelper.GetChild(node, i), dict, visited);
                }
            }

            /// <summary>Sets the text of each element of view named by a key of the view's category.</summary>
            private static void ApplyToView(FrameworkElement view, TranslationDict dict)
            {
                foreach (var pair in dict.GetCategory(view.GetType().Name))
                {
                    switch (view.FindName(pair.Key))
                    {
                        case Window window:
                            window.Title = pair.Value;
                            break;
                        case HeaderedContentControl headered: // TabItem, GroupBox, Expander
                            headered.Header = pair.Value;
                            break;
                        case HeaderedItemsControl headered: // MenuItem
                            headered.Header = pair.Value;
                            break;
                        case ContentControl control: // Label, Button, CheckBox, RadioButton
                            control.Content = pair.Value;
                            break;
                        case TextBlock textBlock:
                            textBlock.Text = pair.Value;
                            break;
                        case DataGridColumn column:
                            column.Header = pair.Value;
                            break;
                    }
                }
            }
        }
    }
}
