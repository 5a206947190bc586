// Plain stand-in for the Windows Remote Access Service that DotRas wraps (a host these machines lack):
// the phone book and the VPN devices, with only the members GaldaRia calls.
// The phone book is an INI-style text file, a [section] per entry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DotRas
{
    public enum RasPhoneBookType
    {
        AllUsers
    }

    public enum RasDeviceType
    {
        Vpn
    }

    public enum RasVpnStrategy
    {
        SstpOnly
    }

    public sealed class RasDevice
    {
        /// <summary>
        /// A fixed list of four devices in this stub, whereas DotRas asks Windows for the devices
        /// actually installed.
        /// </summary>
        private static readonly RasDevice[] devices =
        {
            new RasDevice("WAN Miniport (SSTP)"),
            new RasDevice("WAN Miniport (IKEv2)"),
            new RasDevice("WAN Miniport (L2TP)"),
            new RasDevice("WAN Miniport (PPTP)"),
        };

        private RasDevice(string name)
        {
            Name = name;
            DeviceType = RasDeviceType.Vpn;
        }

        public string Name { get; }

        public RasDeviceType DeviceType { get; }

        /// <summary>
        /// The first device of that type whose name contains the given part, else null.
        /// </summary>
        public static RasDevice GetDeviceByName(string name, RasDeviceType deviceType)
        {
            return devices.FirstOrDefault(device => device.DeviceType == deviceType && device.Name.Contains(name));
        }
    }

    public sealed class RasEntry
    {
        public string Name { get; private set; }

        public string PhoneNumber { get; private set; }

        internal string VpnStrategy { get; private set; }

        internal string DeviceName { get; private set; }

        public static RasEntry CreateVpnEntry(string name, string phoneNumber, RasVpnStrategy strategy, RasDevice device)
        {
            return new RasEntry { Name = name, PhoneNumber = phoneNumber, VpnStrategy = strategy.ToString(), DeviceName = device?.Name };
        }

        internal static List<RasEntry> Read(string path)
        {
            var entries = new List<RasEntry>();
            if (!File.Exists(path))
            {
                return entries;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    entries.Add(new RasEntry { Name = line.Substring(1, line.Length - 2) });
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0 || entries.Count == 0)
                {
                    continue;
                }
                string value = line.Substring(equals + 1);
                switch (line.Substring(0, equals))
                {
                    case "PhoneNumber": entries.Last().PhoneNumber = value; break;
                    case "VpnStrategy": entries.Last().VpnStrategy = value; break;
                    case "Device": entries.Last().DeviceName = value; break;
                }
            }
            return entries;
        }

        internal static void Write(string path, IEnumerable<RasEntry> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Rewrites the whole file with only these three keys per entry. A phone book written
            // by Windows holds many more settings, which this stub does not keep.
            File.WriteAllLines(path, entries.SelectMany(entry => new[]
            {
                $"[{entry.Name}]",
                $"PhoneNumber={entry.PhoneNumber}",
                $"VpnStrategy={entry.VpnStrategy}",
                $"Device={entry.DeviceName}",
                ""
            }));
        }
    }

    /// <summary>
    /// The entries of an open phone book; Add and Remove write the file at once.
    /// </summary>
    public sealed class RasEntryCollection : IEnumerable<RasEntry>
    {
        private readonly string path;
        private readonly List<RasEntry> entries;

        internal RasEntryCollection(string path)
        {
            this.path = path;
            entries = RasEntry.Read(path);
        }

        public bool Contains(string name)
        {
            return entries.Any(entry => entry.Name == name);
        }

        public void Add(RasEntry entry)
        {
            entries.Add(entry);
            RasEntry.Write(path, entries);
        }

        public bool Remove(string name)
        {
            if (entries.RemoveAll(entry => entry.Name == name) == 0)
            {
                return false;
            }
            RasEntry.Write(path, entries);
            return true;
        }

        public IEnumerator<RasEntry> GetEnumerator()
        {
            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class RasPhoneBook : IDisposable
    {
        public RasEntryCollection Entries { get; private set; }

        /// <summary>
        /// The all-users phone book: rasphone.pbk under CommonApplicationData, Microsoft\Network\Connections\Pbk.
        /// </summary>
        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonData, "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        }

        public void Open(string phoneBookPath)
        {
            Entries = new RasEntryCollection(phoneBookPath);
        }

        public void Dispose()
        {
            Entries = null;
        }
    }
}
