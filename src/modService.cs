/*
 * Runs as a Windows service that reads task definitions from tasks.mod_ beside the executable and
 * launches each task as an external process on a schedule. OnStart creates the task list, starts a
 * one-second timer and then calls loadTasks, which turns each line into a myTask through
 * createTask. Each timer tick calls startMe, which checks every task and runs runMe on a new
 * thread when it is due. runMe records the start time in myLast, which drives the next decision.
 * Messages go through wlog to monthly log files written by myLogger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;

namespace modServiceC
{
    public partial class modService : ServiceBase
    {
        /// <summary>
        /// Directory of the running executable; tasks.mod_ and the log files both live there.
        /// </summary>
        string cDir = AppDomain.CurrentDomain.BaseDirectory;
        private System.Timers.Timer _timer;
        List<myTask> lList;
        public modService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // The list must exist before loadTasks adds to it and before the first tick, one
            // second later, enumerates it.
            lList = new List<myTask>();

            wlog("Started.");
            _timer = new System.Timers.Timer(1000);
            _timer.Elapsed += new ElapsedEventHandler(timer_tick);
            _timer.Interval = 1000;
            _timer.Enabled = true;

            loadTasks();
        }

        private void timer_tick(object sender, ElapsedEventArgs e)
        {
            startMe();
        }
        private void startMe()
        {
            foreach (myTask myTask in lList)
            {
                // MinValue means the task has never started successfully, so it launches on the
                // first tick. runMe sets myLast only on success, so a failing start is retried on
                // every tick.
                if (myTask.myLast == DateTime.MinValue)
                {
                    new Thread(() => { runMe(myTask); }).Start();
                    wlog("Task started0: " + myTask.myPath + " " + myTask.myArgs);
                }
                else if (myTask.myRunType == 1) //Time interval
                {
                    if (myTask.myTime != null)
                    {
                        // Interval tasks use only the first time in the list as their period.
                        TimeSpan fTime = myTask.myTime[0];
                        // The extra second allows for the one-second tick: with a six-hour period
                        // and myLast at 06:00:00, a tick at 11:59:59.5 gives 5:59:59.5 plus 1 s,
                        // which exceeds six hours, so the task starts on that tick rather than the
                        // next one.
                        if ((DateTime.Now - myTask.myLast).Add(new TimeSpan(0, 0, 1)) > fTime)
                        {
                            new Thread(() => { runMe(myTask); }).Start();
                            wlog("Task started1: " + myTask.myPath + " " + myTask.myArgs);
                        }
                    }
                }
                else //Specific time
                {
                    // A time list that failed to parse is null, so such a task is never scheduled.
                    if (myTask.myTime == null)
                        continue;
                    // On a new day myLast moves back to midnight, so every time of the day becomes
                    // eligible again.
                    if (myTask.myLast.DayOfYear != DateTime.Now.DayOfYear)
                        myTask.myLast = DateTime.Today;
                    bool bProcessed = false;
                    // A time is due when it is at or after the last start's time of day and has
                    // already been reached; bProcessed allows one launch per tick. Example: times
                    // 06:00 and 12:00 with the last start at 06:00:05: 06:00 is skipped, 12:00
                    // fires at noon, and once myLast passes 12:00 neither fires again until the
                    // next day.
                    foreach (TimeSpan fTime in myTask.myTime)
                    {
                        if (!bProcessed)
                        {
                            if (fTime >= myTask.myLast.TimeOfDay)
                            {
                                if (DateTime.Now.TimeOfDay >= fTime)
                                {

                                    new Thread(() => { runMe(myTask); }).Start();
                                    wlog("Task started2: " + myTask.myPath + " " + myTask.myArgs);
                                    bProcessed = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void runMe(myTask source)
        {
            try
            {
                // Placeholders in the arguments are expanded at each launch, so every run gets the
                // current time.
                var process = Process.Start(new ProcessStartInfo { Arguments = SetArgInlineParameters(source.myArgs), FileName = source.myPath, CreateNoWindow = true, UseShellExecute = true });
                if (process == null)
                {
                    wlog("     Error while starting event on Process.Start");
                    return;
                }
                // Only a successful start updates myLast, and startMe measures all scheduling from
                // it.
                source.myProcId = process.Id;
                source.myLast = DateTime.Now;
            }
            catch (Exception e)
            {
                wlog("     Error while starting event on Process.Start: " + e.Message);
            }
        }
        /// <summary>
        /// Expands the first space-separated token containing {DATETIMENOW(format)}: the text
        /// between '(' and ')' is the format, and every identical placeholder is replaced by the
        /// current time. Example: out_{DATETIMENOW(yyyyMMdd)}.txt gives the format yyyyMMdd and
        /// becomes out_ followed by the eight-digit date and .txt.
        /// </summary>
        private string SetArgInlineParameters(string args)
        {
            if (!args.Contains("{DATETIMENOW("))
                return args;
            var inlineParam = (from x in args.Split(' ') where x.Contains("{DATETIMENOW(") select x).FirstOrDefault();
            var dateFormat = inlineParam.Substring(inlineParam.IndexOf("(") + 1).Replace(inlineParam.Substring(inlineParam.IndexOf(")")), "");
            var currentDate = ToDateTimeString(DateTime.Now, dateFormat);
            return args.Replace("{DATETIMENOW(" + dateFormat + ")}", currentDate);
        }
        protected override void OnStop()
        { wlog("Stopped."); }

        /// <summary>
        /// Clears and reloads the list; if tasks.mod_ is missing, a template with two example lines
        /// is written first. Lines starting with '[' are skipped, so the template itself yields no
        /// tasks. A read error is logged, and tasks added before it stay.
        /// </summary>
        private void loadTasks()
        {
            try
            {
                if (lList != null)
                    lList.Clear();

                if (!File.Exists(Path.Combine(cDir, "tasks.mod_")))
                {
                    File.WriteAllText(Path.Combine(cDir, "tasks.mod_"), "[Path];[Args];[1->Interval];[06:00:00->Time Interval]" + Environment.NewLine + "[Path];[Args];[2->SpecificTimes];[06:00:00,12:00:00,18:00:00->SpecificTimes]" + Environment.NewLine);
                }

                using (StreamReader sr = new StreamReader(Path.Combine(cDir, "tasks.mod_")))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        if (!line.StartsWith("["))
                            createTask(line);
                    }
                }
            }
            catch (Exception e)
            {
                wlog("The file could not be read: " + e.Message);
            }
        }
        private void createTask(string sTask)
        {
            // Fields are path;args;run type;times; a line with fewer than four is rejected, and
            // extra fields are ignored.
            string[] sSlices = sTask.Split(';');
            if (sSlices.Length < 4)
            {
                wlog("Invalid Task: " + sTask);
                return;
            }
            // Run type "1" means interval and any other value means specific times; myLast starts
            // at MinValue so the task launches on the first tick.
            lList.Add(new myTask()
            {
                myPath = getExecuter(sSlices[0]),
                myArgs = getArgs(sSlices[0], sSlices[1]),
                myRunType = ((sSlices[2] == "1") ? 1 : 2),
                myTime = getTimeSpan(sSlices[3]),
                myLast = DateTime.MinValue
            });
            wlog("New task added: " + sSlices[0] + " " + sSlices[1] + " myRunType: " + sSlices[2] + " myTime: " + sSlices[3]);
        }
        /// <summary>
        /// Replaces the runs of y, M, d, H, m and s in the format with those parts of the input and
        /// keeps all other characters. Each letter's total count is taken as its run length, so a
        /// letter is expected in one contiguous run. A single letter gets a '%' prefix because a
        /// one-character string on its own is read as a standard format.
        /// </summary>
        public static String ToDateTimeString(DateTime input, string format)
        {
            var secCount = format.Count(x => x == 's');
            var secSw = new string('s', secCount);
            var minCount = format.Count(x => x == 'm');
            var minSw = new string('m', minCount);
            var hourCount = format.Count(x => x == 'H');
            var hourSw = new string('H', hourCount);
            var dateCount = format.Count(x => x == 'd');
            var dateSw = new string('d', dateCount);
            var monthCount = format.Count(x => x == 'M');
            var monthSw = new string('M', monthCount);
            var yearCount = format.Count(x => x == 'y');
            var yearSw = new string('y', yearCount);
            if (yearCount > 0)
                format = format.Replace(yearSw, input.ToString(yearCount == 1 ? "%y" : yearSw));
            if (monthCount > 0)
                format = format.Replace(monthSw, input.ToString(monthCount == 1 ? "%M" : monthSw));
            if (dateCount > 0)
                format = format.Replace(dateSw, input.ToString(dateCount == 1 ? "%d" : dateSw));
            if (hourCount > 0)
                format = format.Replace(hourSw, input.ToString(hourCount == 1 ? "%H" : hourSw));
            if (minCount > 0)
                format = format.Replace(minSw, input.ToString(minCount == 1 ? "%m" : minSw));
            if (secCount > 0)
                format = format.Replace(secSw, input.ToString(secCount == 1 ? "%s" : secSw));
            return format;
        }
        /// <summary>
        /// .p files run through a fixed interpreter path and .bat files through cmd.exe; any other
        /// path is executed directly.
        /// </summary>
        private string getExecuter(string s)
        {
            if (s.EndsWith(".p"))
                return "c:\\progress\\openedge\\bin\\prowin32.exe";
            else if (s.EndsWith(".bat"))
                return "cmd.exe";
            else
                return s;
        }
        /// <summary>
        /// Builds arguments to match getExecuter: cmd.exe gets /c plus the batch file, the
        /// interpreter gets -p plus the script, and both are followed by the configured arguments.
        /// </summary>
        private string getArgs(string s1, string s2)
        {
            if (s1.EndsWith(".bat"))
                return "/c " + s1 + " " + s2;
            else if (s1.EndsWith(".p"))
                return "-p " + s1 + " " + s2;
            else
                return s2;
        }
        /// <summary>
        /// Parses a comma-separated list of H:M or H:M:S times. A part without a colon fails on the
        /// missing minutes, and any failure is logged and returns null for the whole list.
        /// </summary>
        private TimeSpan[] getTimeSpan(string s)
        {
            string[] tsTimeConstant = s.Split(',');
            try
            {
                TimeSpan[] fTimes = new TimeSpan[tsTimeConstant.Length];

                for (int i = 0; i < tsTimeConstant.Length; i++)
                {
                    string[] sAux = tsTimeConstant[i].Split(':');
                    if (sAux.Length > 2)
                        fTimes[i] = new TimeSpan(Convert.ToInt32(sAux[0] == null ? "0" : sAux[0]), Convert.ToInt32(sAux[1] == null ? "0" : sAux[1]), Convert.ToInt32(sAux[2] == null ? "0" : sAux[2]));
                    else
                        fTimes[i] = new TimeSpan(Convert.ToInt32(sAux[0] == null ? "0" : sAux[0]), Convert.ToInt32(sAux[1] == null ? "0" : sAux[1]), 0);
                }
                return fTimes;
            }
            catch (Exception e2)
            {
                wlog("Invalid Time (" + s + "): " + e2.Message + Environment.NewLine + e2.InnerException);
            }
            return null;
        }
        int _logCounter = 0;
        /// <summary>
        /// Every 1440th message passes 1440 to writeLog, which starts the old-log cleanup; the
        /// counter then wraps to zero.
        /// </summary>
        private void wlog(string s)
        {
            myLogger.writeLog(s, ++_logCounter);
            _logCounter = _logCounter % 1440;
        }

    }
    /// <summary>
    /// One scheduled entry from tasks.mod_; myLast holds its last successful start, or MinValue if
    /// it has none.
    /// </summary>
    public class myTask
    {
        public string myPath { get; set; }
        public string myArgs { get; set; }
        public int myRunType { get; set; }
        public TimeSpan[] myTime { get; set; }
        public int myProcId { get; set; }
        public DateTime myLast { get; set; }
    }
    public class myLogger
    {
        public static void writeLog(string s, int logCounter = 0)
        {
            try
            {
                var nowDate = DateTime.Now;
                // Logs go to one file per month, named by the two-digit month, so the same file is
                // appended to again a year later.
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.mod_" + nowDate.ToString("MM")), DateTime.Now.ToString() + "\t" + s + Environment.NewLine);
                // Example: in May the loop deletes 01 to 03 and keeps 04 and 05; in January and
                // February it deletes nothing.
                if (logCounter == 1440)
                    for (int i = 1; i < nowDate.Month - 1; i++) // Does not clear current month and previous one.
                        File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.mod_" + i.ToString("d2")));
            }
            catch(Exception) { }
        }
    }
}
