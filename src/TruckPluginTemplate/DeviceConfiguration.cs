/*
 * Holds one device's XT server address and zero-based remote index, prints them, and makes
 * separate copies.
 */
using System;
using System.Net;

namespace TruckPluginTemplate
{
    public class DeviceConfiguration : ICloneable
    {

        public IPAddress xtServerIPAddress { get; set; }
        public int remoteLsmIndex { get; set; }


        public DeviceConfiguration()
        {
            // IPAddress.None marks an unset address, which ToString prints as "None".
            xtServerIPAddress = IPAddress.None;
            remoteLsmIndex = 0;
        }


        public override string ToString()
        {
            // The index prints one-based: 0 shows as "Remote #1".
            return "XT IP address: "
                + (xtServerIPAddress.Equals(IPAddress.None) ? "None" : xtServerIPAddress.ToString())
                + " - Remote #" + (remoteLsmIndex + 1);
        }

        public object Clone()
        {
            // The address is rebuilt from its bytes, so the copy has its own IPAddress object.
            return new DeviceConfiguration
            {
                xtServerIPAddress = new IPAddress(xtServerIPAddress.GetAddressBytes()),
                remoteLsmIndex = remoteLsmIndex
            };
        }
    }
}
