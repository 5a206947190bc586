/*
 * Takes the first interface the machine reports and checks that looking it up by name returns the
 * same Id, and that an unknown name gives null. The test needs at least one network interface.
 */
using System.Net.NetworkInformation;
using VPN_App;
using Xunit;

namespace GaldaRia.Tests
{
    public class NwkInterfaceTests
    {
        [Fact]
        public void FindsAnInterfaceByItsNameElseNull()
        {
            var nwkInterface = new NwkInterface();
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()[0];

            Assert.Equal(nic.Id, nwkInterface.FindNetworkInterfaceByIfName(nic.Name).Id);
            Assert.Null(nwkInterface.FindNetworkInterfaceByIfName("no such interface"));
        }
    }
}
