using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A temporary copy of the build's output folder (both programs and the stand-ins), where a
    /// test runs the programs as a user does.
    /// </summary>
    public class Folder
    {
        public static readonly string Out = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "out"));
        public readonly string Dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sims-" + Guid.NewGuid().ToString("N"));

        public Folder()
        {
            Directory.CreateDirectory(Dir);
            foreach (string f in Directory.GetFiles(Out))
            {
                File.Copy(f, Path(System.IO.Path.GetFileName(f)));
            }
        }

        public string Path(string name) { return System.IO.Path.Combine(Dir, name); }

        public void Write(string name, params string[] lines) { File.WriteAllLines(Path(name), lines); }

        public string Read(string name) { return File.Exists(Path(name)) ? File.ReadAllText(Path(name)) : ""; }

        /// <summary>Runs a shell command in the folder and returns what it printed.</summary>
        public string Sh(string command)
        {
            var info = new ProcessStartInfo("/bin/sh", "-c '(" + command.Replace("'", "'\\''") + ") 2>&1'")
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true
            };
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>Waits up to 30 s for a file in the folder to contain text.</summary>
        public bool WaitFor(string name, string text)
        {
            for (int i = 0; i < 300 && !Read(name).Contains(text); i++) Thread.Sleep(100);
            return Read(name).Contains(text);
        }
    }

    /// <summary>
    /// The printer stand-in: the real snmpd on one loopback address, answering one community with
    /// the two OIDs of stubs/snmpd.conf. Stopped by its pid.
    /// </summary>
    public class Printer : IDisposable
    {
        readonly Process snmpd;

        public Printer(Folder folder, string address, string community = "public")
        {
            string conf = File.ReadAllText(Path.Combine(Folder.Out, "..", "stubs", "snmpd.conf")).Replace("rocommunity public", "rocommunity " + community);
            File.WriteAllText(folder.Path("snmpd.conf"), conf);
            var info = new ProcessStartInfo("snmpd", "-f -Lf snmpd.log -C -c snmpd.conf -p snmpd.pid udp:" + address + ":161")
            {
                WorkingDirectory = folder.Dir, UseShellExecute = false
            };
            info.EnvironmentVariables["MIBS"] = "";
            snmpd = Process.Start(info);
            // snmpd writes its pid file once it listens.
            for (int i = 0; i < 100 && !File.Exists(folder.Path("snmpd.pid")); i++) Thread.Sleep(50);
        }

        public void Dispose()
        {
            snmpd.Kill();
            snmpd.WaitForExit();
        }
    }
}
