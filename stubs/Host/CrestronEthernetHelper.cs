/*
 * Stand-in for the controller host's network helper (Crestron.SimplSharp.CrestronEthernetHelper),
 * which no registry serves. It reads this machine's real adapters: adapter 0 is the first network
 * interface that is not a loopback and has a hardware address.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        /// <summary>The adapter's MAC in the colon form "aa:bb:cc:dd:ee:ff"; null when there is no such adapter.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            NetworkInterface found = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .Skip(adapter).FirstOrDefault();
            if (found == null) return null;
            return string.Join(":", found.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }
}
