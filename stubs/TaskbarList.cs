// Stand-in for the Windows taskbar progress object, the COM class behind ITaskbarList3. It
// keeps the last progress state and range set for each window handle.
namespace App.Core
{
    using System;
    using System.Collections.Generic;

    public sealed class TaskbarList : ITaskbarList3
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

        public void HrInit()
        {
        }

        public void AddTab(IntPtr hwnd)
        {
        }

        public void DeleteTab(IntPtr hwnd)
        {
        }

        public void ActivateTab(IntPtr hwnd)
        {
        }

        public void SetActiveAlt(IntPtr hwnd)
        {
        }

        public void MarkFullscreenWindow(IntPtr hwnd, bool fullscreen)
        {
        }

        public void SetProgressValue(IntPtr hwnd, ulong completed, ulong total)
        {
            ranges[hwnd] = new KeyValuePair<ulong, ulong>(completed, total);
        }

        public void SetProgressState(IntPtr hwnd, NativeWindowBridge.BridgeFlags state)
        {
            states[hwnd] = state;
        }
    }
}
