using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValleTo
{
    /// <summary>
    /// A connected monitor as it answers over DDC/CI.
    /// </summary>
    public class Monitor
    {
        private static List<SafePhysicalMonitorHandle> handles = new List<SafePhysicalMonitorHandle>();

        public string Name { get; private set; }
        public string PanelName { get; private set; }
        public string FirmwareVer { get; private set; }
        public string InputSource { get; private set; }
        public string PDVersion { get; private set; }

        public static bool IsZallaRoMonitor()
        {
            EnumMonitors();
            return handles.Any(h => ReadVcp(h, Config.VcpModelName) != null);
        }

        /// <summary>
        /// Collects the physical monitors of every display; the ones of an earlier call are
        /// released.
        /// </summary>
        public static void EnumMonitors()
        {
            handles.ForEach(h => h.Dispose());
            handles = new List<SafePhysicalMonitorHandle>();

            Win32Methods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (hMonitor, hdc, rect, data) =>
            {
                if (Win32Methods.GetNumberOfPhysicalMonitorsFromHMONITOR(hMonitor, out uint count) && count > 0)
                {
                    var physical = new Win32Methods.PHYSICAL_MONITOR[count];
                    if (Win32Methods.GetPhysicalMonitorsFromHMONITOR(hMonitor, count, physical))
                    {
                        handles.AddRange(physical.Select(p => new SafePhysicalMonitorHandle(p.hPhysicalMonitor)));
                    }
                }
                return true;
            }, IntPtr.Zero);
        }

        /// <summary>
        /// One Monitor for each collected monitor that answers the model-name code; with
        /// Config.Ft_DbgFakeDevice, one made of the debug values, and no hardware is touched.
        /// </summary>
        public static List<Monitor> GetMonitorsAndFeatures()
        {
            if (Config.Ft_DbgFakeDevice)
            {
                return new List<Monitor>
                {
                    new Monitor
                    {
                        Name = Config.DbgModel,
                        PanelName = Config.DbgPanel,
                        FirmwareVer = Config.DbgFWVersion,
                        PDVersion = Config.DbgPDVersion
                    }
                };
            }

            return handles
                .Where(h => ReadVcp(h, Config.VcpModelName) != null)
                .Select(h => new Monitor
                {
                    Name = ReadName(h, Config.VcpModelName, Config.ModelNameLength),
                    PanelName = ReadName(h, Config.VcpPanelName, Config.PanelNameLength),
                    FirmwareVer = ReadVcp(h, Config.VcpFWVersion)?.ToString() ?? string.Empty,
                    InputSource = ReadVcp(h, Config.VcpInputSource)?.ToString() ?? string.Empty,
                    PDVersion = string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// The current value of a VCP code, or null when the monitor does not answer.
        /// </summary>
        private static uint? ReadVcp(SafePhysicalMonitorHandle handle, int code)
        {
            return Win32Methods.GetVCPFeatureAndVCPFeatureReply(handle, (byte)code, IntPtr.Zero, out uint current, out _)
                ? current
                : null;
        }

        /// <summary>
        /// Selects character i with SetVCPFeature and reads it back as the current value, up to
        /// the first zero or maxLength characters.
        /// </summary>
        private static string ReadName(SafePhysicalMonitorHandle handle, int code, int maxLength)
        {
            var name = new StringBuilder();
            for (uint i = 0; i < maxLength; i++)
            {
                if (!Win32Methods.SetVCPFeature(handle, (byte)code, i))
                {
                    break;
                }
                uint? c = ReadVcp(handle, code);
                if (c == null || c == 0)
                {
                    break;
                }
                name.Append((char)c);
            }
            return name.ToString().Trim(' ');
        }
    }
}
