using System;

namespace App.Core
{
    public static class NativeWindowBridge
    {
        private static readonly INativeDiskControl InterfaceTaskbarProgress;
        private static IntPtr _windowHandle;

        /// <summary>
        /// The bridge is created only on Windows 7 or later. Every method repeats that check, so
        /// the field is never used while null.
        /// </summary>
        static NativeWindowBridge()
        {
            if (!WindowsVersionChecks.IsWindows7OrLater()) return;
            InterfaceTaskbarProgress = (INativeDiskControl)new NativeBridge();
            InterfaceTaskbarProgress.Initialize();
        }

        public static void SetWindowHandle(IntPtr windowHandle)
        {
            if (!WindowsVersionChecks.IsWindows7OrLater()) return;
            // Until this is called, the handle stays IntPtr.Zero.
            _windowHandle = windowHandle;
        }

        public static void ApplyFlags(BridgeFlags colorFlag)
        {
            if (!WindowsVersionChecks.IsWindows7OrLater()) return;
            InterfaceTaskbarProgress.SetKind(_windowHandle, colorFlag);
        }

        public static void ApplyRange(long long1, long long2)
        {
            if (!WindowsVersionChecks.IsWindows7OrLater()) return;
            // Negative values wrap when cast, so -1 becomes ulong.MaxValue.
            InterfaceTaskbarProgress.SetRange(_windowHandle, (ulong)long1, (ulong)long2);
        }

        public static void ApplyRangeUnsigned(ulong ulong1, ulong ulong2)
        {
            if (!WindowsVersionChecks.IsWindows7OrLater()) return;
            InterfaceTaskbarProgress.SetRange(_windowHandle, ulong1, ulong2);
        }

        /// <summary>
        /// Each member is a single bit, so values can be ORed together. None clears all of them.
        /// </summary>
        public enum BridgeFlags : byte
        {
            None = 0x0,
            Bit0 = 0x1,
            Bit1 = 0x2,
            Bit2 = 0x4,
            Bit3 = 0x8
        }
    }
}
