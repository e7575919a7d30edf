using System;

namespace Velmera.Diagnostics
{
    /// <summary>
    /// Password box that keeps the edit control from showing its validation balloon tips, such as
    /// the Caps Lock warning Windows shows on password fields.
    /// </summary>
    public class CleanPasswordTextBox : System.Windows.Forms.TextBox
    {
        private const int EM_SHOWBALLOONTIP = 0x1503;
        private const int EM_HIDEBALLOONTIP = 0x1504;
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);

        public CleanPasswordTextBox()
        {
            this.GotFocus += (s, e) => {
                // Checking IsHandleCreated first matters because reading Handle would otherwise
                // force the window to be created. Errors are ignored so that a focus change never
                // throws.
                try { if (this.IsHandleCreated) SendMessage(this.Handle, EM_HIDEBALLOONTIP, IntPtr.Zero, IntPtr.Zero); } catch {}
            };
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Si se detecta cualquier intento de invocar un globo de validación, lo esterilizamos directamente
            if (m.Msg == EM_SHOWBALLOONTIP)
            {
                // A zero result tells the sender that no balloon was shown. Returning before
                // base.WndProc keeps the message from reaching the native control.
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }
    }
}
