/*
 * Hosts solsaZa.exe under mono-service in a copied output folder and checks, through its log and
 * files, how it behaves. This covers installing staged files, when it starts sdiscover or
 * startsims, pause, continue and stop signals, moving a full log aside, and the source of its
 * event log entries. Most tests start a Service, wait for text in a file and let Dispose stop the
 * host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service run as here it is hosted: under mono-service in a copy of the output folder,
    /// beside the stand-ins for the programs it starts. iprange.txt keeps sdiscover on loopback.
    /// </summary>
    public class ServiceTests
    {
        class Service : IDisposable
        {
            readonly Folder folder;
            readonly Process host;

            public Service(Folder folder, string fakeTime = null)
            {
                this.folder = folder;
                // The -l: lock file is later read as the host's pid, for /proc and for kill.
                string command = "mono-service --no-daemon -d:" + folder.Dir + " -l:" + folder.Path("lock") + " solsaZa.exe";
                // faketime starts the host's clock at the given moment, so behaviour that depends
                // on the hour can be tested.
                var info = fakeTime == null ? new ProcessStartInfo("sh", "-c '" + command + "'") : new ProcessStartInfo("faketime", "-f '@" + fakeTime + "' " + command);
                info.UseShellExecute = false;
                host = Process.Start(info);
                if (!folder.WaitFor("solsaZa.log", "Timer Tick"))
                {
                    // A service that never ticks is stopped here, as no using block will.
                    Dispose();
                    Assert.Fail("no Timer Tick in solsaZa.log");
                }
                // mono-service catches USR1, USR2 and TERM only once OnStart has returned, and a
                // signal sent before that ends it; SigCgt shows when USR1 (bit 9) is caught.
                string status = "/proc/" + folder.Read("lock").Trim() + "/status";
                // Polls every 100 ms for up to 30 s, and stops early once the /proc entry is gone
                // because the host ended.
                for (int i = 0; i < 300 && File.Exists(status) && !CatchesUsr1(status); i++) System.Threading.Thread.Sleep(100);
            }

            static bool CatchesUsr1(string status)
            {
                string caught = File.ReadAllLines(status).First(line => line.StartsWith("SigCgt:")).Substring(7).Trim();
                // Signal n is bit n-1 of the mask, so USR1, signal 10 on Linux, is tested with
                // 0x200.
                return (Convert.ToUInt64(caught, 16) & 0x200) != 0;
            }

            public void Signal(string name) { folder.Sh("kill -" + name + " $(cat lock)"); }

            public void Dispose()
            {
                // TERM is sent only to a running host; the 10 s wait then bounds the test even if
                // the host ignores the signal.
                if (!host.HasExited) Signal("TERM");
                host.WaitForExit(10000);
            }
        }

        static Folder ServiceFolder(params string[] simsIni)
        {
            var folder = new Folder();
            folder.Write("iprange.txt", "127.0.0.9,127.0.0.1");
            folder.Write("sims.ini", simsIni);
            return folder;
        }

        static string HalfHourAgo()
        {
            // en-US gives LastRun a fixed text format; thirty minutes back counts as a recent run
            // in these tests.
            return DateTime.Now.AddMinutes(-30).ToString(new System.Globalization.CultureInfo("en-US"));
        }

        [Fact]
        public void InstallsStagedFilesAndSkipsARecentRun()
        {
            var folder = ServiceFolder("[Update]", "GUID=abc", "LastRun=" + HalfHourAgo());
            folder.Write("note.txt", "old");
            // After start, note.txt holds the staged text and note.txt.new1 is gone.
            folder.Write("note.txt.new1", "new");
            using (new Service(folder))
            {
                Assert.True(folder.WaitFor("solsaZa.log", "Process ran recently"));
            }
            Assert.Equal("new", folder.Read("note.txt").Trim());
            Assert.False(File.Exists(folder.Path("note.txt.new1")));
            // With a recent run, neither startsims.cmd.txt nor a Discover entry appears.
            Assert.False(File.Exists(folder.Path("startsims.cmd.txt")));
            Assert.DoesNotContain("Discover", folder.Read("sims.ini"));
        }

        [Fact]
        public void EmptyGuidStartsSdiscover()
        {
            // With no GUID key, the sdiscover run shows through the Last Discover entry it writes.
            var folder = ServiceFolder("[Update]", "LastRun=" + HalfHourAgo());
            using (new Service(folder))
            {
                Assert.True(folder.WaitFor("sims.ini", "Last Discover="));
            }
        }

        [Fact]
        public void BusinessHoursStartStartsims()
        {
            var folder = ServiceFolder("[Update]", "GUID=abc", "Error=none");
            // With no LastRun and the clock at 10:00, startsims is started, and the log reports
            // the Error value from [Update].
            using (new Service(folder, "2026-12-14 10:00:00"))
            {
                Assert.True(folder.WaitFor("startsims.cmd.txt", "startsims.cmd 2026-12-14 10:00"));
            }
            Assert.Contains("Start process", folder.Read("solsaZa.log"));
            Assert.Contains("Update Error - none", folder.Read("solsaZa.log"));
        }

        [Fact]
        public void PauseContinueAndStopAreLogged()
        {
            var folder = ServiceFolder("[Update]", "GUID=abc", "LastRun=" + HalfHourAgo());
            using (var service = new Service(folder))
            {
                service.Signal("USR1");
                Assert.True(folder.WaitFor("solsaZa.log", "Service Paused"));
                service.Signal("USR2");
                Assert.True(folder.WaitFor("solsaZa.log", "Service Continued"));
            }
            Assert.Contains("Service Stopped", folder.Read("solsaZa.log"));
        }

        [Fact]
        public void FullLogMovesToBackup()
        {
            var folder = ServiceFolder("[Update]", "GUID=abc", "LastRun=" + HalfHourAgo());
            // WriteAllLines adds a line end, so backup.log must hold the 100001 characters plus
            // that line end.
            folder.Write("solsaZa.log", new string('x', 100001));
            using (new Service(folder))
            {
            }
            Assert.Equal(100001 + Environment.NewLine.Length, new FileInfo(folder.Path("backup.log")).Length);
            Assert.DoesNotContain("xxx", folder.Read("solsaZa.log"));
        }

        [Fact]
        public void WriteToEventLogUsesTheServiceName()
        {
            string logs = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));
            // Mono's local event log type writes entries as files under this folder, with one
            // subfolder per log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + logs);
            new _solsaZa.TimerService().WriteToEventLog(new[] { "hello event" });
            string entry = File.ReadAllText(Directory.GetFiles(Path.Combine(logs, "Application"))[0]);
            Assert.Contains("Source: PELREMEXMeterSerive", entry);
            Assert.Contains(": hello event", entry);
        }
    }
}
