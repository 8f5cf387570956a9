using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PrintiDTouch_TC
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Captures the software's window into a bitmap and posts the printer's input to it.
    /// </summary>
    static class CaptureWindow
    {
        private const uint PW_CLIENTONLY = 1;
        private const uint DIB_RGB_COLORS = 0;
        private const uint WM_KEYDOWN = 0x0100;
        private const uint WM_KEYUP = 0x0101;
        private const uint WM_LBUTTONDOWN = 0x0201;
        private const uint WM_LBUTTONUP = 0x0202;
        private const uint WM_RBUTTONDOWN = 0x0204;
        private const uint WM_RBUTTONUP = 0x0205;

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFO
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
            // Room for the colour table GetDIBits writes at 8 bits or less.
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public uint[] bmiColors;
        }

        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll")]
        static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern uint MapVirtualKey(uint uCode, uint uMapType);

        [DllImport("gdi32.dll")]
        static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);

        [DllImport("gdi32.dll")]
        static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        static extern int GetDIBits(IntPtr hdc, IntPtr hbmp, uint uStartScan, uint cScanLines, IntPtr lpvBits, ref BITMAPINFO lpbi, uint uUsage);

        [DllImport("gdi32.dll")]
        static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Draws the client area through PrintWindow, so windows covered by others are captured too.
        /// The bitmap is left selected into no DC, and mat gets the pixels at ColorBits bits.
        /// </summary>
        public static void CaptureWindowByHandle(IntPtr hWnd, ref RECT rc, ref IntPtr win, ref IntPtr bitmap, ref IntPtr buff, ref byte[] mat)
        {
            if (!GetClientRect(hWnd, out rc)) throw new Exception("Erro lendo área da janela");
            int width = rc.Right - rc.Left;
            int height = rc.Bottom - rc.Top;
            if (width <= 0 || height <= 0) throw new Exception("Janela sem área");

            IntPtr hdc = GetDC(hWnd);
            win = CreateCompatibleDC(hdc);
            bitmap = CreateCompatibleBitmap(hdc, width, height);
            ReleaseDC(hWnd, hdc);
            if (win == IntPtr.Zero || bitmap == IntPtr.Zero) throw new Exception("Erro criando bitmap");

            IntPtr oldBitmap = SelectObject(win, bitmap);
            bool printed = PrintWindow(hWnd, win, PW_CLIENTONLY);
            SelectObject(win, oldBitmap);
            if (!printed) throw new Exception("Erro desenhando janela");

            BITMAPINFO bi = new BITMAPINFO();
            bi.biSize = 40;
            bi.biWidth = width;
            bi.biHeight = height;
            bi.biPlanes = 1;
            bi.biBitCount = (short)TCConfiguration.ColorBits;
            bi.bmiColors = new uint[256];
            // Rows are padded to a multiple of 4 bytes.
            int size = ((width * TCConfiguration.ColorBits + 31) / 32) * 4 * height;
            buff = Marshal.AllocHGlobal(size);
            if (GetDIBits(win, bitmap, 0, (uint)height, buff, ref bi, DIB_RGB_COLORS) == 0) throw new Exception("Erro lendo pixels");
            mat = new byte[size];
            Marshal.Copy(buff, mat, 0, size);
        }

        public static void FreePointers(ref IntPtr win, ref IntPtr bitmap, ref IntPtr buff)
        {
            if (win != IntPtr.Zero) DeleteDC(win);
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (buff != IntPtr.Zero) Marshal.FreeHGlobal(buff);
            win = IntPtr.Zero;
            bitmap = IntPtr.Zero;
            buff = IntPtr.Zero;
        }

        /// <summary>
        /// False when either is null, so the first frame always counts as changed.
        /// </summary>
        public static bool ByteArrayCompare(byte[] a, byte[] b)
        {
            if (a == null || b == null) return false;
            return a.SequenceEqual(b);
        }

        /// <summary>
        /// Posted to the window rather than typed, so each program gets its own printer's keys
        /// whatever has the focus.
        /// </summary>
        public static void SendKey(IntPtr hWnd, int keyCode)
        {
            if (hWnd == IntPtr.Zero) return;
            int scanCode = (int)MapVirtualKey((uint)keyCode, 0) << 16;
            PostMessage(hWnd, WM_KEYDOWN, (IntPtr)keyCode, (IntPtr)(scanCode | 1));
            PostMessage(hWnd, WM_KEYUP, (IntPtr)keyCode, (IntPtr)(unchecked((int)0xC0000001) | scanCode));
        }

        /// <summary>
        /// x and y are on the 1280x720 frame; the placement made by RunMonitor is undone to find the
        /// point in the client area. Button 0 is the left, 2 the right; the middle one is not
        /// implemented.
        /// </summary>
        public static void SendMouse(IntPtr hWnd, int button, double x, double y, RECT rc)
        {
            if (hWnd == IntPtr.Zero) return;
            int width = rc.Right - rc.Left;
            int height = rc.Bottom - rc.Top;
            if (width <= 1280 && height <= 720)
            {
                x -= (1280 - width) / 2;
                y -= (720 - height) / 2;
            }
            else
            {
                double scale = Math.Max(Convert.ToDouble(width) / 1280, Convert.ToDouble(height) / 720);
                x = (x - (int)((1280 - width / scale) / 2)) * scale;
                y = (y - (int)((720 - height / scale) / 2)) * scale;
            }
            IntPtr lParam = (IntPtr)(((int)y << 16) | ((int)x & 0xFFFF));

            if (button == 0)
            {
                PostMessage(hWnd, WM_LBUTTONDOWN, (IntPtr)1, lParam);
                PostMessage(hWnd, WM_LBUTTONUP, IntPtr.Zero, lParam);
            }
            else if (button == 2)
            {
                PostMessage(hWnd, WM_RBUTTONDOWN, (IntPtr)2, lParam);
                PostMessage(hWnd, WM_RBUTTONUP, IntPtr.Zero, lParam);
            }
        }
    }
}
