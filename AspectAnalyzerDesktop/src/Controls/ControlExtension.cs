/*
 * Runs code on the control's dispatcher thread, directly when already there and otherwise queued
 * with BeginInvoke, so the caller does not wait.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AspectAnalyzerDesktop.Controls
{
    public static class ControlExtension
    {
        public static void UpdateControlSafe(this Control control, Action code)
        {
            if (!control.Dispatcher.CheckAccess())
            {
                control.Dispatcher.BeginInvoke(code);
                return;
            }
            code.Invoke();
        }
    }
}
