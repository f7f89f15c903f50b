/*
 * Runs Tracer sessions in fresh temporary folders and checks what lands on disk: the session
 * folder name and log header, rewriting of legacy level names, removal of old session folders, log
 * rolling, ClearLog and EndSession under concurrent writes, GetLog extracts by time, performance
 * counter samples and the TracerGlue wrapper. The tests poll the files with LogFiles.WaitFor
 * rather than reading them right after Write.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace GALDARIO.Utilities.Tests
{
    /// <summary>Session start, rolling, ClearLog/EndSession and GetLog.</summary>
    public class SessionTests
    {
        [Fact]
        public void StartSession_MakesTheSessionFolderLogAndDefaultConfiguration()
        {
            string folder = LogFiles.NewFolder();
            string configuration = Path.Combine(folder, "TracerConfiguration.xml");
            // The configuration has an empty root and an old write time; the test expects
            // StartSession to fill in defaults, at least Level INFO, and save them into this file.
            File.WriteAllText(configuration, "<TracerConfiguration />");
            File.SetLastWriteTime(configuration, new DateTime(2011, 1, 1));

            Tracer.StartSession(folder, "started", configuration);

            // The folder name is a month abbreviation, day, time to milliseconds and the process
            // id.
            Assert.Matches(@"^\w{3}-\d{2} \d{2}\.\d{2}\.\d{2}\.\d{3}\." + Process.GetCurrentProcess().Id + "$", Path.GetFileName(Tracer.SessionPath));
            Assert.Equal(Path.Combine(Tracer.SessionPath, "started.log"), Tracer.TraceFilePath);
            string log = LogFiles.WaitFor(Tracer.TraceFilePath, "Version: ");
            Assert.Contains("Application: started", log);
            Assert.Contains("Trace Level: INFO", log);
            Assert.Contains("<Level>INFO</Level>", File.ReadAllText(configuration));
        }

        [Fact]
        public void StartSession_RewritesLegacyLevelNames()
        {
            string folder = LogFiles.NewFolder();
            // Trace2 is expected to become DEBUG, Warning WARN and Api API_ENTER, while the
            // lowercase "debug" stays as written.
            string configuration = LogFiles.Configuration(folder, "Level=Trace2", "ReportOverLevel=Warning",
                "<ComponentTraceDataTable><Name>Legacy</Name><Level>Api</Level></ComponentTraceDataTable>",
                "<ComponentTraceDataTable><Name>Current</Name><Level>debug</Level></ComponentTraceDataTable>");

            Tracer.StartSession(folder, "legacy", configuration);

            string rewritten = File.ReadAllText(configuration);
            Assert.Contains("<Level>DEBUG</Level>", rewritten);
            Assert.Contains("<ReportOverLevel>WARN</ReportOverLevel>", rewritten);
            Assert.Contains("<Level>API_ENTER</Level>", rewritten);
            Assert.Contains("<Level>debug</Level>", rewritten);
            // The rewritten Trace2 also sets the active level to DEBUG.
            Assert.Equal(Tracer.TraceLevel.DEBUG, Tracer.CurrentTraceLevel);
        }

        [Fact]
        public void StartSession_DeletesOldSessionFoldersOnly()
        {
            string folder = LogFiles.NewFolder();
            // Named like a session folder and backdated 31 days, past the 30-day limit set below;
            // keep.me has the same age but not the name, so it must survive.
            string oldSession = Directory.CreateDirectory(Path.Combine(folder, "Jan-02 03.04.05.678.42")).FullName;
            string otherFolder = Directory.CreateDirectory(Path.Combine(folder, "keep.me")).FullName;
            Directory.SetLastWriteTime(oldSession, DateTime.Now.AddDays(-31));
            Directory.SetLastWriteTime(otherFolder, DateTime.Now.AddDays(-31));
            // A session started under a culture with other month names is found as well.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The culture is restored in finally so later tests format names as before.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                Tracer.StartSession(folder, "russian", LogFiles.Configuration(folder));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            string russianSession = Tracer.SessionPath;
            // Backdated after creation so the next StartSession finds it older than 30 days.
            Directory.SetLastWriteTime(russianSession, DateTime.Now.AddDays(-31));

            Tracer.StartSession(folder, "cleanup", LogFiles.Configuration(folder, "DeleteLogsOlderThanDays=30"));

            Assert.False(Directory.Exists(oldSession));
            Assert.False(Directory.Exists(russianSession));
            Assert.True(Directory.Exists(otherFolder));
            // The session just started is recent, so it is kept.
            Assert.True(Directory.Exists(Tracer.SessionPath));
        }

        [Fact]
        public void Write_RollsTheLogKeepingNumberOfFiles()
        {
            string folder = LogFiles.NewFolder();
            // A MaxFileSize of 400 forces rolling after a few lines, and NumberOfFiles=2 keeps two
            // rolled files beside the live one.
            Tracer.StartSession(folder, "roll", LogFiles.Configuration(folder, "MaxFileSize=400", "NumberOfFiles=2"));

            for (int i = 0; i < 20; i++)
                Tracer.Write(Tracer.TraceLevel.INFO, "line " + i);
            LogFiles.WaitFor(Tracer.TraceFilePath, "line 19");

            string[] files = Directory.GetFiles(Tracer.SessionPath, "roll*.log").Select(Path.GetFileName).OrderBy(f => f).ToArray();
            // Ordinal order puts roll.1.log and roll.2.log before roll.log, since '1' and '2' sort
            // before 'l'; a third rolled file would break this list.
            Assert.Equal(new[] { "roll.1.log", "roll.2.log", "roll.log" }, files);
            // Older lines move to higher numbers.
            Func<string, int[]> lineNumbers = file => Regex.Matches(LogFiles.Read(Path.Combine(Tracer.SessionPath, file)), @"line (\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            Assert.True(lineNumbers("roll.2.log").Max() < lineNumbers("roll.1.log").Min());
            Assert.True(lineNumbers("roll.1.log").Max() < lineNumbers("roll.log").Min());
        }

        [Fact]
        public void ClearLogAndEndSession()
        {
            string folder = LogFiles.NewFolder();
            Tracer.StartSession(folder, "clear", LogFiles.Configuration(folder));
            Tracer.Write(Tracer.TraceLevel.INFO, "before clearing");
            LogFiles.WaitFor(Tracer.TraceFilePath, "before clearing");

            Tracer.ClearLog();
            // ClearLog empties the live file at once, before any later write.
            Assert.Equal(string.Empty, LogFiles.Read(Tracer.TraceFilePath));
            // Clearing while the worker is still writing must neither end it nor break it.
            for (int round = 0; round < 5; round++)
            {
                for (int i = 0; i < 50; i++)
                    Tracer.Write(Tracer.TraceLevel.INFO, "round " + round);
                Tracer.ClearLog();
            }
            Tracer.Write(Tracer.TraceLevel.INFO, "after clearing");
            LogFiles.WaitFor(Tracer.TraceFilePath, "after clearing");

            Tracer.EndSession();
            Tracer.Write(Tracer.TraceLevel.ERROR, "after the end");
            // With a 2-second limit, WaitFor returns whatever the file holds, and that must still
            // lack the line written after EndSession.
            Assert.DoesNotContain("after the end", LogFiles.WaitFor(Tracer.TraceFilePath, t => t.Contains("after the end"), 2));

            // Messages still queued when a session ends go to the next session's log, none lost.
            // A message is queued at the end only now and then, so this runs a few rounds.
            for (int round = 0; round < 5; round++)
            {
                Tracer.StartSession(folder, "ending", LogFiles.Configuration(folder));
                bool writing = true;
                Thread writer = new Thread(() =>
                {
                    // Writes numbered messages nonstop until the flag drops, so EndSession lands
                    // while messages are still being queued.
                    for (int i = 0; writing; i++)
                        Tracer.Write(Tracer.TraceLevel.INFO, "Queued.Component", "queued " + round + "." + i + ".", "Write", 1, "Module", 1, 1, "Writer");
                });
                writer.Start();
                // Waits until message 100 of this round is in the log before ending the session.
                LogFiles.WaitFor(Tracer.TraceFilePath, "queued " + round + ".100.");
                Tracer.EndSession();
                // The flag drops only after EndSession, so writes go on across the end.
                writing = false;
                writer.Join();
            }
            Tracer.StartSession(folder, "next", LogFiles.Configuration(folder));
            Tracer.Write(Tracer.TraceLevel.INFO, "next session");
            LogFiles.WaitFor(Tracer.TraceFilePath, "next session");
            // Every log under the folder, from all sessions and rolled files, is joined, so each
            // round's messages are found wherever they went.
            string logs = string.Concat(Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Select(LogFiles.Read));
            for (int round = 0; round < 5; round++)
            {
                int[] queued = Regex.Matches(logs, "queued " + round + @"\.(\d+)\.").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToArray();
                // The distinct numbers must run from 0 to max with no gap: a max of 250 needs 251
                // of them, and a lost message leaves fewer.
                Assert.Equal(queued.Max() + 1, queued.Length);
            }
        }

        [Fact]
        public void GetLog_CopiesTheSessionLog()
        {
            string folder = LogFiles.NewFolder();
            Tracer.StartSession(folder, "extract", LogFiles.Configuration(folder));
            // The range opens a minute back and closes a minute ahead, leaving room around the
            // write.
            DateTime start = DateTime.Now.AddMinutes(-1);
            Tracer.Write(Tracer.TraceLevel.INFO, "to extract");
            LogFiles.WaitFor(Tracer.TraceFilePath, "to extract");
            string saveTo = Directory.CreateDirectory(Path.Combine(folder, "extract")).FullName;

            Tracer.GetLog(saveTo, start, DateTime.Now.AddMinutes(1));

            Assert.Contains("to extract", File.ReadAllText(Directory.GetFiles(saveTo).Single()));
        }

        [Fact]
        public void GetLog_TakesOnlyTheLinesStampedInRange()
        {
            string folder = LogFiles.NewFolder();
            Tracer.StartSession(folder, "range", LogFiles.Configuration(folder));
            Tracer.Write(Tracer.TraceLevel.INFO, "too early");
            LogFiles.WaitFor(Tracer.TraceFilePath, "too early");
            // start is taken only after "too early" is in the file, so that line falls before the
            // range.
            DateTime start = DateTime.Now;
            // File times follow the kernel's clock tick, so the next write must come a tick later
            // for the file to count as written after start.
            Thread.Sleep(50);
            Tracer.Write(Tracer.TraceLevel.INFO, "in range");
            LogFiles.WaitFor(Tracer.TraceFilePath, "in range");
            DateTime end = DateTime.Now;
            // The same pause after end keeps the next write past the range's end.
            Thread.Sleep(50);
            Tracer.Write(Tracer.TraceLevel.INFO, "after the end");
            LogFiles.WaitFor(Tracer.TraceFilePath, "after the end");
            string someLines = Directory.CreateDirectory(Path.Combine(folder, "some")).FullName;
            string noLines = Directory.CreateDirectory(Path.Combine(folder, "none")).FullName;

            Tracer.GetLog(someLines, start, end);
            // A one-hour range a year back holds no line, and the test expects no file written at
            // all.
            Tracer.GetLog(noLines, start.AddYears(-1), start.AddYears(-1).AddHours(1));

            string extract = File.ReadAllText(Directory.GetFiles(someLines).Single());
            Assert.Contains("in range", extract);
            Assert.DoesNotContain("too early", extract);
            Assert.Empty(Directory.GetFiles(noLines));
            // No file ending in .copy, such as the snapshots File40.ReadLines makes, may remain in
            // the session folder.
            Assert.Empty(Directory.GetFiles(Tracer.SessionPath, "*.copy"));
        }

        [Fact]
        public void PerformanceCounters_AreSampledIntoTheSessionFolder()
        {
            string folder = LogFiles.NewFolder();
            // The second row leaves out InstanceName, so it reads the current process.
            Tracer.StartSession(folder, "counters", LogFiles.Configuration(folder, "EnablePerformanceCounters=true", "SamplingPeriod=2000",
                "<PerformanceCounters><CategoryName>Process</CategoryName><CounterName>Working Set</CounterName></PerformanceCounters>"));

            string samples = LogFiles.WaitFor(Path.Combine(Tracer.SessionPath, "PerformanceCounters.csv"), "counters, ");
            // Each sample is expected to hold a counter name followed by a whole number, with the
            // configured Working Set after % Processor Time.
            Assert.Matches(@"% Processor Time, \d+, Working Set, \d+, ", samples);
        }

        [Fact]
        public void TracerGlue_StartsWritesAndClears()
        {
            string folder = LogFiles.NewFolder();
            TracerGlue glue = new TracerGlue();
            // The glue form takes no configuration path; the session folder is made directly
            // inside the given folder and the log is named after the application.
            glue.StartSession(folder, "glue");
            Assert.Equal(Path.Combine(Tracer.SessionPath, "glue.log"), Tracer.TraceFilePath);
            Assert.Equal(folder, Path.GetDirectoryName(Tracer.SessionPath));

            TracerGlue.Write("through the glue");
            // A glue write is expected at INFO, tagged with the calling class's full name.
            Assert.Contains("!INFO -" + typeof(SessionTests).FullName, LogFiles.WaitFor(Tracer.TraceFilePath, "through the glue"));

            glue.ClearLog();
            // glue.ClearLog is expected to empty the live log just as Tracer.ClearLog does.
            Assert.Equal(string.Empty, LogFiles.Read(Tracer.TraceFilePath));
        }
    }
}
