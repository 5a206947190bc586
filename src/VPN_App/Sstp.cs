/*
 * Works on RAS phone-book files through DotRas. The constructor looks up the machine's SSTP VPN
 * device once. AddEntry creates SSTP-only VPN entries bound to that device, and DeleteEntries
 * removes entries by name. Each method opens the given phone book afresh and releases it before
 * returning.
 */
using DotRas;
using Serilog;
using System.Collections.Generic;

namespace VPN_App
{
    public class Sstp
    {
        private readonly RasDevice device;

        // Check SSTP: find the machine's SSTP VPN device.
        public Sstp()
        {
            // Matches any VPN device whose name contains "(SSTP)", such as "WAN Miniport (SSTP)".
            // A null result is only logged, so construction still succeeds and AddEntry passes the
            // null device on.
            device = RasDevice.GetDeviceByName("(SSTP)", RasDeviceType.Vpn);
            if (device == null)
            {
                Log.Error("No SSTP VPN device found on this computer.");
            }
            else
            {
                Log.Debug($"SSTP device: {device.Name}");
            }
        }

        public void DeleteEntries(string phoneBookPath, List<string> entryNames)
        {
            using (RasPhoneBook phoneBook = new RasPhoneBook())
            {
                phoneBook.Open(phoneBookPath);
                foreach (string entryName in entryNames)
                {
                    // Names that are not in the phone book are skipped without error, and only
                    // actual removals are logged.
                    if (phoneBook.Entries.Remove(entryName))
                    {
                        Log.Information($"Phonebook entry {entryName} deleted");
                    }
                }
            }
        }

        public void AddEntry(string phoneBookPath, string entryName, string serverAddress)
        {
            using (RasPhoneBook phoneBook = new RasPhoneBook())
            {
                phoneBook.Open(phoneBookPath);
                // An entry that already exists is left as it is, even when serverAddress differs
                // from the stored address.
                if (phoneBook.Entries.Contains(entryName))
                {
                    Log.Debug($"Phonebook entry {entryName} exists");
                    return;
                }
                phoneBook.Entries.Add(RasEntry.CreateVpnEntry(entryName, serverAddress, RasVpnStrategy.SstpOnly, device));
                Log.Information($"Phonebook entry {entryName} added: {serverAddress}");
            }
        }
    }
}
