// Stand-in for the Windows taskbar progress object, the COM class behind INativeDiskControl. It
// keeps the last progress state and range set for each window handle.
namespace App.Core
{
    using System;
    using System.Collections.Generic;

    public sealed class NativeBridge : INativeDiskControl
    {
        private static readonly Dictionary<IntPtr, NativeWindowBridge.BridgeFlags> states = new Dictionary<IntPtr, NativeWindowBridge.BridgeFlags>();
        private static readonly Dictionary<IntPtr, KeyValuePair<ulong, ulong>> ranges = new Dictionary<IntPtr, KeyValuePair<ulong, ulong>>();

        public static IDictionary<IntPtr, NativeWindowBridge.BridgeFlags> States
        {
            get { return states; }
        }

        /// <summary>
        /// The completed value and the total of each window's progress.
        /// </summary>
        public static IDictionary<IntPtr, KeyValuePair<ulong, ulong>> Ranges
        {
            get { return ranges; }
        }

        public void Initialize()
        {
        }

        public void SetDevice(IntPtr device)
        {
        }

        public void SetVolume(IntPtr volume)
        {
        }

        public void SetTarget(IntPtr target)
        {
        }

        public void SetSource(IntPtr source)
        {
        }

        public void SetFlag(IntPtr item, bool value)
        {
        }

        public void SetRange(IntPtr item, ulong start, ulong length)
        {
            ranges[item] = new KeyValuePair<ulong, ulong>(start, length);
        }

        public void SetKind(IntPtr item, NativeWindowBridge.BridgeFlags kind)
        {
            states[item] = kind;
        }
    }
}
