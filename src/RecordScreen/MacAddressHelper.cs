using System.Linq;
using System.Net.NetworkInformation;

namespace RecordScreen
{
    public static class MacAddressHelper
    {
        /// <summary>
        /// The MAC address of the first working non-loopback network interface, or "" if none.
        /// </summary>
        public static string GetMacAddress()
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return nic?.GetPhysicalAddress().ToString() ?? "";
        }
    }
}
