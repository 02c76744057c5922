/*
 * Shows a standard WPF message box and closes it from a timer thread if it is still open when the
 * timeout expires. Show starts a one-shot timer before the blocking MessageBox.Show call. The
 * callback finds the box's window by dialog class and caption, sends it WM_CLOSE, and sets a flag
 * that Show reads to pick its result.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Extensions;

namespace DataManagerMain.AutoCloseMessageBox
{
    /// <summary>
    /// A message box that closes itself after a timeout.
    /// </summary>
    public class AutoClosingMessageBox
    {
        private const int WM_CLOSE = 0x0010;
        private const string MessageBoxWindowClass = "#32770";

        private readonly string caption;
        private bool timedOut;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private AutoClosingMessageBox(string caption)
        {
            this.caption = caption;
        }

        /// <summary>
        /// Shows a message box that is closed after timeout milliseconds.
        /// </summary>
        /// <returns>the button clicked, or timeoutResult if the box closed itself</returns>
        public static MessageBoxResult Show(string text, string caption, int timeout, MessageBoxButton buttons, MessageBoxResult timeoutResult)
        {
            var box = new AutoClosingMessageBox(caption);
            MessageBoxResult result;
            // The period is Infinite, so the callback fires at most once; disposing the timer once
            // the box returns cancels a callback that has not yet started.
            using (new Timer(box.OnTimerElapsed, null, timeout, Timeout.Infinite))
            {
                result = MessageBox.Show(text, caption, buttons);
            }
            return box.timedOut ? timeoutResult : buttons.ProcessButtonWindowClosed(result);
        }

        private void OnTimerElapsed(object state)
        {
            // FindWindow returns zero if the user already closed the box, so timedOut stays false
            // and the clicked button is returned.
            IntPtr messageBoxWindow = FindWindow(MessageBoxWindowClass, caption);
            if (messageBoxWindow != IntPtr.Zero)
            {
                timedOut = true;
                SendMessage(messageBoxWindow, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
        }
    }
}
