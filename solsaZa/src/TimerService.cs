/*
 * A pausable Windows service runs a scheduled work pass on a System.Timers timer, with the period
 * taken from the Interval setting. Each pass stops the timer first and restarts it at the end only
 * while AutoReset is still set, so passes never overlap. A pass renames staged ".new1" files over
 * their targets. It then reads the Update section of sims.ini to decide whether to launch helper
 * programs from the service folder. All activity goes to a size-capped log file beside the
 * executable.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Timers;

namespace _solsaZa
{
    public class TimerService : ServiceBase
    {        
        private Timer timer;
        private String logfilepath;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Trimming and re-appending the separator leaves exactly one trailing separator, so file
        /// names can be concatenated directly.
        /// </summary>
        private String AppPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        /// <summary>
        /// Size in bytes beyond which the log is rotated to backup.log.
        /// </summary>
        private long logfilemaxsize = 100000;
        /// <summary>
        /// Fixed culture used both for log timestamps and for parsing LastRun, so results do not
        /// depend on the machine's regional settings.
        /// </summary>
        System.Globalization.CultureInfo nfo = new System.Globalization.CultureInfo("en-US");

        public TimerService()
        {
            InitializeComponent();
            this.logfilepath = AppPath + "solsaZa.log";

            double Interval = 120 * 60 * 1000; //process runs every 2 hours
            try
            {
                // The setting is read as minutes; blank keeps the two-hour default.
                if (Properties.Settings.Default.Interval.Trim() != "")
                {
                    Interval = Convert.ToInt32(Properties.Settings.Default.Interval.Trim());
                    // Values of 30 or less are raised to 30 minutes: "45" gives 45*60*1000 =
                    // 2,700,000 ms, while "10" and "30" both give 1,800,000 ms.
                    if (Interval > 30)
                    {
                        Interval = Interval * 60 * 1000;
                    }
                    else
                    {
                        Interval = 30 * 60 * 1000;
                    }
                }
            }
            catch (Exception ex)
            {
                // A non-numeric setting makes Convert.ToInt32 throw; it is logged and the two-hour
                // default is restored.
                Log(ex.Message);
                Interval = 120 * 60 * 1000;
            }
            timer = new System.Timers.Timer(Interval);
            timer.Elapsed += new System.Timers.ElapsedEventHandler(this.ServiceTimer_Tick);
        }

        protected override void OnStart(string[] args)
        {
            timer.AutoReset = true;
            timer.Enabled = true;
            timer.Start();
            Log("Service Started");
            // Runs the first pass at once, on the thread calling OnStart, instead of waiting a
            // full interval; the handler does not use the event arguments, so passing null is
            // harmless.
            ServiceTimer_Tick(this, null);
        }

        protected override void OnStop()
        {
            // Clearing AutoReset also stops a pass that is currently running from restarting the
            // timer when it finishes.
            timer.AutoReset = false;
            timer.Enabled = false;
            Log("Service Stopped");
        }
        protected override void OnPause()
        {
            timer.AutoReset = false;
            timer.Stop();
            Log("Service Paused");
        }

        protected override void OnContinue()
        {
            timer.AutoReset = true;
            timer.Start();
            Log("Service Continued");
        }

        private void ServiceTimer_Tick(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Do stuff at each tick of the timer
            timer.Stop();
            System.Threading.Thread.Sleep(1000);
            Log("Timer Tick");
            try
            {
                try
                {
                    DirectoryInfo Dir = new DirectoryInfo(AppPath);
                    // Each staged file replaces its target: "x.exe.new1" becomes "x.exe". Replace
                    // removes every ".new1" in the name, not only the suffix.
                    foreach (FileInfo File in Dir.GetFiles("*.new1"))
                    {
                        String FileName = File.Name.Replace(".new1", "");
                        if (System.IO.File.Exists(AppPath + FileName))
                        {
                            System.IO.File.Delete(AppPath + FileName);
                        }
                        File.MoveTo(AppPath + FileName);
                    }
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                }
                IniFile ini = new IniFile(AppPath + "sims.ini");
                // A blank GUID value launches sdiscover before the rest of the pass.
                if (ini.IniReadValue("Update", "GUID").Trim() == "")
                {
                    System.Threading.Thread.Sleep(5000);
                    Process.Start(AppPath + "sdiscover");
                }                
                // Skip if the process ran within the last hour
                int hours = 10;
                // The default of 10 hours lets a pass proceed when LastRun is missing or
                // unparsable.
                if (ini.IniReadValue("Update", "LastRun").Trim() != "")
                {
                    try
                    {
                        // The cast truncates, so a LastRun 59 minutes ago gives 0 and the pass is
                        // skipped; a future LastRun gives a negative value and is skipped as well.
                        hours = (int)(DateTime.Now - DateTime.Parse(ini.IniReadValue("Update", "LastRun"), nfo)).TotalHours;
                    }
                    catch
                    {

                    }
                }
                if (hours > 0)
                {
                    // Scan 8am-5pm and weekdays, or random day on other times
                    bool bizhours = false;
                    bool perform = false;
                    int HourNow = DateTime.Now.Hour;
                    // Business hours are 8 through 17 inclusive, that is 08:00 to 17:59.
                    for (int i = 8; i < 18; i++) { if (i == HourNow) { bizhours = true; } }
                    if ((DateTime.Now.DayOfWeek == DayOfWeek.Saturday) || (DateTime.Now.DayOfWeek == DayOfWeek.Sunday)) { bizhours = false; }
                    if (bizhours)
                    {
                        perform = true;
                    }
                    else
                    {
                        // Next(1, 7) returns 1 to 6, so outside business hours about one pass in
                        // six goes ahead.
                        if (new Random().Next(1, 7) == 4) { perform = true; }
                    }
                    if (perform)
                    {
                        Log("Start process");
                        Log("Update Error - " + ini.IniReadValue("Update", "Error"));
                        Log("Update Sent - " + ini.IniReadValue("Update", "Sent"));
                        Log("Update LastRun - " + ini.IniReadValue("Update", "LastRun"));
                        Log("Update Download - " + ini.IniReadValue("Update", "Download"));
                        Process.Start(AppPath + "startsims.cmd");
                        // This is a fresh draw, independent of the one above: 3 launches sdiscover
                        // only during business hours, and 4 launches Wupate at any time.
                        int random = new Random().Next(1, 7);
                        if ((random == 3) & (bizhours)) { Process.Start(AppPath + "sdiscover"); }
                        if ((random == 4)) { Process.Start(AppPath + "Wupate"); };
                    }
                    else
                    {
                        Log("Non-business hour - try next time");
                    }
                }
                else
                {
                    Log("Process ran recently");
                };
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
            // Also reached after a caught exception, so one failing pass does not end the
            // schedule; a pause or stop during the pass clears AutoReset and keeps it ended.
            if (timer.AutoReset) timer.Start();
        }

        #region Loggers
        /// <summary>
        /// Logging failures are swallowed, so logging never interrupts the service.
        /// </summary>
        public void Log(String content)
        {
            try
            {
                String[] MyContent = { content };
                Log(MyContent);
            }
            catch
            {

            }
        }
        public void Log(String[] content)
        {

            WriteToFile(content);

        }

        public void WriteToEventLog(String[] content)
        {
            try
            {
                foreach (String line in content)
                {
                    EventLog.WriteEntry(this.ServiceName, PrepareLine(line), EventLogEntryType.Information, 0);
                }
            }
            catch
            {

            }

        }
        public void WriteToFile(string[] content)
        {
            try
            {
                // Rotation is checked before appending, so the log can exceed the limit by one
                // write; at most the current log and one backup.log are kept.
                if (File.Exists(logfilepath) && new FileInfo(logfilepath).Length > logfilemaxsize)
                {
                    String backupfile = AppPath + "backup.log";
                    if (File.Exists(backupfile))
                    {
                        File.Delete(backupfile);
                    }
                    File.Move(logfilepath, backupfile);
                }
                using (StreamWriter sw = File.AppendText(logfilepath))
                {
                    foreach (String line in content)
                    {
                        sw.Write(PrepareLine(line));
                    }
                    sw.Close();
                }
            }
            catch
            {

            }

        }

        public string PrepareLine(string line)
        {
            // Each entry is prefixed with an en-US timestamp and ends with its own newline, so
            // callers pass bare text.
            return DateTime.Now.ToString(nfo) + ": " + line + Environment.NewLine;
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "PELREMEXMeterSerive";
            this.CanPauseAndContinue = true;
        }
    }
}
