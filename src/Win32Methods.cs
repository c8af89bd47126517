/*
 * Declares the native calls that reach monitors over DDC/CI. EnumDisplayMonitors hands each
 * display's HMONITOR to a callback, the dxva2 pair turns that HMONITOR into physical monitor
 * handles, and the VCP pair reads and sets feature values through those handles.
 */
using System;
using System.Runtime.InteropServices;

namespace ValleTo
{
    /// <summary>
    /// The user32 and dxva2 calls that find the physical monitors and talk DDC/CI to them.
    /// </summary>
    public static class Win32Methods
    {
        /// <summary>
        /// Sequential Unicode layout matching the native struct, so an array of these can be filled
        /// in place; the description is a fixed 128-character inline buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PHYSICAL_MONITOR
        {
            public IntPtr hPhysicalMonitor;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szPhysicalMonitorDescription;
        }

        /// <summary>
        /// Returning true keeps the enumeration going; false stops it after the current display.
        /// </summary>
        public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, IntPtr lprcMonitor, IntPtr dwData);

        [DllImport("user32.dll")]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("dxva2.dll", SetLastError = true)]
        public static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, out uint pdwNumberOfPhysicalMonitors);

        [DllImport("dxva2.dll", SetLastError = true)]
        public static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint dwPhysicalMonitorArraySize,
            [Out] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

        [DllImport("dxva2.dll", SetLastError = true)]
        public static extern bool DestroyPhysicalMonitor(IntPtr hMonitor);

        [DllImport("dxva2.dll", SetLastError = true)]
        public static extern bool SetVCPFeature(SafePhysicalMonitorHandle hMonitor, byte bVCPCode, uint dwNewValue);

        /// <summary>
        /// pvct may be IntPtr.Zero when the code type is not needed.
        /// </summary>
        [DllImport("dxva2.dll", SetLastError = true)]
        public static extern bool GetVCPFeatureAndVCPFeatureReply(SafePhysicalMonitorHandle hMonitor, byte bVCPCode,
            IntPtr pvct, out uint pdwCurrentValue, out uint pdwMaximumValue);
    }
}
