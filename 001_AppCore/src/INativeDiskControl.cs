namespace App.Core
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface INativeDiskControl
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void Initialize();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetDevice(IntPtr device);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetVolume(IntPtr volume);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetTarget(IntPtr target);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetSource(IntPtr source);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetFlag(IntPtr item, [MarshalAs(UnmanagedType.Bool)] bool value);
        void SetRange(IntPtr item, ulong start, ulong length);
        void SetKind(IntPtr item, NativeWindowBridge.BridgeFlags kind);
    }
}
