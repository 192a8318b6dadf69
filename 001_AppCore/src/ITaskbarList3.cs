/*
 * COM interface called through its IUnknown-based vtable, so declaration order fixes each method's
 * slot; reordering or inserting members would call the wrong native method.
 */
namespace App.Core
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ITaskbarList3
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void HrInit();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void AddTab(IntPtr hwnd);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void DeleteTab(IntPtr hwnd);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void ActivateTab(IntPtr hwnd);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetActiveAlt(IntPtr hwnd);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        /// <summary>
        /// Without PreserveSig, a failing HRESULT from this method and from SetProgressState is
        /// raised as an exception, while the methods above discard failures.
        /// </summary>
        void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hwnd, NativeWindowBridge.BridgeFlags state);
    }
}
