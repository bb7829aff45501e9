/*
 * Claims a strip of a monitor for one form through the shell's app-bar messages. Dock registers on
 * demand and sets the position. The owner form must pass every window message through
 * ProcessMessage, which turns shell notifications into events and reports activation and moves
 * back to the shell. The registered flag gates removal and reporting, and is reset when the shell
 * restarts so registration happens again.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace StatBar
{
    /// <summary>
    /// Thin wrapper over the Windows shell app-bar API. Reserves a strip at the top or
    /// bottom of a monitor - the same mechanism the Windows taskbar uses, so maximized
    /// windows do not cover the bar.
    /// </summary>
    internal sealed class AppBar : IDisposable
    {
        private readonly Form owner;
        /// <summary>
        /// Both IDs come from RegisterWindowMessage, which returns zero on failure; ProcessMessage
        /// checks for zero so a failed registration never matches an incoming message.
        /// </summary>
        private readonly uint callbackMessage;
        private readonly uint taskbarCreatedMessage;
        private bool registered;

        public event EventHandler PositionChanged;
        public event Action<bool> FullScreenChanged;
        public event EventHandler ShellRestarted;

        public AppBar(Form owner)
        {
            this.owner = owner;
            callbackMessage = Native.RegisterWindowMessage("StatBar.AppBarCallback");
            taskbarCreatedMessage = Native.RegisterWindowMessage("TaskbarCreated");
        }

        /// <summary>
        /// Reading owner.Handle creates the window handle if the form has none yet, so every
        /// app-bar call names the same window.
        /// </summary>
        private Native.APPBARDATA NewData()
        {
            return new Native.APPBARDATA {
                cbSize = Marshal.SizeOf(typeof(Native.APPBARDATA)),
                hWnd = owner.Handle,
            };
        }

        public void Register()
        {
            if (registered) return;
            var data = NewData();
            data.uCallbackMessage = callbackMessage;
            // Registration counts only when ABM_NEW returns nonzero; after a failure a later call
            // retries.
            registered = Native.SHAppBarMessage(Native.ABM_NEW, ref data) != UIntPtr.Zero;
        }

        public void Unregister()
        {
            if (!registered) return;
            var data = NewData();
            Native.SHAppBarMessage(Native.ABM_REMOVE, ref data);
            // The flag is cleared whatever the shell answers, so a later Dispose does nothing.
            registered = false;
        }

        /// <summary>Reserves <paramref name="height"/> pixels on <paramref name="edge"/> and
        /// returns the rectangle the bar should occupy.</summary>
        public Rectangle Dock(Rectangle monitor, BarEdge edge, int height)
        {
            Register();
            var data = NewData();
            data.uEdge = (uint)(edge == BarEdge.Bottom ? Native.ABE_BOTTOM : Native.ABE_TOP);
            data.rc = Native.RECT.From(Calc.ProposedBarRect(monitor, edge, height));

            // Ask first, then settle: other app bars can shrink what the shell actually
            // grants, so the proposed rectangle is refitted before it is set.
            Native.SHAppBarMessage(Native.ABM_QUERYPOS, ref data);
            data.rc = Native.RECT.From(Calc.FitToEdge(data.rc.ToRectangle(), edge, height));

            Native.SHAppBarMessage(Native.ABM_SETPOS, ref data);
            // The rectangle is read back after ABM_SETPOS because the shell may adjust it again;
            // callers should place the form here rather than at the proposed rectangle.
            return data.rc.ToRectangle();
        }

        /// <summary>Handles shell broadcasts. Call from the form's WndProc with the raw message.</summary>
        public bool ProcessMessage(ref Message m)
        {
            if (m.Msg == callbackMessage && callbackMessage != 0)
            {
                switch (m.WParam.ToInt32())
                {
                    case Native.ABN_POSCHANGED:
                        if (PositionChanged != null) PositionChanged(this, EventArgs.Empty);
                        break;
                    case Native.ABN_FULLSCREENAPP:
                        // A nonzero LParam means a full-screen window is opening, and zero means
                        // it closed.
                        if (FullScreenChanged != null) FullScreenChanged(m.LParam != IntPtr.Zero);
                        break;
                }
                return true;
            }

            if (m.Msg == taskbarCreatedMessage && taskbarCreatedMessage != 0)
            {
                // The shell that owned the old registration died. Re-register so the bar
                // keeps its reserved strip once explorer comes back.
                registered = false;
                Register();
                if (ShellRestarted != null) ShellRestarted(this, EventArgs.Empty);
                return true;
            }

            // The shell expects a registered app bar to report its activation and
            // position changes.
            if (registered && (m.Msg == Native.WM_ACTIVATE || m.Msg == Native.WM_WINDOWPOSCHANGED))
            {
                var data = NewData();
                Native.SHAppBarMessage((uint)(m.Msg == Native.WM_ACTIVATE
                    ? Native.ABM_ACTIVATE
                    : Native.ABM_WINDOWPOSCHANGED), ref data);
            }
            // Activation and move messages also return false so the form still runs its default
            // handling.
            return false;
        }

        public void Dispose()
        {
            Unregister();
        }
    }
}
