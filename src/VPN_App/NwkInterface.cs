using System.Linq;
using System.Net.NetworkInformation;

namespace VPN_App
{
    public class NwkInterface
    {
        /// <summary>
        /// The interface named name (Windows names a RAS connection's interface after its entry), else null.
        /// </summary>
        public NetworkInterface FindNetworkInterfaceByIfName(string name)
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(nic => nic.Name == name);
        }
    }
}
