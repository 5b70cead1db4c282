/*
 * Takes an RFC from a file URL through to a .mib file and then to OID names. The fake RFC is
 * downloaded, its module is cut out of the page layout, and the folder is loaded into a MIB, whose
 * lookups and saved cache are then checked. The steps share one test because each uses the files
 * the previous step left.
 */
using System;
using System.IO;
using sdiscover;
using Xunit;

namespace Tests
{
    public class MibTests
    {
        /// <summary>
        /// A two-page RFC text whose module, indented by three spaces, runs across the page break,
        /// after prose that uses the word DEFINITIONS.
        /// </summary>
        static readonly string Rfc = string.Join("\n",
            "Network Working Group",
            "",
            "   The DEFINITIONS in this memo use the ASN.1 subset of the SMI. The module below holds",
            "   the first arcs of the registration tree, from the internet arc down to the system group.",
            "",
            "   BASE-MIB DEFINITIONS ::= BEGIN",
            "",
            "   internet    OBJECT IDENTIFIER ::= { iso(1) org(3) dod(6) 1 }",
            "   mgmt        OBJECT IDENTIFIER ::= { internet 2 }",
            "",
            "Tester                        Informational                    [Page 1]",
            "\f",
            "RFC 9990                      Base MIB                    December 2026",
            "",
            "   mib-2       OBJECT IDENTIFIER ::= { mgmt 1 }",
            "   system      OBJECT IDENTIFIER ::= { mib-2 1 }",
            "",
            "   END",
            "");

        [Fact]
        public void RfcModulesBecomeMibFilesThatNameOids()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mib-" + Guid.NewGuid().ToString("N"));
            string served = Path.Combine(dir, "served"), rfcs = Path.Combine(dir, "rfc"), mibs = Path.Combine(dir, "mib");
            Directory.CreateDirectory(served);
            Directory.CreateDirectory(rfcs);
            Directory.CreateDirectory(mibs);
            File.WriteAllText(Path.Combine(served, "rfc9990.txt"), Rfc);
            // {n} is replaced by the RFC number, so 9990 fetches served/rfc9990.txt; the expected
            // .mib name joins that number and the module name.
            string url = "file://" + served + "/rfc{n}.txt";
            string mibFile = Path.Combine(mibs, "RFC9990_BASE-MIB.mib");

            var errors = new StringWriter();
            TextWriter stderr = Console.Error;
            // Download errors go to Console.Error, so it is swapped for a StringWriter and
            // restored in finally even if the call throws.
            Console.SetError(errors);
            try
            {
                // 9989 has no served file, so its download fails, and 9990 must still be processed
                // after it.
                new Rfc2Mib().DownloadAndExtract(rfcs, mibs, url, 9989, 9990, false);
            }
            finally
            {
                Console.SetError(stderr);
            }
            Assert.Contains("Error downloading RFC9989", errors.ToString());
            Assert.True(File.Exists(Path.Combine(rfcs, "rfc9990.txt")));
            string mib = File.ReadAllText(mibFile);
            Assert.StartsWith("-- Source: " + url.Replace("{n}", "9990") + "\n-- Date extracted: ", mib);
            // The module header follows a blank line and module lines lose their three-space
            // indent, while the page footer and next page header are cut from the middle.
            Assert.Contains("\n\nBASE-MIB DEFINITIONS ::= BEGIN\n", mib);
            Assert.Contains("\nsystem      OBJECT IDENTIFIER ::= { mib-2 1 }\n", mib);
            Assert.DoesNotContain("[Page 1]", mib);
            Assert.DoesNotContain("December 2026", mib);

            File.Delete(Path.Combine(served, "rfc9990.txt"));
            File.Delete(mibFile);
            // With the served file gone and the last argument true, the .mib is rebuilt from the
            // rfc9990.txt saved by the first call, and its source line names that file.
            new Rfc2Mib().DownloadAndExtract(rfcs, mibs, url, 9990, 9990, true);
            Assert.StartsWith("-- Source: rfc9990.txt\n", File.ReadAllText(mibFile));

            var names = new MIB();
            Assert.True(names.Load(mibs));
            // Known arcs are named and the rest stay numeric: the trailing 5 after system, and 9.7
            // after internet.
            Assert.Equal("iso.org.dod.internet.mgmt.mib-2.system.5", names.Oid2Name("1.3.6.1.2.1.1.5"));
            Assert.Equal("iso.org.dod.internet.9.7", names.Oid2Name("1.3.6.1.9.7"));
            Assert.False(names.Load(mibs));

            string cache = Path.Combine(dir, "mib.cache");
            // A fresh MIB filled only from the cache must name the OID as the loaded one did.
            names.SaveMibCache(cache);
            var cached = new MIB();
            cached.LoadMibCache(cache);
            Assert.Equal("iso.org.dod.internet.mgmt.mib-2.system.5", cached.Oid2Name("1.3.6.1.2.1.1.5"));
        }
    }
}
