// Small working replacement for the AutoUpdater.NET package, which NuGet does not serve here.
// Only what GaldaRia calls: it reads the update-info XML (item/version, item/url) and offers a newer version.
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static string HttpUserAgent;

        public static bool RunUpdateAsAdmin;

        /// <summary>
        /// Returns at once; checks the update-info XML at url in the background.
        /// </summary>
        public static void Start(string url)
        {
            Task.Run(() => CheckForUpdate(url));
        }

        private static void CheckForUpdate(string url)
        {
            var updateInfo = new XmlDocument();
            try
            {
                using (var client = new WebClient())
                {
                    if (HttpUserAgent != null)
                    {
                        client.Headers[HttpRequestHeader.UserAgent] = HttpUserAgent;
                    }
                    updateInfo.LoadXml(client.DownloadString(url));
                }
            }
            catch (WebException)
            {
                // No update server: the program goes on without a word.
                return;
            }

            Version version = new Version(updateInfo.SelectSingleNode("item/version").InnerText);
            string downloadUrl = updateInfo.SelectSingleNode("item/url").InnerText;
            Version installed = Assembly.GetEntryAssembly().GetName().Version;
            if (version <= installed)
            {
                return;
            }

            string message = $"Version {version} is available. You are using version {installed}. Do you want to update now?";
            if (MessageBox.Show(message, "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                Process.Start(new ProcessStartInfo(downloadUrl)
                {
                    UseShellExecute = true,
                    Verb = RunUpdateAsAdmin ? "runas" : ""
                });
            }
        }
    }
}
