/*
 * Imports two user32 functions that read the screen cursor position and a key's state.
 */
using System.Runtime.InteropServices;

namespace ObteRo.Services.EPSAutoModeling.Preview
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// The high bit of the returned short is set while the key is down.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Matches the Win32 POINT layout of two integers that GetCursorPos fills in.
        /// </summary>
        internal struct POINT
        {
            public int X;
            public int Y;
        }
    }
}
