/*
 * ScanThisComputer copies the machine name, user name and operating-system version from
 * Environment into the three properties and logs them at debug level. Until that call, the
 * properties stay null.
 */
using Serilog;
using System;

namespace VPN_App
{
    public class About
    {
        public string ComputerName { get; private set; }

        public string UserName { get; private set; }

        public string OSVersion { get; private set; }

        // Scan the computer to populate the properties
        public void ScanThisComputer()
        {
            ComputerName = Environment.MachineName;
            UserName = Environment.UserName;
            OSVersion = Environment.OSVersion.ToString();

            Log.Debug($"Computer: {ComputerName}, User: {UserName}, OS: {OSVersion}");
        }
    }
}
