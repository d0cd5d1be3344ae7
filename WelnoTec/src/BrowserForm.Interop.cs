/*
 * Declares the Win32 and shell COM shapes the browser form hands to native code: the window-flash
 * parameter block, the taskbar button interface and a rectangle. The marshaller depends on each
 * member's position, so field and method order here are binding, not cosmetic.
 */
using System;
using System.Windows.Forms;

namespace WelnoTec
{
    internal partial class BrowserForm : Form
    {
        /// <summary>
        /// Mirrors the Win32 FLASHWINFO block used with FlashWindowEx, in which cbSize must hold
        /// the struct's own byte size before the call.
        /// </summary>
        private struct FLASHWINFO
        {
            public uint cbSize;

            public IntPtr hwnd;

            public uint dwFlags;

            public uint uCount;

            public uint dwTimeout;
        }

        /// <summary>
        /// With InterfaceIsIUnknown, the vtable follows declaration order, so the inherited
        /// ITaskbarList and ITaskbarList2 methods through MarkFullscreenWindow must stay first and
        /// in this sequence; reordering or removing any slot makes later calls hit the wrong native
        /// method.
        /// </summary>
        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        [System.Runtime.InteropServices.Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
        private interface ITaskbarList3
        {
            void HrInit();

            void AddTab(IntPtr h);

            void DeleteTab(IntPtr h);

            void ActivateTab(IntPtr h);

            void SetActiveAlt(IntPtr h);

            void MarkFullscreenWindow(IntPtr h, bool f);

            void SetProgressValue(IntPtr h, ulong c, ulong t);

            void SetProgressState(IntPtr h, int f);

            void RegisterTab(IntPtr t, IntPtr m);

            void UnregisterTab(IntPtr t);

            void SetTabOrder(IntPtr t, IntPtr b);

            void SetTabActive(IntPtr t, IntPtr m, uint r);

            void ThumbBarAddButtons(IntPtr h, uint c, IntPtr b);

            void ThumbBarUpdateButtons(IntPtr h, uint c, IntPtr b);

            void ThumbBarSetImageList(IntPtr h, IntPtr l);

            void SetOverlayIcon(IntPtr h, IntPtr icon, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string desc);
        }

        /// <summary>
        /// Matches the Win32 RECT layout, with four ints in left, top, right, bottom order that C#
        /// lays out sequentially by default.
        /// </summary>
        private struct RECT
        {
            public int Left;

            public int Top;

            public int Right;

            public int Bottom;
        }
    }
}
