/*
 * Finds where the text caret of another application's window sits on screen. It does this by
 * asking Windows for the GUI state of the thread that owns the window. Its first source is the UI
 * Automation selection bounds of the caret window, and its fallback is the caret rectangle that
 * Win32 reports. Any failed step yields Point.Empty rather than an exception from the Win32 calls.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Point = System.Drawing.Point;

namespace QuarkQlip
{
    internal static class CaretHelper
    {
        /// <summary>
        /// Field order mirrors the Win32 RECT layout, because the struct is marshalled inside
        /// GUITHREADINFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Sequential layout must match the native GUITHREADINFO exactly, or GetGUIThreadInfo reads
        /// and writes the wrong offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GUITHREADINFO
        {
            public uint cbSize;
            public uint flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rcCaret;
        }

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO lpgui);

        /// <summary>
        /// Declared with the System.Drawing.Point alias, whose two int fields match the native
        /// POINT layout that is passed by reference.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref Point lpPoint);

        /// <summary>
        /// 指定ウィンドウ（hwnd）のキャレット位置を画面座標で取得。
        /// 失敗時は (0,0) を返す。
        /// </summary>
        public static Point GetCaretScreenPosition(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
                return Point.Empty;

            // The process id is discarded; only the owning thread id is needed for the GUI thread
            // query.
            uint threadId = GetWindowThreadProcessId(hwnd, out _);

            GUITHREADINFO info = new GUITHREADINFO();
            // GetGUIThreadInfo rejects the call unless cbSize holds the struct's marshalled size.
            info.cbSize = (uint)Marshal.SizeOf<GUITHREADINFO>();

            if (!GetGUIThreadInfo(threadId, ref info))
                return Point.Empty;

            // hwndCaret is zero when that thread shows no caret, so there is nothing to locate.
            IntPtr focusHwnd = info.hwndCaret;
            if (focusHwnd == IntPtr.Zero)
                return Point.Empty;

            // キャレットを持つウィンドウから選択位置を取得（UIAutomation）
            var element = AutomationElement.FromHandle(focusHwnd);
            if (element == null)
                return Point.Empty;

            if (element.TryGetCurrentPattern(TextPattern.Pattern, out object pattern))
            {
                if (pattern is TextPattern tp)
                {
                    var selections = tp.GetSelection();
                    if (selections != null && selections.Length > 0)
                    {
                        // UI Automation bounding rectangles are already in screen coordinates, so
                        // no conversion is applied on this path.
                        var rects = selections[0].GetBoundingRectangles();
                        if (rects != null && rects.Length > 0)
                        {
                            var r = rects[0];
                            // Only the top-left of the first rectangle is used, and the casts
                            // truncate, so 10.7 becomes 10.
                            return new Point((int)r.X, (int)r.Y);
                        }
                    }
                }
            }

            // フォールバック: rcCaret をクライアント座標として画面座標に変換
            Point pt = new Point(info.rcCaret.Left, info.rcCaret.Top);
            // rcCaret is relative to the caret window's client area, so it needs the same window
            // for the conversion.
            if (!ClientToScreen(focusHwnd, ref pt))
                return Point.Empty;

            return pt;
        }
    }
}
