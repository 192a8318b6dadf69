/*
 * Drives the Windows taskbar progress indicator for one window through the ITaskbarList3 COM
 * interface. The interface is created and initialised once in the static constructor, and only on
 * Windows 7 or later. On older systems every method returns without doing anything.
 * SetWindowHandle should be called before the Apply methods, otherwise they target a zero handle.
 */
using System;

namespace App.Core
{
    public static class NativeWindowBridge
    {
        private static readonly ITaskbarList3 InterfaceTaskbarProgress;
        private static IntPtr _windowHandle;

        static NativeWindowBridge()
        {
            if (!WindowsVersionChecks.IsWindows7OrLater()) return;
            InterfaceTaskbarProgress = (ITaskbarList3)new TaskbarList();
            InterfaceTaskbarProgress.HrInit();
        }

        public static void SetWindowHandle(IntPtr windowHandle)
        {
            if (!WindowsVersionChecks.IsWindows7OrLater()) return;
            _windowHandle = windowHandle;
        }

        public static void ApplyFlags(BridgeFlags state)
        {
            if (!WindowsVersionChecks.IsWindows7OrLater()) return;
            InterfaceTaskbarProgress.SetProgressState(_windowHandle, state);
        }

        public static void ApplyRange(long completed, long total)
        {
            if (!WindowsVersionChecks.IsWindows7OrLater()) return;
            InterfaceTaskbarProgress.SetProgressValue(_windowHandle, (ulong)completed, (ulong)total);
        }

        public static void ApplyRangeUnsigned(ulong completed, ulong total)
        {
            if (!WindowsVersionChecks.IsWindows7OrLater()) return;
            InterfaceTaskbarProgress.SetProgressValue(_windowHandle, completed, total);
        }

        /// <summary>
        /// Passed unchanged to SetProgressState. Each value is a single bit; for example, Error is
        /// 0x4.
        /// </summary>
        public enum BridgeFlags : byte
        {
            None = 0x0,
            Indeterminate = 0x1,
            Normal = 0x2,
            Error = 0x4,
            Paused = 0x8
        }
    }
}
