/*
 * Declares the user32 AnimateWindow function and its AW_ flag values, which are combined with
 * bitwise OR into dwFlags; dwTime is the animation length in milliseconds.
 */
using System;
using System.Runtime.InteropServices;

namespace AutoUpdate
{
    public class Win32
    {
        public const int AW_ACTIVATE = 0x20000;
        public const int AW_BLEND = 0x80000;
        public const int AW_CENTER = 0x10;
        public const int AW_HIDE = 0x10000;
        public const int AW_HOR_NEGATIVE = 2;
        public const int AW_HOR_POSITIVE = 1;
        public const int AW_SLIDE = 0x40000;
        public const int AW_VER_NEGATIVE = 8;
        public const int AW_VER_POSITIVE = 4;

        [DllImport("user32.dll", CharSet=CharSet.Auto)]
        public static extern bool AnimateWindow(IntPtr hwnd, int dwTime, int dwFlags);
    }
}
