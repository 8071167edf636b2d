using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DRADARIO.Plugin.V1.Common.Utilities
{
    public static class CommandHelper
    {
        /// <summary>
        /// Safely refreshes command states for WPF applications.
        /// Handles scenarios where Dispatcher might not be available.
        /// </summary>
        public static void RefreshCommandStates()
        {
            try
            {
                if (Application.Current?.Dispatcher != null)
                {
                    // Queued at Background priority and returns at once from any thread. The
                    // requery runs after pending higher-priority dispatcher work.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => CommandManager.InvalidateRequerySuggested()), DispatcherPriority.Background);
                }
                else
                {
                    // Fallback for design-time or testing scenarios
                    CommandManager.InvalidateRequerySuggested();
                }
            }
            catch (Exception)
            {
                // Some host environments may not allow direct Dispatcher access
            }
        }
        
        /// <summary>
        /// Synchronous version for scenarios where immediate refresh is required.
        /// Should be used sparingly as it can block the UI thread.
        /// </summary>
        public static void RefreshCommandStatesSync()
        {
            try
            {
                if (Application.Current?.Dispatcher != null)
                {
                    // On the UI thread the call runs directly. From any other thread, Invoke
                    // blocks the caller until the UI thread runs it. If the UI thread is itself
                    // waiting on that caller, neither proceeds.
                    if (Application.Current.Dispatcher.CheckAccess())
                    {
                        CommandManager.InvalidateRequerySuggested();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() => CommandManager.InvalidateRequerySuggested());
                    }
                }
                else
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
            catch (Exception)
            {
                // Some host environments may not allow direct Dispatcher access
            }
        }
    }
}
