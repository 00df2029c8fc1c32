/*
 * Integration tests that run the built modServiceC assembly under mono-service, each in its own
 * temporary folder, and judge it by three outputs: its log file, the runs.txt file that a
 * generated shell script appends to, and its standard output. ServiceRun prepares the folder, the
 * script and an optional tasks.mod_ file. Start launches the service and blocks until the log
 * shows "Started." and the lock file exists. Stop kills the process whose id is in that lock file,
 * so Start must come first. Because the service works asynchronously, each test polls with WaitFor
 * before it stops the service and reads the results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using modServiceC;
using Xunit;

namespace modServiceC.Tests
{
    // Starts the built modServiceC.exe as the README does: mono-service in the foreground, -d: a fresh folder, stopped by kill.
    class ServiceRun
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so runs never share tasks, logs, lock
        /// or runs.txt.
        /// </summary>
        public string Dir = Path.Combine(Path.GetTempPath(), "modService" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The output event handler fills this from another thread, so every reader locks on it, as
        /// Job5 does.
        /// </summary>
        public StringBuilder Output = new StringBuilder();
        Process proc;

        public string Script;

        // SCRIPT in tasks stands for task.sh, a task that appends its arguments to runs.txt.
        public ServiceRun(string tasks)
        {
            Directory.CreateDirectory(Dir);
            Script = Path.Combine(Dir, "task.sh");
            // "$*" joins all arguments with spaces, so each task run adds one line holding its
            // argument string; Count on Runs therefore counts runs per argument.
            File.WriteAllText(Script, "#!/bin/sh\necho \"$*\" >> " + Path.Combine(Dir, "runs.txt") + "\n");
            // Without the execute bit the service could not start the script directly.
            Process.Start("chmod", "+x " + Script).WaitForExit();
            // With null no tasks.mod_ exists, which Job1 needs to see the service write its own
            // file; an empty string writes an empty file instead (Job8).
            if (tasks != null)
                File.WriteAllText(Path.Combine(Dir, "tasks.mod_"), tasks.Replace("SCRIPT", Script));
        }
        /// <summary>
        /// The name carries the current two-digit month, so in March it is log.mod_03; a test that
        /// crosses a month boundary would read a different file.
        /// </summary>
        public string LogFile { get { return Path.Combine(Dir, "log.mod_" + DateTime.Now.ToString("MM")); } }
        public string Log { get { return Read(LogFile); } }
        public string Runs { get { return Read(Path.Combine(Dir, "runs.txt")); } }
        string Lock { get { return Path.Combine(Dir, "svc.lock"); } }

        public void Start()
        {
            // --no-daemon keeps the service in the foreground so proc ends when it stops; -l:
            // names the lock file that Stop reads the process id from.
            proc = new Process { StartInfo = new ProcessStartInfo("mono-service", "--no-daemon -d:" + Dir + " -l:" + Lock + " " + typeof(modService).Assembly.Location) { UseShellExecute = false, RedirectStandardOutput = true } };
            proc.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            proc.Start();
            proc.BeginOutputReadLine();
            // Waiting for the lock file as well ensures that Stop can read the process id.
            WaitFor(() => Log.Contains("Started.") && File.Exists(Lock));
        }
        public void Stop()
        {
            // Trim drops the trailing newline so kill receives only the process id.
            Process.Start("kill", File.ReadAllText(Lock).Trim()).WaitForExit();
            Assert.True(proc.WaitForExit(60000), "the service did not end");
        }
        static string Read(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
        public static void WaitFor(Func<bool> done)
        {
            // At most 600 polls 200 ms apart, roughly two minutes, then the final check fails the
            // test if the condition still does not hold.
            for (int i = 0; i < 600 && !done(); i++)
                Thread.Sleep(200);
            Assert.True(done(), "timed out");
        }
        public static int Count(string text, string s)
        {
            // Counts lines, not occurrences: "short\nshort\n" splits into "short", "short" and "",
            // which gives 2.
            return text.Split('\n').Count(x => x.Contains(s));
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void Job1_StartLogsStartedAndWritesTheTemplate()
        {
            var run = new ServiceRun(null);
            run.Start();
            run.Stop();
            Assert.Contains("\tStarted.", run.Log);
            var lines = File.ReadAllLines(Path.Combine(run.Dir, "tasks.mod_"));
            // Given no tasks file, the service writes a two-line file whose lines both start with
            // "[", and loading it adds no task.
            Assert.Equal(2, lines.Length);
            Assert.All(lines, x => Assert.StartsWith("[", x));
            Assert.DoesNotContain("New task added", run.Log);
        }

        [Fact]
        public void Job2_LoadTasksAddsValidLinesAndLogsInvalidOnes()
        {
            // The lines are one valid task, one bracketed line, one with three fields and one with
            // a bad time; waiting for the last line's error ensures all four are processed before
            // Stop.
            var run = new ServiceRun("SCRIPT;a;1;01:00:00\n[comment];x;1;01:00:00\nonly;three;fields\nSCRIPT;b;1;xx:00:00\n");
            run.Start();
            ServiceRun.WaitFor(() => run.Log.Contains("Invalid Time (xx:00:00)"));
            run.Stop();
            Assert.Contains("New task added: " + run.Script + " a myRunType: 1 myTime: 01:00:00", run.Log);
            Assert.Contains("Invalid Task: only;three;fields", run.Log);
            Assert.DoesNotContain("[comment]", run.Log);
        }

        [Fact]
        public void Job3_IntervalTaskRunsAtTheFirstTickThenWhenItsIntervalHasPassed()
        {
            // The two-second task must run at least twice, the hourly one only once, and the
            // missing program must log a start error.
            var run = new ServiceRun("SCRIPT;short;1;00:00:02\nSCRIPT;long;1;01:00:00\n/nonexistent/program;x;1;01:00:00\n");
            run.Start();
            ServiceRun.WaitFor(() => ServiceRun.Count(run.Runs, "short") >= 2 && run.Log.Contains("Error while starting event on Process.Start: "));
            run.Stop();
            Assert.Contains("Task started0: " + run.Script + " short", run.Log);
            Assert.Contains("Task started1: " + run.Script + " short", run.Log);
            Assert.Equal(1, ServiceRun.Count(run.Runs, "long"));
        }

        [Fact]
        public void Job4_SetTimesTaskRunsAtTheFirstTickThenOnceAtEachListedTime()
        {
            // The times are one hour ago, 8 seconds ahead and two hours ahead; only the middle one
            // falls inside the test, so "Task started2" should appear exactly once.
            string times = string.Join(",", new[] { -3600, 8, 7200 }.Select(x => DateTime.Now.AddSeconds(x).ToString("HH:mm:ss")));
            var run = new ServiceRun("SCRIPT;at;2;" + times + "\n");
            run.Start();
            ServiceRun.WaitFor(() => run.Log.Contains("Task started2: " + run.Script + " at"));
            // The extra three seconds give a repeated start time to show up before the counts are
            // checked.
            Thread.Sleep(3000);
            run.Stop();
            Assert.Equal(1, ServiceRun.Count(run.Log, "Task started0"));
            Assert.Equal(1, ServiceRun.Count(run.Log, "Task started2"));
        }

        [Fact]
        public void Job5_BatchAndProgressTasksStartTheirInterpreters()
        {
            // Neither file exists; the test only checks the interpreter command lines that the
            // service prints, with the date placeholder already expanded.
            var run = new ServiceRun("job.bat;one two;1;01:00:00\nreport.p;-param {DATETIMENOW(yyyyMMdd)};2;23:59:59\n");
            run.Start();
            string expected = "prowin32.exe -p report.p -param " + DateTime.Now.ToString("yyyyMMdd");
            ServiceRun.WaitFor(() => { lock (run.Output) return run.Output.ToString().Contains(expected) && run.Output.ToString().Contains("cmd.exe /c job.bat one two"); });
            run.Stop();
        }

        [Fact]
        public void Job6_DateTimeNowIsReplacedBeforeTheTaskStarts()
        {
            var run = new ServiceRun("SCRIPT;a {DATETIMENOW(yyyyMMdd)} b;1;01:00:00\n");
            run.Start();
            ServiceRun.WaitFor(() => run.Runs != "");
            run.Stop();
            Assert.Equal("a " + DateTime.Now.ToString("yyyyMMdd") + " b\n", run.Runs);
            Assert.Equal("2026-03-04_05.06.07", modService.ToDateTimeString(new DateTime(2026, 3, 4, 5, 6, 7), "yyyy-MM-dd_HH.mm.ss"));
            Assert.Equal("4.3.26 5:6:7", modService.ToDateTimeString(new DateTime(2026, 3, 4, 5, 6, 7), "d.M.yy H:m:s"));
        }

        [Fact]
        public void Job7_LogClearsOldMonthsAtThe1440thLine()
        {
            // Started. and 1438 invalid tasks make 1439 lines; Stopped. is the 1440th.
            var run = new ServiceRun(string.Concat(Enumerable.Repeat("x\n", 1438)));
            // Old logs are written for the other eleven months, so 12 log files exist while the
            // service runs.
            int month = DateTime.Now.Month;
            for (int i = 1; i <= 12; i++)
                if (i != month)
                    File.WriteAllText(Path.Combine(run.Dir, "log.mod_" + i.ToString("d2")), "old");
            run.Start();
            ServiceRun.WaitFor(() => ServiceRun.Count(run.Log, "Invalid Task") == 1438);
            Assert.Equal(12, Directory.GetFiles(run.Dir, "log.mod_*").Length);
            run.Stop();
            for (int i = 1; i <= 12; i++)
                Assert.Equal(i >= month - 1, File.Exists(Path.Combine(run.Dir, "log.mod_" + i.ToString("d2"))));
            var first = File.ReadAllLines(run.LogFile)[0].Split('\t');
            // The first tab-separated field of the current log must parse as a time within five
            // minutes of now.
            Assert.True(Math.Abs((DateTime.Parse(first[0]) - DateTime.Now).TotalMinutes) < 5);
        }

        [Fact]
        public void Job8_StopLogsStopped()
        {
            var run = new ServiceRun("");
            run.Start();
            run.Stop();
            Assert.EndsWith("\tStopped.", File.ReadAllLines(run.LogFile).Last());
        }

        [Fact]
        public void Job9_InstallutilInstallsAndUninstallsTheService()
        {
            string exe = typeof(modService).Assembly.Location;
            foreach (var args in new[] { "", "/u " })
            {
                // An empty args string installs and "/u " uninstalls; both runs need exit code 0,
                // the matching after-event text in the output and no rollback.
                var p = new Process { StartInfo = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + args + Path.GetFileName(exe)) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false, RedirectStandardOutput = true } };
                p.Start();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                Assert.Contains(args == "" ? "OnAfterInstall" : "OnAfterUninstall", output);
                Assert.DoesNotContain("Rollback", output);
            }
        }
    }
}
