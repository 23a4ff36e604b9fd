using System;
using System.Collections.Generic;
using System.Management;

namespace BatteryCharger.DeviceCommand
{
    public class PnPEntityInfo
    {
        /// <summary>
        /// The entity's name; for the tester in its standard mode it ends in its port, e.g. "(COM3)".
        /// </summary>
        public string Name;
    }

    /// <summary>
    /// Finds plugged-in USB devices through WMI's Win32_PnPEntity, as Command.isDeviceAvailable
    /// finds the tester.
    /// </summary>
    public class EZUSB
    {
        /// <summary>
        /// The devices whose device id names the vendor and the product id, four hex digits each,
        /// or null while none is plugged in.
        /// </summary>
        public static PnPEntityInfo[] WhoUsbDevice(UInt16 vid, UInt16 pid)
        {
            List<PnPEntityInfo> lstDevice = new List<PnPEntityInfo>();
            ManagementObjectSearcher results = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
            foreach (ManagementObject mo in results.Get())
            {
                if (mo["DeviceID"] != null && mo["Name"] != null)
                {
                    string sDeviceID = mo["DeviceID"].ToString().ToUpper();
                    if (sDeviceID.Contains(vid.ToString("X4")) && sDeviceID.Contains(pid.ToString("X4")))
                    {
                        lstDevice.Add(new PnPEntityInfo() { Name = mo["Name"].ToString() });
                    }
                }
            }
            return lstDevice.Count == 0 ? null : lstDevice.ToArray();
        }
    }
}
