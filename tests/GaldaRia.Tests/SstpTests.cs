/*
 * Exercises Sstp against a phone book in a fresh temporary folder for each test instance. xUnit
 * creates an instance per test and calls Dispose afterwards, which deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DotRas;
using VPN_App;
using Xunit;

namespace GaldaRia.Tests
{
    public class SstpTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary>
        /// The Pbk subfolder does not exist beforehand; the first write creates it.
        /// </summary>
        private string PhoneBook => Path.Combine(folder, "Pbk", "rasphone.pbk");

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        // As Window_Initialized reads the phone book.
        private string[] Entries()
        {
            using (var phoneBook = new RasPhoneBook())
            {
                phoneBook.Open(PhoneBook);
                // Sorting by name keeps the assertions independent of the order in which entries
                // sit in the file.
                return phoneBook.Entries.OrderBy(p => p.Name).Select(p => p.Name + " " + p.PhoneNumber).ToArray();
            }
        }

        [Fact]
        public void AddedEntriesAreReadBackOnceEach()
        {
            var sstp = new Sstp();
            sstp.AddEntry(PhoneBook, "LT SAMBO-Korea", "gvpn.example");
            sstp.AddEntry(PhoneBook, "LT SAMBO-Singapore", "vpn-sg.example");
            // Repeating a name with another address must leave the first address in place, so the
            // expected list shows gvpn.example once.
            sstp.AddEntry(PhoneBook, "LT SAMBO-Korea", "other.example");

            Assert.Equal(new[] { "LT SAMBO-Korea gvpn.example", "LT SAMBO-Singapore vpn-sg.example" }, Entries());
        }

        [Fact]
        public void DeleteEntriesRemovesOnlyTheNamedOnes()
        {
            var sstp = new Sstp();
            sstp.AddEntry(PhoneBook, "LT삼보-본사", "old.example");
            sstp.AddEntry(PhoneBook, "LT SAMBO-HongKong", "vpn-hk.example");
            sstp.AddEntry(PhoneBook, "MideMex-Korea", "old2.example");

            // The list mixes two names that exist with one that was never added, which
            // DeleteEntries must skip without failing.
            sstp.DeleteEntries(PhoneBook, new List<string> { "LT삼보-본사", "LT삼보-홍콩", "MideMex-Korea" });

            Assert.Equal(new[] { "LT SAMBO-HongKong vpn-hk.example" }, Entries());
        }
    }
}
