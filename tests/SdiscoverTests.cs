/*
 * Runs sdiscover.exe the way a user does, in a copy of the output folder, and checks the files it
 * leaves. These are the merged address list and history, the printers found in given ranges and in
 * the local subnet, and the result of each SNMP community. The last tests use SNMPPacket directly,
 * for the bytes of a get request and the values read from hand-built replies.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using sdiscover;
using Xunit;

namespace Tests
{
    public class SdiscoverTests
    {
        /// <summary>
        /// The returned output includes stderr, because Folder.Sh redirects it into stdout.
        /// </summary>
        static string Sdiscover(Folder folder) { return folder.Sh("mono sdiscover.exe"); }

        static void SetSetting(Folder folder, string name, string value)
        {
            string config = folder.Read("sdiscover.exe.config");
            // A setting is filled only while it is still an empty <value /> element; a setting
            // that already has a value no longer matches the pattern and is left as it is.
            config = Regex.Replace(config, "(name=\"" + name + "\" serializeAs=\"String\">\\s*)<value />", "${1}<value>" + value + "</value>");
            File.WriteAllText(folder.Path("sdiscover.exe.config"), config);
        }

        [Fact]
        public void MergeKeepsEachValidAddressOnce()
        {
            var folder = new Folder();
            // This range starts above its end and adds no 127 address to the list, so only the
            // files below feed the merge.
            folder.Write("iprange.txt", "127.0.0.9,127.0.0.1");
            folder.Write("simsresult.txt", "x,10.1.1.5,foo", "y,10.1.1.6,bar", "z,not-an-ip,baz");
            folder.Write("iphistory.txt", "10.1.1.5", "10.1.1.7");
            folder.Write("static.txt", "10.1.1.8,static printer", "10.1.1.5", "printer room");
            Sdiscover(folder);
            Assert.Equal(new[] { "10.1.1.5", "10.1.1.6", "10.1.1.7", "10.1.1.8,static printer" }, File.ReadAllLines(folder.Path("iplst.txt")));
            Assert.Equal(new[] { "10.1.1.5", "10.1.1.6", "10.1.1.5", "10.1.1.7" }, File.ReadAllLines(folder.Path("iphistory.txt")));
            Assert.Contains("[Discover]", folder.Read("sims.ini"));
            Assert.Contains("Last Discover=", folder.Read("sims.ini"));
        }

        [Fact]
        public void ScanFindsThePrinterAndStopsAtTheRangeEnd()
        {
            var folder = new Folder();
            // The second range runs from .253 of one subnet into the next.
            folder.Write("iprange.txt", "127.0.0.2,127.0.0.4", "127.0.0.253,127.0.1.1");
            string output;
            using (new Printer(folder, "127.0.0.2"))
            {
                output = Sdiscover(folder);
            }
            Assert.Equal("127.0.0.2,Some Printer- rev 2,12345" + Environment.NewLine, folder.Read("discoverip.txt"));
            Assert.Contains("127.0.0.4 starting.", output);
            // Both ends of a range are scanned and nothing beyond them, also when a range crosses
            // into the next /24, as with .254 through 127.0.1.1.
            Assert.DoesNotContain("127.0.0.5", output);
            Assert.Contains("127.0.0.254 starting.", output);
            Assert.Contains("127.0.1.1 starting.", output);
            Assert.DoesNotContain("127.0.1.2", output);
            Assert.Equal(new[] { "127.0.0.2" }, File.ReadAllLines(folder.Path("iplst.txt")));
        }

        [Fact]
        public void CommunityComesFromSimsIniThenTheConfig()
        {
            var folder = new Folder();
            folder.Write("iprange.txt", "127.0.0.7,127.0.0.7");
            using (new Printer(folder, "127.0.0.7", "private7"))
            {
                Sdiscover(folder);
                // The printer answers only private7, so the default community finds nothing.
                Assert.Equal("", folder.Read("discoverip.txt"));

                folder.Write("sims.ini", "[SNMP]", "community=private7");
                Sdiscover(folder);
                Assert.StartsWith("127.0.0.7,", folder.Read("discoverip.txt"));

                folder.Write("sims.ini", "[SNMP]", "community=wrong7");
                // CommunityName is filled in the config while sims.ini names a community the
                // printer refuses.
                SetSetting(folder, "CommunityName", "private7");
                Sdiscover(folder);
                Assert.StartsWith("127.0.0.7,", folder.Read("discoverip.txt"));
            }
        }

        /// <summary>
        /// With no iprange.txt sdiscover scans the /24 of each host address, so it runs only in a
        /// new network namespace whose one address is 127.0.0.1.
        /// </summary>
        [Fact]
        public void WithoutIprangeTheLocalSubnetIsScanned()
        {
            var folder = new Folder();
            SetSetting(folder, "WaitTime", "20");
            folder.Write("scan.sh",
                "ip link set lo up || exit 1",
                "MIBS= snmpd -f -Lf snmpd.log -C -c '" + Path.Combine(Folder.Out, "..", "stubs", "snmpd.conf") + "' -p snmpd.pid udp:127.0.0.5:161 &",
                "while [ ! -f snmpd.pid ]; do sleep 0.1; done",
                "mono sdiscover.exe",
                "kill $(cat snmpd.pid)");
            // unshare -n gives the script a new network namespace whose loopback starts down. The
            // script waits for snmpd's pid file before scanning and kills snmpd at the end.
            folder.Sh("unshare -n sh scan.sh");
            Assert.Equal("127.0.0.5,Some Printer- rev 2,12345" + Environment.NewLine, folder.Read("discoverip.txt"));
        }

        /// <summary>
        /// Bytes must be separated by single spaces; a double space yields an empty token, which
        /// Convert.ToByte rejects.
        /// </summary>
        static byte[] Hex(string hex) { return hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray(); }

        [Fact]
        public void GetRequestBytes()
        {
            var packet = new SNMPPacket { PacketType = SnmpType.GetRequestPDU, Community = "public", ObjectID = "1.3.6.1.2.1.43.10.2.1.4.1.1" };
            // BitConverter.ToString gives dash-separated uppercase hex, so the whole encoded
            // packet is compared as one string.
            Assert.Equal("30-2A-02-01-00-04-06-70-75-62-6C-69-63-A0-1D-02-01-01-02-01-00-02-01-00-30-12-30-10-06-0C-2B-06-01-02-01-2B-0A-02-01-04-01-01-05-00",
                BitConverter.ToString(packet.GetBytes()));
        }

        /// <summary>
        /// A GetResponse for the page counter OID with the given error status and value bytes;
        /// the reader checks tags but not the sequence lengths.
        /// </summary>
        static SNMPPacket Reply(string error, string value)
        {
            // Only the error byte and the trailing value vary; the remaining bytes are fixed, with
            // zero sequence lengths.
            byte[] packet = Hex("30 00 02 01 00 04 06 70 75 62 6C 69 63 A2 00 02 01 01 02 01 " + error + " 02 01 00 30 00 30 00 06 0C 2B 06 01 02 01 2B 0A 02 01 04 01 01 " + value);
            return new SNMPPacket(ref packet);
        }

        [Theory]
        [InlineData("02 02 30 39", "12345")]
        [InlineData("41 01 07", "7")]
        [InlineData("04 05 48 65 6C 6C 6F", "Hello")]
        [InlineData("04 03 01 02 03", "01-02-03")]
        [InlineData("04 08 07 D2 0C 0E 0A 05 09 03", "2002-12-14 10:05:09.3")]
        [InlineData("43 01 FA", "00:00:02.5000000")]
        [InlineData("40 04 0A 00 00 01", "10.0.0.1")]
        [InlineData("06 03 2B 06 01", "1.3.6.1")]
        public void ReplyValues(string value, string expected)
        {
            // Each row pairs value bytes with the text read back: 02 02 30 39 holds 0x3039 =
            // 12345, and 43 01 FA gives 250 hundredths of a second, 2.5 s.
            SNMPPacket packet = Reply("00", value);
            Assert.Equal("1.3.6.1.2.1.43.10.2.1.4.1.1", packet.ObjectID);
            Assert.Equal(expected, Convert.ToString(packet.Value));
        }

        [Fact]
        public void ErrorReplyHasNoValue()
        {
            // With error status 2, the status is read as a long and no value is kept.
            SNMPPacket packet = Reply("02", "05 00");
            Assert.Equal(2L, packet.Error);
            Assert.Null(packet.Value);
        }
    }
}
