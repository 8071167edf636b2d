/*
 * Asks WPF to re-evaluate every command's CanExecute through
 * CommandManager.InvalidateRequerySuggested, either queued to the application dispatcher at
 * Background priority or, in the synchronous variant, run on the UI thread before returning. Both
 * methods fall back to a direct call when there is no WPF Application or dispatcher, and they
 * discard any exception, so callers never see a failure.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DRADARIO.Plugin.V133.Common.Utilities
{
    /// <summary>
    /// Command helper utility class for common command operations
    /// </summary>
    public static class CommandHelper
    {
        /// <summary>
        /// Safely refresh all command states on the UI thread
        /// </summary>
        public static void RefreshCommandStates()
        {
            try
            {
                if (Application.Current?.Dispatcher != null)
                {
                    // BeginInvoke returns at once, and the requery runs only after the
                    // dispatcher's higher-priority work.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CommandManager.InvalidateRequerySuggested();
                    }), DispatcherPriority.Background);
                }
                else
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
            catch (Exception)
            {
                // Silently handle error
            }
        }

        /// <summary>
        /// Refresh command states synchronously (use only when necessary)
        /// </summary>
        public static void RefreshCommandStatesSync()
        {
            try
            {
                if (Application.Current?.Dispatcher != null)
                {
                    // On the dispatcher's own thread the call runs inline. From any other thread,
                    // Invoke blocks the caller until the UI thread has run it.
                    if (Application.Current.Dispatcher.CheckAccess())
                    {
                        CommandManager.InvalidateRequerySuggested();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CommandManager.InvalidateRequerySuggested();
                        });
                    }
                }
                else
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
            catch (Exception)
            {
                // Silently handle error
            }
        }
    }
}
