/*
 * Writes levelled trace lines for a process into a folder per session, through a queue that a
 * single background thread drains into an append-mode file attached as a System.Diagnostics trace
 * listener. StartSession must run first: it resolves the paths, loads and upgrades the XML
 * configuration into tracerDataSet, prunes old session folders and opens the listener. It can also
 * start performance-counter sampling and remote reporting. Every Write overload ends in the
 * complete overload, which filters by the global or per-component level, formats the line,
 * enqueues it and can queue a RemoteReport for the remote-reporting thread. The worker rolls the
 * file into numbered copies when it grows too large, GetLog copies out files with stamped lines in
 * a time range, and the Tracer's own failures go to Tracer.log in the session folder.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GALDARIO.Utilities.RemoteReporting;
using GALDARIO.Utilities.Properties;
using System.Diagnostics;
using System.Threading;
using GALDARIO.Utilities.Hack40;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace GALDARIO.Utilities
{
    /// <summary>
    /// Tracer class
    /// </summary>
    public sealed class Tracer
    {
        /// <summary>
        /// StartSession uses this name when it is given no configuration path, or one that does not
        /// exist, and looks for the file beside the assembly that called StartSession.
        /// </summary>
        private const string CONFIGURATION_FILE_NAME = "TracerConfiguration.xml";
        /// <summary>
        /// Side log in the session folder for the Tracer's own failures, written by WriteTracerLog.
        /// GetLog drops the first listed trace file whose path ends with this name.
        /// </summary>
        private const string TRACER_LOG_FILE_NAME = "Tracer.log";
        /// <summary>
        /// Extension of the main trace file and of every rolled copy. GetTraceFiles finds them with
        /// the pattern name + "*.log".
        /// </summary>
        private const string EXTENSION_NAME = ".log";
        /// <summary>
        /// Owner text that begins each formatted trace line, before ": ^", when callers pass no
        /// owner.
        /// </summary>
        private const string DEFAULT_OWNER = "Streaminator";
        /// <summary>
        /// Name of the thread that runs InitializeRemoteReporting and then the report loop. The
        /// complete Write compares the current thread's name with it, so lines written on that
        /// thread are never queued as reports.
        /// </summary>
        private const string REMOTE_REPORTING_THREAD_NAME = "Remote Reporting Worker";
        #region Constructors
        /// <summary>
        /// Private Constructor
        /// </summary>
        private Tracer()
        {
        }
        #endregion
        
        #region Properties
        /// <summary>
        /// Gets/Sets the directory where the Trace file is stored.
        /// </summary>
        public static string SessionPath { get; private set; }

        /// <summary>
        /// Gets/Sets the trace file path.
        /// </summary>
        public static string TraceFilePath
        {
            // Backed by traceFilePath. StartSession sets it to the session folder plus the log
            // name and ".log", and AddTraceListener, getLogContext and ClearLog all open that
            // path.
            get
            {
                return traceFilePath;
            }
            // Setting it only stores the new path. The open writer keeps its current file until
            // AddTraceListener runs again, through ClearLog or a roll.
            set
            {
                traceFilePath = value;
            }
        }

        /// <summary>
        /// Gets the current trace level.
        /// </summary>
        public static TraceLevel CurrentTraceLevel
        {
            // Parses the configured level name case-insensitively on every read, so it needs
            // StartSession to have loaded tracerDataSet first, and it reflects changes made to the
            // in-memory row.
            get
            {
                return (TraceLevel)Enum.Parse(typeof(TraceLevel),
                    tracerDataSet.TracingOptions[0].Level, true);
            }
        }

        /// <summary>
        /// Gets the Base path of Tracer, where tracer logs physically resides
        /// </summary>
        public static string AppDataBasePath { get; private set; }

        /// <summary>
        /// Becomes true only after both the ICMP ping and the service Ping succeed, and goes back
        /// to false after any failed send, queued or OCR.
        /// </summary>
        public static bool RemoteReportingActive { get { return remoteReportingActive; } }

        /// <summary>
        /// Lines written to the current file, counted by countLines. StartSession and RollTraceFile
        /// reset it to zero.
        /// </summary>
        public static int CurrentLineNumber { get { return currentLineNumber; } }

        #region Performance Counters
        /// <summary>
        /// Creates one PerformanceCounter per configured row and starts a timer that appends their
        /// readings to PerformanceCounters.csv in the session folder. It must run after SessionPath
        /// is set.
        /// </summary>
        private static void InitializePerformanceCounters()
        {
            try
            {
                performanceCountersFile = System.IO.Path.Combine(SessionPath, "PerformanceCounters.csv");
                performanceCounters = new List<PerformanceCounter>(tracerDataSet.PerformanceCounters.Rows.Count);
                // Main module file name with ".exe" or ".EXE" removed, for example "Player.exe"
                // becomes "Player". This is the instance name the Process counter category uses
                // for this process.
                string processName = Process.GetCurrentProcess().MainModule.ModuleName.Replace(".exe", String.Empty).Replace(".EXE", String.Empty);
                foreach (TracerDataSet.PerformanceCountersRow pcRow in tracerDataSet.PerformanceCounters.Rows)
                {
                    PerformanceCounter pc = new PerformanceCounter(pcRow.CategoryName, pcRow.CounterName, pcRow.InstanceName);
                    // A row in the "process" category (any case) with an empty instance name is
                    // pointed at the current process instead of being left blank.
                    if (pcRow.CategoryName.Equals("process", StringComparison.CurrentCultureIgnoreCase) && pcRow.InstanceName == String.Empty) pc.InstanceName = processName;

                    performanceCounters.Add(pc);
                }

                // Due time 0 fires the first sample at once, then one fires every SamplingPeriod
                // milliseconds. The state object is not read by the callback, and the static field
                // holds the only reference to the timer.
                performanceCountersTimer = new System.Threading.Timer(performanceCountersTimerCallback, new object(), 0, tracerDataSet.PerformanceCountersOptions[0].SamplingPeriod);
            }
            catch (Exception ex)
            {
                // After any failure in setup, the flag makes every later timer callback return
                // without sampling. The exception goes to Tracer.log instead.
                performanceCountersDisabled = true;
                WriteTracerLog("error while initializing performance counters", ex);
            }
        }
        #endregion
        #endregion
        #region Private members
        /// <summary>
        /// The gate every Write overload checks. It is set only after a listener is added in
        /// StartSession, and cleared at the start of StartSession and by EndSession.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// Session log name. It is the prefix of rolled file names and of the GetTraceFiles
        /// pattern, the application name in reports, and the first CSV column.
        /// </summary>
        private static string name;
        /// <summary>
        /// Version of the assembly that called StartSession. It goes into the log header and into
        /// every remote report.
        /// </summary>
        private static string applicationVersion;

        /// <summary>
        /// Listener registered in Trace.Listeners under the name "MyListener". It is replaced on
        /// each AddTraceListener.
        /// </summary>
        static TextWriterTraceListener textWriterTraceListener = null;
        /// <summary>
        /// Writer under the listener. Once Close has run its BaseStream is null, which the worker
        /// and WriteExtrnalBlock test under writeLockObj to detect a closed file.
        /// </summary>
        static StreamWriter streamWriter = null;
        /// <summary>
        /// Replaced on each LoadConfigoration. The code reads row 0 of TracingOptions,
        /// RemoteReportingOptions and PerformanceCountersOptions, so each table needs at least one
        /// row.
        /// </summary>
        static TracerDataSet tracerDataSet = null;
        /// <summary>
        /// Full path of the file currently being written. It keeps the same path across rolls,
        /// because older content is renamed away from it.
        /// </summary>
        static string traceFilePath = string.Empty;
        /// <summary>
        /// Serializes appends to Tracer.log from any thread, so entries from different threads do
        /// not interleave.
        /// </summary>
        static Object tracerlogLockObj = new Object();
        /// <summary>
        /// Guards the traces queue, the writer swap in RemoveTraceListener and ClearLog, and direct
        /// writes to Trace. Monitor is re-entrant, so the exception overload can hold it while the
        /// nested Write takes it again.
        /// </summary>
        static Object writeLockObj = new Object();
        /// <summary>
        /// Staggers each performance-counter sample by a random delay of 1000 to 4999 ms.
        /// </summary>
        static Random random = new Random();

        #region remote Reporting members

        /// <summary>
        /// Set once, the first time a session enables remote reporting. Nothing here resets it, so
        /// later sessions never start a second reporting thread.
        /// </summary>
        private static bool remoteReportingInitialized = false;
        private static bool remoteReportingActive = false;
        /// <summary>
        /// Created by InitializeRemoteReporting. It is used by the queued-report loop and by the
        /// OCR Write overload, both only while remoteReportingActive is true.
        /// </summary>
        private static RemoteReportServiceClient remoteReportService;
        /// <summary>
        /// Number of bytes taken from the end of the trace file as context for each report. It
        /// stays 0 until the service answers its Ping.
        /// </summary>
        private static int logContextSize = 0;

        #endregion

        #region Performance Counters

        /// <summary>
        /// One entry per configured counter row, in row order. Each timer tick reads them all.
        /// </summary>
        private static List<PerformanceCounter> performanceCounters;
        private static Timer performanceCountersTimer = null;
        private static string performanceCountersFile = string.Empty;
        /// <summary>
        /// Set on a setup failure. It makes performanceCountersTimerCallback do nothing.
        /// </summary>
        private static bool performanceCountersDisabled = false;

        #endregion

        /// <summary>
        /// Updated under writeLockObj by the worker and by WriteExtrnalBlock.
        /// </summary>
        private static int currentLineNumber = 0;

        #region remote reports queue
        /// <summary>
        /// Snapshot of one message and its context, taken on the thread that wrote it. The sending
        /// thread reports that thread's name, not its own.
        /// </summary>
        private class RemoteReport
        {
            public DateTime Timestamp { get; set; }
            public string TraceLevel { get; set; }
            public string MachineName { get; set; }
            public string UserName { get; set; }
            public string ApplicationName { get; set; }
            public string ApplicationVersion { get; set; }
            public string ThreadName { get; set; }
            public string Component { get; set; }
            public string FunctionName { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// Tail of the trace file read when the message was written, trimmed to whole lines by
            /// getLogContext.
            /// </summary>
            public string LogContext { get; set; }
        }

        /// <summary>
        /// Filled by the complete Write and emptied by remoteReportWorker, both under
        /// remoteReportLock.
        /// </summary>
        private static Queue<RemoteReport> remoteReports = new Queue<RemoteReport>();
        /// <summary>
        /// Auto-reset, so one Set wakes the worker once. The worker then drains everything queued,
        /// so reports enqueued between wakes are still sent.
        /// </summary>
        private static AutoResetEvent remoteReportEvent = new AutoResetEvent(false);
        private static object remoteReportLock = new object();

        #endregion

        #endregion
        
        #region Public members

        #region Remote reporting

        /// <summary>
        /// Initializes the remote reporting capability of the Tracing
        /// </summary>
        private static void InitializeRemoteReporting()
        {
            // These Writes go to the log only: Write reports no message of this thread.
            Write(TraceLevel.INFO, "entered");
            // Only the first options row is used. Its IP is both the ping target and the host
            // placed into the service endpoint.
            TracerDataSet.RemoteReportingOptionsRow remoteReportingOptions = tracerDataSet.RemoteReportingOptions[0];

            // ICMP echo with a fixed 32-byte ASCII payload and fragmentation disallowed, used as a
            // quick reachability check before any service client is created.
            Ping pingSender = new Ping();
            PingOptions options = new PingOptions();
            options.DontFragment = true;
            string pingData = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] pingBuffer = System.Text.Encoding.ASCII.GetBytes(pingData);

            // Milliseconds to wait for the echo reply.
            int timeout = 2000;

            try
            {
                Write(TraceLevel.INFO, "before pinging remote report server");
                // A reply other than Success and an exception such as an unresolvable host are
                // handled the same way: reporting stays off and this thread ends.
                PingReply pingReply = pingSender.Send(remoteReportingOptions.IP, timeout, pingBuffer, options);
                Write(TraceLevel.INFO, "after pinging remote report server");

                if (pingReply.Status != IPStatus.Success)
                {
                    WriteTracerLog("Cannot reach remote report server, will be shut donwn in the session", null);
                    remoteReportingActive = false;
                    return;
                }
            }
            catch
            {
                WriteTracerLog("Cannot reach remote report server, will be shut donwn in the session", null);
                remoteReportingActive = false;
                return;
            }

            // Client with a default basic HTTP binding. The fixed endpoint's host name is then
            // replaced by the configured IP through text replacement, which keeps its port and
            // path.
            remoteReportService = new RemoteReportServiceClient(new BasicHttpBinding(), new EndpointAddress("http://localhost:8731/GaldarioRemoteReportServices/RemoteReportService/"));
            remoteReportService.Endpoint.Address = new EndpointAddress(remoteReportService.Endpoint.Address.Uri.ToString().Replace("localhost", remoteReportingOptions.IP));

            try
            {
                Write(TraceLevel.INFO, "before pinging remote report service");
                // Service-level check. Reporting is marked active, and the context size taken from
                // the options, only when this call returns without an exception.
                remoteReportService.Ping();
                Write(TraceLevel.INFO, "after pinging remote report service");
                remoteReportingActive = true;
                logContextSize = remoteReportingOptions.LogContextSize;
                // The report loop runs on this same named background thread and does not return
                // until reporting is turned off. Its own Writes are therefore excluded from
                // reporting.
                remoteReportWorker();
            }
            catch 
            {
                // Any failure of the service Ping leaves reporting off for the rest of the
                // process, because remoteReportingInitialized stays true.
                remoteReportingActive = false;
                WriteTracerLog("Cannot reach remote report server, will be shut donwn in the session", null);
            }
        }

        /// <summary>
        /// A thread function that send remote reports to the remote reporting service.
        /// </summary>
        private static void remoteReportWorker()
        {
            // Loops for the life of the thread. It returns only when it finds reporting
            // deactivated or when a send fails.
            while (true)
            {
                Write(TraceLevel.INFO, "before waiting for report handle");
                // Blocks without a timeout until the complete Write sets the event after enqueuing
                // a report.
                remoteReportEvent.WaitOne();
                Write(TraceLevel.INFO, "after waiting for report handle");

                // Dequeue takes remoteReportLock, as Write does to enqueue from other threads.
                while (remoteReports.Count > 0)
                {
                    RemoteReport report;
                    lock (remoteReportLock)
                    {
                        // The Count check above runs outside the lock, so only this thread may
                        // dequeue; otherwise it could find the queue empty.
                        report = remoteReports.Dequeue();
                    }
                    Write(TraceLevel.INFO, "dequeued a message");

                    // Checked after dequeuing, so when another path has turned reporting off, for
                    // example an OCR send failure, the report just taken is dropped.
                    if (!remoteReportingActive)
                        return;

                    try
                    {
                        Write(TraceLevel.INFO, "before reporting");
                        // A synchronous service call. A slow send delays later reports but not the
                        // writing threads, which only enqueue.
                        remoteReportService.Report(report.Timestamp,
                            report.TraceLevel,
                            report.MachineName,
                            report.UserName,
                            report.ApplicationName,
                            report.ApplicationVersion,
                            report.ThreadName,
                            report.Component,
                            report.FunctionName,
                            report.Message,
                            report.LogContext);
                        Write(TraceLevel.INFO, "after reporting");
                    }
                    catch (Exception ex)
                    {
                        // One failed send stops reporting for the process. Reports still queued
                        // stay in the queue, and later Writes no longer add to it because the flag
                        // is false.
                        WriteTracerLog("Error while remote reporting, de-activating remote reporting", ex);
                        remoteReportingActive = false;
                        return;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Starts a new Session for the caller and enables the Tracer class for this client.
        /// </summary>
        /// <param name="path">The path where the log files will be saved.</param>
        /// <param name="logName">The name of the log within the session directory.</param>
        /// <param name="configurationFilePath">Path of the configuration file which the Tracer will load.</param>
        public static void StartSession(string path = "", string logName = "", string configurationFilePath = "")
        {
            try
            {
                // A blank or missing configuration path falls back to TracerConfiguration.xml
                // beside the assembly that called StartSession. LoadConfigoration writes that file
                // from resources if it does not exist.
                if (configurationFilePath.Equals(string.Empty) || !File.Exists(configurationFilePath))
                {
                    configurationFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetCallingAssembly().Location),
                                                                                                CONFIGURATION_FILE_NAME);
                }

                // An empty path means the executable's own folder. A relative path is resolved
                // against that folder, so "Logs" becomes the Logs folder beside the executable.
                if (path.Equals(string.Empty))
                {
                    // The path was not supplied
                    path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                }
                else if (!Path.IsPathRooted(path))
                {
                    // The path was a relative path, make it relative to the client.
                    path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), path);
                }

                // Log name wasn't supplied, use the name of the client.
                if (logName.Equals(string.Empty)) logName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);

                // Stored for rolled file names, the GetTraceFiles pattern and remote reports.
                name = logName;

                // Closes any writer from an earlier session. While this method runs, initialized
                // is false, so Writes from other threads are dropped rather than queued.
                RemoveTraceListener();
                initialized = false;
                currentLineNumber = 0;

                // Version of the caller of StartSession, not of the entry assembly, which is
                // logged separately at the end.
                applicationVersion = Assembly.GetCallingAssembly().GetName(false).Version.ToString();

                // Parent folder that holds every session folder. DeleteOldLogFiles prunes it.
                AppDataBasePath = path;
                // Creates any missing parent folders and does nothing if the folder already
                // exists.
                System.IO.Directory.CreateDirectory(path);

                // Session folders are named by local time plus process ID, so concurrent processes
                // never collide. DeleteOldLogFiles parses this same format in the same culture.
                SessionPath = Path.Combine(path, DateTime.Now.ToString("MMM-dd HH.mm.ss.fff", CultureInfo.InvariantCulture) + "." + Process.GetCurrentProcess().Id);
                
                System.IO.Directory.CreateDirectory(SessionPath);
                
                // For a log name of "Player" this is Player.log inside the new session folder.
                traceFilePath = Path.Combine(SessionPath, logName + EXTENSION_NAME);

                // The configuration must be loaded first, because DeleteOldLogFiles reads
                // DeleteLogsOlderThanDays and the header shows the configured level.
                LoadConfigoration(configurationFilePath);
                // Runs after the new session folder exists. Its write time is current, so it is
                // not old enough to be deleted.
                DeleteOldLogFiles(path);

                // Up to 10 attempts one second apart, about ten seconds in all, before initialized
                // is left false and the exception below is thrown.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    if (AddTraceListener())
                    {
                        initialized = true;
                        // The header bypasses the queue and is written directly through
                        // WriteExtrnalBlock, which is why initialized is set just before it.
                        WriteLogHeader(logName, applicationVersion, tracerDataSet.TracingOptions[0].Level);
                        break;
                    }
                    Thread.Sleep(1000);
                }

                // Sampling starts only when the configuration enables it. Setup errors are logged
                // to Tracer.log and do not stop the session.
                if (tracerDataSet.TracingOptions[0].EnablePerformanceCounters)
                    InitializePerformanceCounters();

                if (tracerDataSet.TracingOptions[0].EnableRemoteReporting && !remoteReportingInitialized)
                {
                    // utilizing RemoteReporting
                    remoteReportingInitialized = true;
                    // Background thread, so it does not keep the process alive. Its fixed name
                    // keeps its own Writes out of the report queue.
                    Thread initializingThread = new Thread(InitializeRemoteReporting) {Name = REMOTE_REPORTING_THREAD_NAME, IsBackground = true};
                    initializingThread.Start();
                }

                // One worker serves every session: it waits while the writer is closed, so it is
                // started only on the first call.
                if (tracesWorker == null)
                {
                    // AboveNormal priority and background status. It keeps running after
                    // EndSession and picks up writing again once a later session opens a writer.
                    tracesWorker = new Thread(backgroundTracingWorker);
                    tracesWorker.Name = "Background Tracer Worker";
                    tracesWorker.Priority = ThreadPriority.AboveNormal;
                    tracesWorker.IsBackground = true;
                    tracesWorker.Start();
                }

                // Performance counters and remote reporting may already be running on this path.
                // The exception is logged and rethrown by the catch below.
                if (!initialized)
                    throw new ApplicationException("couldn't add trace listener");

                Version entryVersion = Assembly.GetEntryAssembly().GetName().Version;
                Write(TraceLevel.INFO, "Version: " + entryVersion);
            }
            catch (Exception exception)
            {
                // WriteTracerLog swallows its own errors, so if SessionPath is not usable the
                // failure is only rethrown to the caller.
                WriteTracerLog("Tracer initialization failure. Tracing will be disabled for process:" + Process.GetCurrentProcess().ProcessName + " ID: " + Process.GetCurrentProcess().Id, exception);
                throw;
            }
        }

        #region tracing queue

        /// <summary>
        /// Formatted lines waiting for the worker. They are enqueued and dequeued under
        /// writeLockObj.
        /// </summary>
        private static Queue<string> traces = new Queue<string>();
        /// <summary>
        /// Set after each enqueue. The worker also wakes every second on its own.
        /// </summary>
        private static AutoResetEvent tracesWaitHandle = new AutoResetEvent(false);
        static Thread tracesWorker;

        /// <summary>
        /// Drains the queue into Trace.WriteLine, which reaches the file through the registered
        /// listener, and handles rolling on size.
        /// </summary>
        private static void backgroundTracingWorker()
        {
            string message = string.Empty;

            while (true)
            {
                // The one-second timeout retries lines left queued while the writer was closed,
                // even if no new Write sets the handle.
                tracesWaitHandle.WaitOne(1000);

                while (traces.Count > 0)
                {
                    // Each message is handled under writeLockObj, which ClearLog and
                    // RemoveTraceListener take to replace the writer.
                    lock (writeLockObj)
                    {
                        // The outer Count check runs without the lock, so the count is read again
                        // here before dequeuing.
                        if (traces.Count == 0) break;

                        // While the writer is closed, for example after EndSession, the messages stay
                        // queued until a new session or ClearLog opens a writer.
                        if (streamWriter == null || streamWriter.BaseStream == null) break;
                        // The size is checked before each write, so a file at or over MaxFileSize
                        // is rolled first. For example, with MaxFileSize 1000000 and the file at
                        // 1000050 bytes, the file is rolled and this line opens the fresh file.
                        // RollTraceFile runs while this lock is held.
                        message = traces.Dequeue();
                        if (streamWriter.BaseStream.Length >= (tracerDataSet.TracingOptions[0].MaxFileSize))
                            RollTraceFile();

                        // Goes to every listener in Trace.Listeners, not only the Tracer's own.
                        System.Diagnostics.Trace.WriteLine(message);
                        // A message containing two "\n" adds 3 to the count.
                        currentLineNumber += countLines(message);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Ends a session.
        /// </summary>
        public static void EndSession()
        {
            // Closes the writer and removes the listener. Later Writes are dropped by the
            // initialized check, while lines already queued wait for the next writer. The worker
            // and the reporting threads keep running.
            RemoveTraceListener();
            initialized = false;
        }

        #region Write Members

        /// <summary>
        /// Write to the log the specified message and trace level.
        /// </summary>
        /// <param name="traceLevel">The tracing level to write.</param>
        /// <param name="message">The message message to write to the log.</param>
        /// <param name="owner">the owner of the log string.</param>
        public static void Write(TraceLevel traceLevel, string message, string owner = DEFAULT_OWNER)
        {
            // Every public Write path starts with the same two gates: a started session, and
            // neither the configured level nor the message level being Off.
            if (!initialized)
                return;

            if ((TraceLevel)Enum.Parse(typeof(TraceLevel), tracerDataSet.TracingOptions[0].Level, true) == TraceLevel.Off ||
                 traceLevel == TraceLevel.Off)
                return;

            string function, component;

            // Frame of the first caller outside the Tracer. When none is found nothing is written.
            StackFrame frame = getLastStackFrame();
            if (frame == null)
                return;

            MethodBase method = frame.GetMethod();
            function = method.Name;
            // Full type name used as the component, which per-component levels match by substring.
            component = method.ReflectedType.FullName;

            // File name and line number come from debug symbols. Without symbols the line number
            // is 0 and the file name is null.
            Write(traceLevel, component, message, function, frame.GetFileLineNumber(), frame.GetFileName(), Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name, owner);
        }

        /// <summary>
        /// Write to the log an exception context and the specified message and trace level.
        /// </summary>
        /// <param name="traceLevel">The tracing level to write.</param>
        /// <param name="message">The message message to write to the log.</param>
        /// <param name="exception">The exception to be analyzed and written to the log.</param>
        /// <param name="owner">the owner of the log string.</param>
        public static void Write(TraceLevel traceLevel, string message, Exception exception, string owner = DEFAULT_OWNER)
        {
            if (!initialized)
                return;

            if ((TraceLevel)Enum.Parse(typeof(TraceLevel), tracerDataSet.TracingOptions[0].Level, true) == TraceLevel.Off ||
                 traceLevel == TraceLevel.Off)
                return;

            // The whole message is built and forwarded while this lock is held, and the nested
            // Write takes it again on the same thread.
            lock (writeLockObj)
            {
                StringBuilder messageBuilder = new StringBuilder(message);

                if (exception != null)
                {
                    // Sections run from the outer exception down through each inner one: if A
                    // wraps B and B wraps C, three sections appear in the order A, B, C.
                    AppendExceptionString(messageBuilder, exception, "Received an exception. Details:");
                    for (Exception innerException = exception.InnerException; innerException != null; innerException = innerException.InnerException)
                    {
                        AppendExceptionString(messageBuilder, innerException, "Inner exception details");
                    }
                    if (exception is ReflectionTypeLoadException)
                    {
                        // Each loader exception gets its own section. Null entries are skipped by
                        // AppendExceptionString.
                        foreach (Exception engineException in (exception as ReflectionTypeLoadException).LoaderExceptions)
                        {
                            AppendExceptionString(messageBuilder, engineException, "Loader exception details");
                        }
                    }
                }


                // The caller found by getLastStackFrame is the one that called this overload,
                // because every Tracer frame is skipped.
                Write(traceLevel, messageBuilder.ToString(), owner);
            }
        }

        /// <summary>
        /// Appends a block of header, type, message and stack trace, each on its own line and
        /// starting on a new line. It appends nothing if the builder or the exception is null, and
        /// a null header becomes empty.
        /// </summary>
        private static void AppendExceptionString(StringBuilder messageBuilder, Exception exception, string header)
        {
            if (messageBuilder == null ||
                exception == null)
                return;

            if (header == null)
                header = String.Empty;

            messageBuilder.Append(Environment.NewLine);
            messageBuilder.Append(header);
            messageBuilder.Append(Environment.NewLine);
            messageBuilder.Append("Exception Type: ");
            messageBuilder.Append(exception.GetType().FullName);
            messageBuilder.Append(Environment.NewLine);
            messageBuilder.Append("Exception message: ");
            messageBuilder.Append(exception.Message);
            messageBuilder.Append(Environment.NewLine);
            messageBuilder.Append("Stack trace: ");
            messageBuilder.Append(exception.StackTrace);
        }

        /// <summary>
        /// Builds the same four-part block as a single string, without a leading line break, and
        /// writes it at ERROR.
        /// </summary>
        private static void WriteException(Exception exception, string header)
        {
            if (exception == null)
                return;

            if (header == null)
                header = String.Empty;

            string message = header + Environment.NewLine +
                            "Exception Type: " + exception.GetType().FullName + Environment.NewLine +
                            "Exception message: " + exception.Message + Environment.NewLine +
                            "Stack trace: " + exception.StackTrace;
            Write(TraceLevel.ERROR, message);

        }

        /// <summary>
        /// Write to the log the specified message, trace level and method's values.
        /// </summary>
        /// <param name="traceLevel">The tracing level to write.</param>
        /// <param name="message">The message message to write to the log.</param>
        /// <param name="methodParametersValues">Method parameters values</param>
        /// <param name="owner">the owner of the log string.</param>
        public static void Write(TraceLevel traceLevel, string message, object[] methodParametersValues, string owner = DEFAULT_OWNER)
        {
            if (!initialized)
                return;

            if ((TraceLevel)Enum.Parse(typeof(TraceLevel), tracerDataSet.TracingOptions[0].Level, true) == TraceLevel.Off ||
                 traceLevel == TraceLevel.Off)
                return;

            // A null values array logs the plain message with no parameter text.
            if (methodParametersValues == null)
            {
                Write(traceLevel, message);
                return;
            }

            var methodParametersString = "Method parameters - ";
            // Frame 1 of a new stack trace is the method that called this overload. Its declared
            // parameters are matched by position with the values.
            System.Reflection.ParameterInfo[] parametersInfo = new StackTrace().GetFrame(1).GetMethod().GetParameters();


            // When the counts differ, the message is written without the parameters.
            if (methodParametersValues.Length != parametersInfo.Length)
            {
                Write(traceLevel, message, owner);
                return;
            }

            string addToMessage = string.Empty;
            // For Foo(int count, string label) called with {3, "x"}, the text becomes "count = 3;
            // label = x;  ". A null value is shown as "name = null;  ".
            for (int i = 0; i < methodParametersValues.Length; i++)
            {
                if (methodParametersValues[i] == null)
                    methodParametersString += parametersInfo[i].Name + " = null;  ";
                else
                {
                    // A value whose runtime type is not exactly the declared type is left out
                    // without notice, for example a derived instance passed for a base-typed
                    // parameter, or a boxed int for a long parameter.
                    if (parametersInfo[i].ParameterType == methodParametersValues[i].GetType())
                        methodParametersString += parametersInfo[i].Name + " = " + methodParametersValues[i].ToString() + ";  ";
                }
            }


            // The parameter text follows the message after seven spaces.
            Write(traceLevel, message + "       " + methodParametersString, owner);
        }
        
        /// <summary>
        /// Sends one failed OCR read, with the image and clip, straight to the service on the
        /// calling thread instead of through the queue. It needs OCR reporting enabled and remote
        /// reporting active.
        /// </summary>
        public static void Write(string bitmapPath, Rectangle clip, string readOcr, string expectedOcr, int score, string component, string method)
        {
            if (!initialized)
                return;

            if ((TraceLevel)Enum.Parse(typeof(TraceLevel), tracerDataSet.TracingOptions[0].Level, true) == TraceLevel.Off)
                return;

            if (!tracerDataSet.TracingOptions[0].EnableOcrReporting || !remoteReportingActive)
                return;

            // For example, "abc" read where "ABC" was expected is skipped, and so is a score of
            // 59. "AB1" against "ABC" with a score of 75 is sent.
            if (string.Compare(readOcr,expectedOcr,true) == 0 || score < 60)   //if the scores are equal or below 60, don't care.
                return;
            
            // The thread's name, or its managed ID when it has no name.
            string threadName = Thread.CurrentThread.Name != null ? Thread.CurrentThread.Name : Thread.CurrentThread.ManagedThreadId.ToString();
            // Loaded before the try, so an unreadable image throws to the caller. Once loaded, it
            // is disposed after the send whatever the outcome.
            Bitmap bitmap = new Bitmap(bitmapPath);
            try
            {
                // The context is read from the file tail at this moment, and the level is sent as
                // "RemoteReport".
                remoteReportService.ReportFailedOcr(DateTime.Now,
                            TraceLevel.RemoteReport.ToString(),
                            Environment.MachineName,
                            Environment.UserDomainName,
                            name,
                            applicationVersion,
                            threadName,
                            component,
                            method,
                            getLogContext(),
                            readOcr,
                            expectedOcr,
                            bitmap,
                            clip);
            }
            catch (Exception ex)
            {
                WriteTracerLog("Error while remote reporting, de-activating remote reporting", ex);
                // A failure here also stops the queued reports, because the worker checks the same
                // flag.
                remoteReportingActive = false;
            }
            finally
            {
                if (bitmap != null)
                    bitmap.Dispose();
            }
        }

        #region Complete write members

        /// <summary>
        /// Write to the log a message, tracing level and a component name, function name, line number,
        /// module name, process ID, thread id, thread name.
        /// </summary>
        /// <param name="traceLevel">The tracing level to write.</param>
        /// <param name="component">The name of the component of the message.</param>
        /// <param name="message">The message message to write to the log.</param>
        /// <param name="functionName">The name of the function which enclosing the line of the message.</param>
        /// <param name="lineNumber">The line number of the message.</param>
        /// <param name="moduleName">The name of the module which enclosing the line of the message.</param>
        /// <param name="processId">The ID of the Operating System process name.</param>
        /// <param name="threadId">The ID of the thread.</param>
        /// <param name="threadName">The name of the thread.</param>
        /// <param name="owner">the owner of the log string.</param>
        public static void Write(TraceLevel traceLevel, string component, string message, string functionName, int lineNumber,
                                string moduleName, int processId, int threadId, string threadName, string owner = DEFAULT_OWNER)
        {
            if (!initialized)
                return;

            if ((TraceLevel)Enum.Parse(typeof(TraceLevel), tracerDataSet.TracingOptions[0].Level, true) == TraceLevel.Off ||
                 traceLevel == TraceLevel.Off)
                return;

            // The global level, which a component row may replace below.
            TraceLevel tracingLevel = (TraceLevel)Enum.Parse(typeof(TraceLevel), tracerDataSet.TracingOptions[0].Level, true);

            // Without component tracing, the global level alone decides. With it, the first
            // component row whose Name occurs in the component replaces the level, and that can
            // raise it or lower it. For example, with global WARN (4) and a row "Net" at DEBUG
            // (17), an INFO (16) line from "App.Net.Client" passes.
            if (!tracerDataSet.TracingOptions[0].EnableComponentTracing && traceLevel > tracingLevel)
                return;
            else
                if (tracerDataSet.TracingOptions[0].EnableComponentTracing)
                {
                    GetComponentTraceLevel(component, ref tracingLevel);
                }

            // Lower enum values are more severe, so a line passes when its value is not above the
            // effective level.
            if (traceLevel > tracingLevel)
                return;

            // One reading of the clock, used for both the numeric stamp and the local time text.
            DateTime now = DateTime.Now;
            // Seconds and microseconds as a decimal. GetLog reads this stamp back from the text
            // after '^'.
            string GALDARIODate = ToGaldarioUtcDate(now).ToString();
            // Layout: owner ": ^" stamp " (" local time ") !" level " -" component, then " <p: t:
            // T: M: F: L:>" and the message. GetLog reads the stamp between '^' and '!' up to the
            // first space.
            string traceString = owner + ": ^" + GALDARIODate + " (" + now.ToString("dd'/'MMM'/'yy H:mm:ss:fff") + ") !" +
                                traceLevel.ToString() + " -" + component + " <p:" + processId + " t:" + threadId + " T:" + threadName +
                                " M:" + moduleName + " F:" + functionName + " L:" + lineNumber + ">" + message;

            //print to Tracer log
            lock (writeLockObj)
            {
                // Enqueued under the lock and signalled outside it, so the worker can take the
                // lock as soon as it wakes.
                traces.Enqueue(traceString);
            }
            tracesWaitHandle.Set();

            //print to remote reporting, leaving out the reporting thread's own messages, which
            //would otherwise be reported in an endless loop
            if (remoteReportingActive && Thread.CurrentThread.Name != REMOTE_REPORTING_THREAD_NAME)
            {
                TracerDataSet.RemoteReportingOptionsRow remoteReportingOptions = tracerDataSet.RemoteReportingOptions[0];

                TraceLevel reportOverLevel = (TraceLevel)Enum.Parse(typeof(TraceLevel),
                                                                    remoteReportingOptions.ReportOverLevel, true);

                // Sent when the line's level is at or more severe than ReportOverLevel. With ERROR
                // (3) as the threshold, FATAL and ERROR are reported but WARN is not.
                if (traceLevel <= reportOverLevel)
                {
                    // Read on the writing thread from the file on disk. This line is still queued,
                    // so the context holds only what the worker had already written.
                    string logContext = getLogContext();

                    // Timestamp is a second call to DateTime.Now, not the value stamped into the
                    // trace line.
                    RemoteReport report = new RemoteReport
                    {
                        Timestamp = DateTime.Now,
                        TraceLevel = traceLevel.ToString(),
                        MachineName = Environment.MachineName,
                        UserName = Environment.UserName,
                        ApplicationName = name,
                        ApplicationVersion = applicationVersion,
                        ThreadName = threadName,
                        Component = component,
                        FunctionName = functionName,
                        Message = message,
                        LogContext = logContext
                    };

                    lock (remoteReportLock)
                    {
                        remoteReports.Enqueue(report);
                    }

                    // Wakes the reporting loop. The report itself was enqueued under the lock
                    // above.
                    remoteReportEvent.Set();
                }
            }
        }

        #endregion

        /// <summary>
        /// Writes to the trace a given pre-formatted message, without any additional information. This is usefull to record such as ARXLM, DEMs and debug buffers. 
        /// </summary>
        /// <param name="message">Message to write.</param>
        public static void WriteExtrnalBlock(string message)
        {
            // Writes text directly, with no prefix, no queue and no level check. Only a started
            // session is required.
            if (!initialized)
                return;

            lock (writeLockObj)
            {
                // Dropped without notice while the writer is closed, whereas queued lines would
                // wait.
                if (streamWriter == null || streamWriter.BaseStream == null) return;
                System.Diagnostics.Trace.WriteLine(message);
                // A block with several line breaks advances the line count by all of them.
                currentLineNumber += countLines(message);
            }
        }

        public static void WriteUnhandledError(Exception ex)
        {
            // Logged at FATAL with the whole exception chain. The recorded caller is the method
            // that called WriteUnhandledError.
            Write(TraceLevel.FATAL, "Unhandled exception detected", ex);
        }

        public static void ClearLog()
        {
            // The file is deleted between closing and reopening the writer, under writeLockObj so
            // the worker does not see the closed writer. AddTraceListener then creates a new file
            // in Append mode.
            if (!initialized)
                StartSession();
            lock (writeLockObj)
            {
                RemoveTraceListener();
                // Removes the closed file so that AddTraceListener, opening in Append mode, starts
                // an empty one.
                File.Delete(traceFilePath);
                // If this fails, the error is in Tracer.log, and queued lines wait until a later
                // writer is opened.
                AddTraceListener();
            }
        }

        #endregion        

        #endregion
        #region Private Members

        #region Init members
        private static void LoadConfigoration(string configurationFilePath)
        {
            // A fresh dataset each time, so no options carry over from an earlier session.
            tracerDataSet = new TracerDataSet();

            //if the configuration file doesn't exist or is too old, copy it in from the resource file.
            if ((!File.Exists(configurationFilePath)) ||
                (File.GetLastWriteTime(configurationFilePath) < new DateTime(2012, 6, 7)))
            {
                // Writes the embedded default configuration, replacing a file last written before
                // the fixed cutoff. Local edits in such a file are lost.
                using (StreamWriter sw = new StreamWriter(configurationFilePath))
                {
                    sw.Write(Resources.TracerConfiguration);
                }
            }

            // The read must come before AdjustLegacyTraceLevels, which inspects the loaded rows.
            tracerDataSet.ReadXml(configurationFilePath);
            // May rewrite the configuration file with upgraded level names.
            AdjustLegacyTraceLevels(configurationFilePath);
        }

        /// <summary>
        /// Checks the global level, the report threshold and every component row, changing only
        /// those that fail to parse. The file is saved only when at least one changed.
        /// </summary>
        private static void AdjustLegacyTraceLevels(string configurationFilePath)
        {
            string newLevel;
            bool requiredAdjust = false;

            if (TraceLevelAdjustingRequired(tracerDataSet.TracingOptions[0].Level, out newLevel))
            {
                tracerDataSet.TracingOptions[0].Level = newLevel;
                requiredAdjust = true;
            }

            if (TraceLevelAdjustingRequired(tracerDataSet.RemoteReportingOptions[0].ReportOverLevel, out newLevel))
            {
                tracerDataSet.RemoteReportingOptions[0].ReportOverLevel = newLevel;
                requiredAdjust = true;
            }

            foreach (TracerDataSet.ComponentTraceDataTableRow componentTraceRow in tracerDataSet.ComponentTraceDataTable.Rows)
            {
                if (TraceLevelAdjustingRequired(componentTraceRow.Level, out newLevel))
                {
                    componentTraceRow.Level = newLevel;
                    requiredAdjust = true;
                }
            }

            if (requiredAdjust)
            {
                // Saves the whole dataset back, so the next load needs no upgrade.
                tracerDataSet.WriteXml(configurationFilePath);
            }
        }

        /// <summary>
        /// Returns false when the text already parses, ignoring case, as a TraceLevel name or
        /// number. Otherwise it maps older names and returns true.
        /// </summary>
        private static bool TraceLevelAdjustingRequired(string level, out string newLevel)
        {
            // Value kept for names the switch does not know, and when parsing throws on null.
            newLevel = "INFO";
            try
            {
                // Enum.Parse also accepts any numeric text, so "99" counts as valid here and no
                // adjustment is made.
                Enum.Parse(typeof(TraceLevel), level, true);
                return false;
            }
            catch (Exception)
            {
                //the in the configuration file was in an old format - we will update it.
                switch (level)
                {
                    // The switch is case-sensitive, so "warning" in lowercase fails both the parse
                    // and these cases and becomes INFO.
                    case "Trace2":
                        newLevel = TraceLevel.DEBUG.ToString();
                        break;
                    case "Trace1":
                        newLevel = TraceLevel.INFO.ToString();
                        break;
                    // "ApiEX" and "Api" both map to API_ENTER.
                    case "ApiEX":
                        newLevel = TraceLevel.API_ENTER.ToString();
                        break;
                    case "Api":
                        newLevel = TraceLevel.API_ENTER.ToString();
                        break;
                    case "Warning":
                        newLevel = TraceLevel.WARN.ToString();
                        break;
                    case "Error":
                        newLevel = TraceLevel.ERROR.ToString();
                        break;
                    case "Fatal":
                        newLevel = TraceLevel.FATAL.ToString();
                        break;
                    default:
                        newLevel = TraceLevel.INFO.ToString();
                        break;
                }
                return true;
            }
        }
        #endregion

        #region Listener members
        private static bool AddTraceListener()
        {
            try
            {
                // Append mode, shared for reading and writing, so getLogContext and GetLog can
                // read the file while it is open.
                streamWriter = new StreamWriter(new FileStream(traceFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                // Each line reaches the file at once, which the size check through
                // BaseStream.Length and the context reads depend on.
                streamWriter.AutoFlush = true;
                // The listener name "MyListener" is the key RemoveTraceListener removes by.
                textWriterTraceListener = new TextWriterTraceListener(streamWriter, "MyListener");
                System.Diagnostics.Trace.Listeners.Add(textWriterTraceListener);
                return true;
            }
            catch (Exception exception)
            {
                // Returns false instead of throwing, so StartSession can retry and RollTraceFile
                // can go on.
                WriteTracerLog("failed to add trace listener", exception);
                return false;
            }
        }

        private static void RemoveTraceListener()
        {
            // Closed under writeLockObj, so the worker never writes to a writer that is half
            // closed.
            lock (writeLockObj) { if (streamWriter != null) streamWriter.Close(); }

            // Removed by name, after the close.
            System.Diagnostics.Trace.Listeners.Remove("MyListener");
        }

        /// <summary>
        /// Writes a banner of local time, application name, version and configured level between
        /// dashed lines. It does nothing unless initialized has already been set.
        /// </summary>
        private static void WriteLogHeader(string applicationName, string version, string traceLevel)
        {
            if (!initialized)
                return;

            string message = System.Environment.NewLine +
                            "        ---------------------------------------------------------------------------------------" + Environment.NewLine +
                            "        " + DateTime.Now.ToString() + " Application: " + applicationName + " Version: " + version + " Trace Level: " + traceLevel + Environment.NewLine +
                            "        ---------------------------------------------------------------------------------------" + Environment.NewLine;

            WriteExtrnalBlock(message);
        }

        /// <summary>
        /// Counts "\n" characters and adds one: "a\r\nb" gives 2, and a message with no line break,
        /// including an empty one, gives 1.
        /// </summary>
        private static int countLines(string message)
        {
            int lines = 1;
            foreach (char c in message)
            {
                if (c == '\n') lines++;
            }
            return lines;
        }
        #endregion

        #region component tracing members
        private static void GetCallingMethodInfo(out string methodName, out string componentName)
        {
            StackTrace stackTrace = new StackTrace();
            // Frame 2 skips this method and its caller. If A calls B and B calls this, the result
            // is A.
            StackFrame frame = stackTrace.GetFrame(2);
            MethodBase method = frame.GetMethod();

            methodName = method.Name;
            componentName = method.ReflectedType.FullName;
        }

        /// <summary>
        /// Sets the new tracing levels for a given component .
        /// </summary>
        /// <param name="componentName">The name of the component to change tracing levels for.</param>
        /// <param name="newTracingLevel">New tracing levels for this component.</param>
        public static void SetComponentTraceLevel(string componentName, TraceLevel newTracingLevel)
        {
            // The first row whose Name occurs in componentName is changed, for example "Net"
            // matches "App.Network". Only the in-memory row changes; the XML file is not saved.
            foreach (TracerDataSet.ComponentTraceDataTableRow row in tracerDataSet.ComponentTraceDataTable.Rows)
            {
                if (componentName.Contains(row.Name))
                {
                    row.Level = newTracingLevel.ToString();
                    return;
                }
            }

            // Thrown when no row matches, so nothing is changed.
            throw new ArgumentException("the component name: " + componentName + " doesn't exist in the configuration components list");
        }

        private static void GetComponentTraceLevel(string componentName, ref TraceLevel tracingLevel)
        {
            // Rows are tried in table order and the first substring match wins. With no match the
            // level is left as passed in.
            foreach (TracerDataSet.ComponentTraceDataTableRow row in tracerDataSet.ComponentTraceDataTable.Rows)
            {
                if (componentName.Contains(row.Name))
                {
                    // Like the other parses, this one ignores case, as AdjustLegacyTraceLevels
                    // keeps lowercase level names.
                    tracingLevel = (TraceLevel)Enum.Parse(typeof(TraceLevel), row.Level, true);
                    return;
                }
            }
        }

        #endregion

        private static StackFrame getLastStackFrame()
        {
            // Skips this method's own frame and captures file and line information.
            StackTrace stackTrace = new StackTrace(1, true);

            StackFrame frame = null;
            for (int i = 0; i<stackTrace.FrameCount; i++)
            {
                frame = stackTrace.GetFrame(i);
                string typeName = frame.GetMethod().ReflectedType.FullName;
                // This test must come before the "Tracer" one, because the wrapper's name lacks
                // "Tracer" and would otherwise be returned as the caller. Two frames further out
                // is its caller's caller.
                if (typeName.Equals("Log.Logger") && stackTrace.FrameCount > (i + 2))
                    return stackTrace.GetFrame(i + 2);

                // Any type whose full name contains "Tracer", not only this class, is treated as
                // part of the Tracer and skipped.
                if (!typeName.Contains("Tracer"))
                    return frame;
            }

            return null;
        }

        private static string getLogContext()
        {
            try
            {
                // Opened for reading with read-write sharing, so this works while the listener has
                // the file open.
                FileStream fs = new FileStream(traceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // At most logContextSize bytes, or the whole file if it is smaller. With a size of
                // 4096 and a 10000-byte file, reading starts at offset 5904.
                int toRead = logContextSize > fs.Length ? (int)fs.Length : logContextSize;

                fs.Seek(-toRead, System.IO.SeekOrigin.End);

                StreamReader sr = new StreamReader(fs);
                string context = sr.ReadToEnd();
                sr.Close();

                int newLineIndex = context.IndexOf(Environment.NewLine);

                // This skips the first, likely partial, line of the tail and its line end, which
                // is "\r\n" on Windows and "\n" under Mono on Linux.
                return context.Substring(newLineIndex + Environment.NewLine.Length);
            }
            catch (Exception ex)
            {
                // Any read error is logged with an empty message, and an empty context is sent.
                WriteTracerLog("", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes down to a specific tracer log.
        /// </summary>
        /// <param name="message">A message representing the data being traced down.</param>
        /// <param name="exception">An exception to trace down.</param>
        private static void WriteTracerLog(string message, Exception exception)
        {
            lock (tracerlogLockObj)
            {
                try
                {
                    // Opens in append mode, creating the file if needed, and closes it again on
                    // every call.
                    StreamWriter sw = new StreamWriter(System.IO.Path.Combine(SessionPath, TRACER_LOG_FILE_NAME), true);
                    sw.WriteLine(DateTime.Now.ToString() + " " + message);
                    if (exception != null)
                    {
                        // Only the first inner exception's message is added, joined directly after
                        // the outer message.
                        string innerExceptionMessage = ((exception.InnerException != null) ? "InnerException message: " + exception.InnerException.Message : string.Empty);
                        sw.WriteLine("Exception message: " + exception.Message + innerExceptionMessage);
                        sw.WriteLine("Stack trace: " + exception.StackTrace);
                    }
                    sw.Close();
                }
                catch { }
            }
        }
        #endregion

        #region trace file rolling

        /// <summary>
        /// Rolling the trace file so the contents of the current file will be kept in a different file
        /// and be replaced with a fresh one.
        /// </summary>
        private static void RollTraceFile()
        {
            try
            {
                // The writer is closed before the renames, so the current file is not held open by
                // this process.
                RemoveTraceListener();

                #region delete extra files. i.e. last files
                List<string> traceFiles = GetTraceFiles();
                // Ordered by TraceFileComparer. The positions in this order decide which files are
                // deleted and which number each file gets.
                traceFiles.Sort(new TraceFileComparer());
                int numberOfFiles = tracerDataSet.TracingOptions[0].NumberOfFiles;
                // Entries from index NumberOfFiles to the end are deleted, last first. With 5
                // files and a limit of 3, entries 4 and 3 go. A failed delete is logged, and the
                // entry is still removed from the list.
                if (traceFiles.Count > numberOfFiles)
                {
                    for (int i = traceFiles.Count - 1; i >= numberOfFiles; i--)
                    {
                        try
                        {
                            File.Delete(traceFiles[i]);
                        }
                        catch (Exception ex)
                        {
                            WriteTracerLog("error while deleting file " + traceFiles[i], ex);
                        }

                        traceFiles.Remove(traceFiles[i]);
                    }
                }
                #endregion

                #region rolling files
                const int MAX_RETRIES = 3;

                // Each remaining entry at index i is renamed to name.(i+1).log, working from the
                // last index down. With three files, index 2 becomes name.3.log, then index 1
                // becomes name.2.log, then index 0 becomes name.1.log.
                for (int i = traceFiles.Count - 1; i >= 0; i--)
                {
                    FileInfo currentTraceFile = new FileInfo(traceFiles[i]);
                    string newName = Path.Combine(currentTraceFile.DirectoryName, name + "." + (i + 1) + EXTENSION_NAME);

                    int retry = 0;

                    // Each rename is tried up to three times, 100 ms apart, and every failed
                    // attempt is logged.
                    while (retry < MAX_RETRIES)
                        try
                        {
                            currentTraceFile.MoveTo(newName);
                            break;
                        }
                        catch (Exception ex)
                        {
                            WriteTracerLog("failed moving " + currentTraceFile.FullName + " to " + newName + ". retries counter is " + retry, ex);
                            if (retry >= MAX_RETRIES)
                                throw new Exception("failed moving " + currentTraceFile.FullName + " to " + newName + " after " + MAX_RETRIES + " retries");

                            retry++;
                            Thread.Sleep(100);

                        }
                }
                #endregion

                // Reopens traceFilePath. Its old content has been renamed, so a new file is
                // created.
                AddTraceListener();
                currentLineNumber = 0;
            }
            catch (Exception ex)
            {
                // If this is reached before AddTraceListener, the writer stays closed and the
                // worker leaves lines queued until ClearLog or a new session opens one.
                WriteTracerLog("Tracer file rolling failure", ex);
            }
        }

        /// <summary>
        /// Number after the last dot of the name without its extension: "Player.3.log" gives 3.
        /// "Player.log" leaves "Player", which does not parse, so the result is 0, as for any parse
        /// failure.
        /// </summary>
        public static int GetFileNumber(string name)
        {
            try
            {
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(name);
                string fileNumber = fileNameWithoutExtension.Substring(fileNameWithoutExtension.LastIndexOf('.') + 1);
                return int.Parse(fileNumber);
            }
            catch
            {

                return 0;
            }
        }

        private static List<string> GetTraceFiles()
        {
            List<string> filesList = new List<string>();

            // Top folder only. The pattern also matches other files whose names start with the log
            // name, such as PlayerX.log.
            filesList.AddRange(Directory.GetFiles(SessionPath, name + "*.log"));

            return filesList;
        }

        #endregion

        #region Performance Counters

        private static void performanceCountersTimerCallback(Object state)
        {
            // Stays off for good after a setup failure.
            if (performanceCountersDisabled) return;

            try
            {
                // Random pause before sampling, which spreads ticks out when several processes
                // sample the same counters.
                Thread.Sleep(random.Next(1000, 5000));
                StringBuilder performanceCountersReadings = new StringBuilder();

                foreach (PerformanceCounter pc in performanceCounters)
                {
                    if (pc != null)
                    {
                        // Writes "name, value, " for each counter, with the value truncated to an
                        // integer.
                        performanceCountersReadings.Append(pc.CounterName + ", " + (int)pc.NextValue() + ", ");
                    }
                }
                int maxFileSize = tracerDataSet.PerformanceCountersOptions[0].MaxFileSize;

                using (StreamWriter sw = new StreamWriter(performanceCountersFile, true))
                {
                    // One CSV row: log name, local time, then the name and value pairs, ending
                    // with ", ".
                    sw.WriteLine(name + ", " + DateTime.Now.ToString() + ", " + performanceCountersReadings.ToString());
                }

            }
            catch { }
        }

        #endregion

        #region GetLog Members

        /// <summary>
        /// Looks through the session's trace files for stamped lines between start and end, and
        /// copies matching files into saveToDir under renumbered names. It does nothing unless a
        /// session has started.
        /// </summary>
        public static void GetLog(string saveToDir, DateTime start, DateTime end)
        {
            if (!initialized)
                return;
            
            //Get all active Trace files.
            var traceFiles = GetTraceFiles();
            //Remove old Tracer.logs
            var oldTracer = traceFiles.FirstOrDefault(f => f.EndsWith(TRACER_LOG_FILE_NAME));
            // If no path ends in Tracer.log, Remove is given null and the list is unchanged.
            traceFiles.Remove(oldTracer);
            
            //Reverse file paths from most recent Creation to oldest
            traceFiles = traceFiles.OrderByDescending(f => new FileInfo(f).CreationTime).ToList();
            
            //Move the most recent file to the end of the list
            traceFiles.Add(traceFiles[0]);
            traceFiles.RemoveAt(0);

            string savedLogPath = System.IO.Path.Combine(saveToDir, string.Format("ServerLog{0}-{1}.log", start.ToString("dd-MMM-yyyy HH.mm.ss"), end.ToString("dd-MMM-yyyy HH.mm.ss")));
            
            // The bounds are converted into the same decimal scale as the stamps in each line, so
            // the two compare directly.
            decimal startLogDate = ToGaldarioUtcDate(start);
            decimal endLogDate = ToGaldarioUtcDate(end);

            // This matches a word, a colon, one space, then '^' followed by ten digits, a dot and
            // six digits. That is the seconds.microseconds shape that ToGaldarioUtcDate produces,
            // so parsed values can be compared with startLogDate and endLogDate.
            Regex rgx = new Regex(@"\w*\:\040{1}\^\d{10}\.\d{6}");

            List<string> linesBeforeStamp = new List<string>();

            // One-based position in the reordered list. It becomes the number in each output file
            // name.
            int fileIndexer = 0;
            foreach (string file in traceFiles)
            {
                // Numbered before the file is checked, so skipped files still use up their
                // position.
                fileIndexer++;
                try
                {                    
                    FileInfo logFile = new FileInfo(file);
                    //Not In Logging Range
                    if (start > logFile.LastWriteTime)
                        continue;

                    //Subset Logging Range
                    if (start < logFile.LastWriteTime)
                    {
                        bool startFound = false;
                        StreamWriter nextLogFile = null;

                        try
                        {
                            foreach (string line in File40.ReadLines(file))
                            {
                                // Once an output writer is open, every later line is copied
                                // whatever its stamp.
                                if(nextLogFile != null)
                                    nextLogFile.WriteLine(line);
                                else if (rgx.IsMatch(line))
                                {
                                    // The stamp is the text between '^' and '!' up to the first
                                    // space: "x: ^1234567890.123456 (..." gives 1234567890.123456.
                                    decimal lineDate = decimal.Parse(line.Substring(line.IndexOf('^') + 1, line.IndexOf('!') - line.IndexOf('^') - 1).Split(' ').First());
                                    // When the first stamped line checked lies strictly inside the
                                    // range, the whole file is copied to saveToDir and reading of
                                    // this file stops.
                                    if (!startFound &&  lineDate > startLogDate & lineDate < endLogDate)
                                    {
                                        string sessionLogFile = GenerateSessionFileName(file, fileIndexer);
                                        File.Copy(file, System.IO.Path.Combine(saveToDir, sessionLogFile));
                                        break;
                                    }
                                    if (startFound && lineDate > startLogDate & lineDate < endLogDate)
                                    {
                                        string sessionLogFile = GenerateSessionFileName(file, fileIndexer);
                                        nextLogFile = new StreamWriter(System.IO.Path.Combine(saveToDir, sessionLogFile), true);
                                        startFound = true;
                                        foreach (var l in linesBeforeStamp)
                                        {
                                            nextLogFile.WriteLine(l);
                                        }
                                        linesBeforeStamp.Clear();
                                        nextLogFile.WriteLine(line);
                                    }
                                    // After the first stamped line, startFound is true whether or
                                    // not that line matched, so unstamped lines are no longer
                                    // collected.
                                    startFound = true;
                                }
                                else if(!startFound)
                                {
                                    // Unstamped lines that come before the first stamp are held,
                                    // and written ahead of the first matching line when an output
                                    // writer opens.
                                    linesBeforeStamp.Add(line);
                                }
                            }
                        }
                        finally
                        {
                            if (nextLogFile != null)
                                nextLogFile.Close();
                        }
                    }
                }
                finally
                {
                    // After each file, any "<trace file>.copy" beside a listed trace file is
                    // deleted.
                    foreach (string traceFile in traceFiles)
                    {
                        if (File.Exists(traceFile + ".copy"))
                            File.Delete(traceFile + ".copy");
                    }
                }
            }
        }

        private static string GenerateSessionFileName(string file, int fileIndexer)
        {
            FileInfo fileInfo = new FileInfo(file);
            string sessionFileName;

            int number;
            // "Player.3.log" with an index of 2 splits into Player, 3 and log. Dropping "3" gives
            // "Player.log", then "Player". Formatting gives "Player.2..log", because Extension
            // keeps its dot.
            var splittedName = fileInfo.Name.Split('.');
            if (splittedName.Any(s => int.TryParse(s, out number)))
            {
                // Numeric dot-parts, such as the roll index, are dropped and fileIndexer is put in
                // their place, before the extension.
                sessionFileName = string.Format("{0}.{1}.{2}", Path.GetFileNameWithoutExtension(string.Join(".", splittedName.Where(s => !int.TryParse(s, out number)).ToArray())), fileIndexer.ToString(), fileInfo.Extension);

            }
            else
                sessionFileName = string.Format("{0}.{1}.{2}", fileInfo.Name.Remove(fileInfo.Name.Length - fileInfo.Extension.Length), fileIndexer.ToString(), fileInfo.Extension);

            // Collapses the double dot created by the extension's leading dot, so the examples
            // become Player.2.log and Player.1.log.
            return sessionFileName.Replace("..", ".");
        }

        private static decimal ToGaldarioUtcDate(DateTime dateTime)
        {
            // UTC ticks less a fixed tick offset. A tick is 100 ns.
            long t = (dateTime.ToUniversalTime().Ticks - 0x89f7ff5f7b58000L);
            string separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Whole seconds, the current culture's decimal separator, then the remainder divided
            // by 10 as six digits (microseconds). For t = 12,345,678 ticks this gives 1 and
            // 234567, so 1.234567, parsed back in the same culture.
            return decimal.Parse(((t / TimeSpan.TicksPerSecond) + separator + ((t % TimeSpan.TicksPerSecond) / 10L).ToString("D6")));
        }

        #endregion

        static void DeleteOldLogFiles(string logPath)
        {
            // Only the direct subfolders of the log root are examined.
            string[] folders = Directory.GetDirectories(logPath);
            CultureInfo culture = CultureInfo.InvariantCulture;
            foreach (string folder in folders)
            {
                try
                {
                    string sessionFolder = Path.GetFileName(folder);
                    // Removes the last dot part, which is the process ID that StartSession
                    // appends.
                    sessionFolder = sessionFolder.Remove(sessionFolder.LastIndexOf("."));
                    // Only whether parsing succeeds matters. Folders not named in the session
                    // format are never deleted.
                    DateTime result = DateTime.ParseExact(sessionFolder, "MMM-dd HH.mm.ss.fff", culture);
                }
                catch (Exception)
                {
                    continue;
                }
                var di = new DirectoryInfo(folder);
                // Deleted when the folder was last written more than DeleteLogsOlderThanDays days
                // ago; with 7, folders untouched for over a week go. Deletion errors are ignored.
                if (di.LastWriteTime < DateTime.Now - TimeSpan.FromDays(tracerDataSet.TracingOptions[0].DeleteLogsOlderThanDays))
                {
                    try
                    {
                        Directory.Delete(folder, true);
                    }
                    catch { }
                }
            }
        }

        public enum LevelResult
        {
            Pass = 0,
            Fail = 1,
            Warning = 2,
        }

        /// <summary>
        /// Lower numbers are more severe. A line passes when its value does not exceed the
        /// effective level, so INFO (16) lets through everything except DEBUG and HEXDUMP, and Off
        /// (0) disables writing. Configuration names are parsed ignoring case.
        /// </summary>
        public enum TraceLevel
        {
            Off = 0,
            /// <summary>
            /// The level name sent with failed OCR reports.
            /// </summary>
            RemoteReport = 1,
            FATAL = 2,
            ERROR = 3,
            WARN = 4,
            EVENT = 5,
            ASSERT = 6,
            PARAMS = 7,
            RETURN = 8,
            API_EXIT = 9,
            API_ENTER = 10,
            FN_EXIT = 11,
            FN_ENTER = 12,
            CB_EXIT = 13,
            CB_ENTER = 14,
            MIL = 15,
            INFO = 16,
            DEBUG = 17,
            HEXDUMP = 18,
        }
    }
}
