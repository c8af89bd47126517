/*
 * Wraps a physical-monitor handle so the runtime destroys it through
 * Win32Methods.DestroyPhysicalMonitor on dispose or finalization; a value of -1 counts as invalid.
 */
using Microsoft.Win32.SafeHandles;
using System;


namespace ValleTo
{
    public class SafePhysicalMonitorHandle : SafeHandleMinusOneIsInvalid
    {
        /// <summary>
        /// Passing true marks the handle as owned, so ReleaseHandle runs.
        /// </summary>
        private SafePhysicalMonitorHandle()
            : base(true)
        {
        }

        // Constructor
        public SafePhysicalMonitorHandle(IntPtr handle)
            : this()
        {
            SetHandle(handle);
        }

        [System.Runtime.ConstrainedExecution.ReliabilityContract(
         System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState,
         System.Runtime.ConstrainedExecution.Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            return Win32Methods.DestroyPhysicalMonitor(handle);
        }
    }
}
