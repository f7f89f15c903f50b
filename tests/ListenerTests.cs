/*
 * Checks that GaldarioListener, once added to Trace.Listeners, prints the tracer's ERROR lines to
 * the console with a timestamp and class name while INFO lines stay off it.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace GALDARIO.Utilities.Tests
{
    /// <summary>GaldarioListener shows the tracer's severe lines on the console.</summary>
    public class ListenerTests
    {
        [Fact]
        public void GaldarioListener_ShowsErrorsButNotInfo()
        {
            TextWriter console = Console.Out;
            StringWriter shown = new StringWriter();
            // Console output goes to a synchronized StringWriter so it can be read back after the
            // writes.
            Console.SetOut(TextWriter.Synchronized(shown));
            GaldarioListener listener = new GaldarioListener();
            System.Diagnostics.Trace.Listeners.Add(listener);
            try
            {
                string folder = LogFiles.NewFolder();
                Tracer.StartSession(folder, "listened", LogFiles.Configuration(folder));
                // A console program's main thread has no name, as the layout's thread field expects.
                Thread unnamed = new Thread(WriteBoth);
                unnamed.Start();
                unnamed.Join();
                // The test waits for the later INFO line to reach the log before checking what the
                // console got.
                LogFiles.WaitFor(Tracer.TraceFilePath, "info line");
            }
            finally
            {
                // Removed in finally so later tests neither print through this listener nor write
                // to the replaced console.
                System.Diagnostics.Trace.Listeners.Remove(listener);
                Console.SetOut(console);
            }

            // The expected line is a timestamp with a month abbreviation and milliseconds, then
            // the class name and the message.
            Assert.Matches(new Regex(@"^\d{2}/\w{3}/\d{2} \d{1,2}:\d{2}:\d{2}:\d{3} ListenerTests error line\r?$", RegexOptions.Multiline), shown.ToString());
            Assert.DoesNotContain("info line", shown.ToString());
        }

        private static void WriteBoth()
        {
            Tracer.Write(Tracer.TraceLevel.ERROR, "error line");
            Tracer.Write(Tracer.TraceLevel.INFO, "info line");
        }
    }
}
