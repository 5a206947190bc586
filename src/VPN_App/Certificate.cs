/*
 * Loads a certificate from the executing assembly's manifest resources and adds it to the
 * LocalMachine Root store at most once. It matches by thumbprint and logs whether the certificate
 * was already present or newly added.
 */
using Serilog;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace VPN_App
{
    public class Certificate
    {
        /// <summary>
        /// Install the CA embedded as resourceName into the local machine's trusted root store, unless it is there already.
        /// </summary>
        public void InstallCA(string resourceName)
        {
            X509Certificate2 ca;
            // GetManifestResourceStream gives null for a resource name the assembly lacks, so a
            // wrong name fails at CopyTo.
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var memory = new MemoryStream())
            {
                resource.CopyTo(memory);
                ca = new X509Certificate2(memory.ToArray());
            }

            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                // Opening the machine's Root store for writing needs rights to change that store,
                // otherwise Open throws.
                store.Open(OpenFlags.ReadWrite);
                // Matching by thumbprint makes a repeated call a no-op. Two calls with the same
                // resource leave one copy.
                if (store.Certificates.Find(X509FindType.FindByThumbprint, ca.Thumbprint, false).Count > 0)
                {
                    Log.Debug($"{ca.Subject} is already installed");
                }
                else
                {
                    store.Add(ca);
                    Log.Information($"{ca.Subject} installed");
                }
            }
        }
    }
}
