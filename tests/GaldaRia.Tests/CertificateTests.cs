/*
 * Installs the embedded root CA twice and checks that the machine's Root store holds exactly one
 * copy, then removes it. The test needs rights to write that store.
 */
using System.Security.Cryptography.X509Certificates;
using VPN_App;
using Xunit;

namespace GaldaRia.Tests
{
    public class CertificateTests
    {
        /// <summary>
        /// Matches by subject name, so copies are counted whatever their thumbprint.
        /// </summary>
        private static X509Certificate2Collection Installed(X509Store store)
        {
            return store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=Dordelin Root CA", false);
        }

        [Fact]
        public void InstallCAPutsTheRootCAInTheMachineStoreOnce()
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                try
                {
                    new Certificate().InstallCA("GaldaRia.Resources.DordelinRootCA.der");
                    new Certificate().InstallCA("GaldaRia.Resources.DordelinRootCA.der");

                    store.Open(OpenFlags.ReadOnly);
                    Assert.Single(Installed(store));
                }
                finally
                {
                    // The store is closed and reopened for writing because it was opened
                    // read-only, or not at all if an install threw. Removing here keeps the CA out
                    // of the machine whether the test passes or fails.
                    store.Close();
                    store.Open(OpenFlags.ReadWrite);
                    store.RemoveRange(Installed(store));
                }
            }
        }
    }
}
