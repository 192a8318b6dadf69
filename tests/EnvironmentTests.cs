using System;
using App.Core;
using Xunit;

public class EnvironmentTests
{
    [Fact]
    public void SkinNameTakesAListedSkinAndRefusesAnOther()
    {
        AppEnvironment.SkinName = "Office 2013";
        Assert.Equal("Office 2013", AppEnvironment.SkinName);
        Exception error = Assert.Throws<Exception>(() => AppEnvironment.SkinName = "office 2013");
        Assert.Contains("is not a valid DevExpress skin", error.Message);
        Assert.Equal("Office 2013", AppEnvironment.SkinName);
        Assert.Equal(Environment.Is64BitProcess ? "64 bit (x64)" : "32 bit (x86)", AppEnvironment.ProcessBitness);
    }

    [Fact]
    public void TheTaskbarBridgeReachesTheStandInForItsWindow()
    {
        Assert.True(WindowsVersionChecks.IsWindows7OrLater());
        IntPtr window = new IntPtr(0x1234);
        NativeWindowBridge.SetWindowHandle(window);
        NativeWindowBridge.ApplyFlags(NativeWindowBridge.BridgeFlags.Normal | NativeWindowBridge.BridgeFlags.Paused);
        Assert.Equal(NativeWindowBridge.BridgeFlags.Normal | NativeWindowBridge.BridgeFlags.Paused, TaskbarList.States[window]);
        NativeWindowBridge.ApplyRange(40, 200);
        Assert.Equal(40UL, TaskbarList.Ranges[window].Key);
        Assert.Equal(200UL, TaskbarList.Ranges[window].Value);
        NativeWindowBridge.ApplyRange(-1, 5);
        Assert.Equal(ulong.MaxValue, TaskbarList.Ranges[window].Key);
        NativeWindowBridge.ApplyRangeUnsigned(ulong.MaxValue - 1, ulong.MaxValue);
        Assert.Equal(ulong.MaxValue - 1, TaskbarList.Ranges[window].Key);
        Assert.Equal(ulong.MaxValue, TaskbarList.Ranges[window].Value);
    }

    [Fact]
    public void VersionChecksFollowTheRunningVersion()
    {
        Version version = Environment.OSVersion.Version;
        Assert.Equal(version.Major > 5 || (version.Major == 5 && version.Minor >= 1), WindowsVersionChecks.IsXPOrLater());
        Assert.Equal(version.Major >= 6, WindowsVersionChecks.IsVistaOrLater());
        Assert.Equal(version.Major > 6 || (version.Major == 6 && version.Minor >= 1), WindowsVersionChecks.IsWindows7OrLater());
        Assert.Equal(version.Major > 6 || (version.Major == 6 && version.Minor >= 2), WindowsVersionChecks.IsWindows8OrLater());
    }

    [Fact]
    public void BitMathAlignsToPagesAndCountsTrailingZeros()
    {
        Assert.Equal(0x1000u, BitMath.AlignToPage(0x200));
        Assert.Equal(0x2000u, BitMath.AlignToPage(0x1001));
        Assert.Equal(0x1000u, BitMath.AlignToPage(0x1000));
        Assert.Equal(0u, BitMath.AlignToPage(0xFFFFF001));
        Assert.Equal(4u, BitMath.CountTrailingZeros32(0x10));
        Assert.Equal(14u, BitMath.CountTrailingZeros32(16384));
        Assert.Equal(32u, BitMath.CountTrailingZeros32(0));
        Assert.Equal(9UL, BitMath.CountTrailingZeros64(0x8000000200));
    }
}
