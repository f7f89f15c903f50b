/*
 * Tests call each Tracer write entry point and check what reaches its trace file. Every test
 * starts a new session in a fresh LogFiles folder, with optional configuration lines, before
 * writing. It then reads the file back through LogFiles.WaitFor with a condition on its text, and
 * only then asserts. Level filtering is checked for the global level, the Off level and
 * per-component levels. Exception details and parameter values are checked through a helper whose
 * argument arrays match its parameters only in some cases.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace GALDARIO.Utilities.Tests
{
    /// <summary>The Write overloads and the level filters.</summary>
    public class WritingTests
    {
        [Fact]
        public void Write_AllFormsReachTheLogInTheListenerLayout()
        {
            string folder = LogFiles.NewFolder();
            Tracer.StartSession(folder, "writing", LogFiles.Configuration(folder));

            // A console program's main thread has no name, as the layout's thread field expects.
            Thread unnamed = new Thread(WritePlain);
            // Join makes the unnamed thread's write finish before any of the following writes are
            // made.
            unnamed.Start();
            unnamed.Join();
            Tracer.Write(Tracer.TraceLevel.WARN, "Some.Component", "full message", "Function", 12, "Module.cs", 34, 56, "Worker", "Owner");
            Tracer.WriteUnhandledError(new InvalidOperationException("unhandled"));
            Tracer.WriteExtrnalBlock("EXTERNAL BLOCK");
            string log = LogFiles.WaitFor(Tracer.TraceFilePath, t => t.Contains("Unhandled exception detected") && t.Contains("plain message"));

            // The listener's own pattern names the MESSAGE, OWNER, LEVEL, COMPONENT and FUNCTION
            // groups, and Multiline lets it match each log line separately.
            Regex layout = new Regex(new GaldarioListener().TracerFormat, RegexOptions.Multiline);
            // Single fails if the plain message was matched zero times or more than once.
            Match plain = layout.Matches(log).Cast<Match>().Single(m => m.Groups["MESSAGE"].Value == "plain message");
            Assert.Equal("Streaminator", plain.Groups["OWNER"].Value);
            Assert.Equal("INFO", plain.Groups["LEVEL"].Value);
            // No component or function was passed, so the assertions expect the calling type's
            // full name and the calling method.
            Assert.Equal(typeof(WritingTests).FullName, plain.Groups["COMPONENT"].Value);
            Assert.Equal("WritePlain", plain.Groups["FUNCTION"].Value);
            Assert.Contains("Owner: ^", log);
            Assert.Contains("!WARN -Some.Component <p:34 t:56 T:Worker M:Module.cs F:Function L:12>full message", log);
            Assert.Contains("!FATAL", log);
            Assert.Contains("EXTERNAL BLOCK", log);
            // Once the Tracer's line counter equals the file's newline count, the assertion below
            // compares both values again.
            LogFiles.WaitFor(Tracer.TraceFilePath, t => Tracer.CurrentLineNumber == t.Count(c => c == '\n'));
            Assert.Equal(LogFiles.Read(Tracer.TraceFilePath).Count(c => c == '\n'), Tracer.CurrentLineNumber);
        }

        [Fact]
        public void Write_FiltersByLevelAndOff()
        {
            string folder = LogFiles.NewFolder();
            // With Level=WARN, INFO and Off entries are dropped while WARN passes.
            Tracer.StartSession(folder, "filtered", LogFiles.Configuration(folder, "Level=WARN"));
            Tracer.Write(Tracer.TraceLevel.INFO, "below the level");
            Tracer.Write(Tracer.TraceLevel.Off, "written as off");
            Tracer.Write(Tracer.TraceLevel.WARN, "at the level");
            string log = LogFiles.WaitFor(Tracer.TraceFilePath, "at the level");
            Assert.DoesNotContain("below the level", log);
            Assert.DoesNotContain("written as off", log);

            Tracer.StartSession(folder, "off", LogFiles.Configuration(folder, "Level=Off"));
            Tracer.Write(Tracer.TraceLevel.FATAL, "while off");
            // The waited-for condition should never hold, so this checks that even FATAL stays out
            // while the session level is Off.
            Assert.DoesNotContain("while off", LogFiles.WaitFor(Tracer.TraceFilePath, t => t.Contains("while off"), 2));
        }

        [Fact]
        public void Write_UsesComponentLevels()
        {
            string folder = LogFiles.NewFolder();
            // The component table raises WritingTests to debug, above the global WARN.
            Tracer.StartSession(folder, "components", LogFiles.Configuration(folder, "Level=WARN", "EnableComponentTracing=true",
                "<ComponentTraceDataTable><Name>WritingTests</Name><Level>debug</Level></ComponentTraceDataTable>"));

            Tracer.Write(Tracer.TraceLevel.DEBUG, "component debug");
            LogFiles.WaitFor(Tracer.TraceFilePath, "component debug");

            // Lowering the component to ERROR makes the following WARN entry drop even though the
            // global level allows it.
            Tracer.SetComponentTraceLevel(typeof(WritingTests).FullName, Tracer.TraceLevel.ERROR);
            Tracer.Write(Tracer.TraceLevel.WARN, "component warning");
            Tracer.Write(Tracer.TraceLevel.ERROR, "component error");
            // The error is written after the warning, so once the error appears, the warning's
            // absence shows it was filtered.
            Assert.DoesNotContain("component warning", LogFiles.WaitFor(Tracer.TraceFilePath, "component error"));

            // A component that is not in the table is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => Tracer.SetComponentTraceLevel("Unknown.Component", Tracer.TraceLevel.INFO));
        }

        [Fact]
        public void Write_AddsExceptionDetailsAndParameterValues()
        {
            string folder = LogFiles.NewFolder();
            Tracer.StartSession(folder, "details", LogFiles.Configuration(folder));

            Tracer.Write(Tracer.TraceLevel.ERROR, "caught", new ApplicationException("outer failure", new FormatException("inner failure")));
            WithParameters(5, null, 2.5);
            WithParameters(6, "mismatch", 0);
            string log = LogFiles.WaitFor(Tracer.TraceFilePath, "Method parameters");

            Assert.Contains("Received an exception. Details:", log);
            Assert.Contains("Exception Type: System.ApplicationException", log);
            Assert.Contains("Exception message: outer failure", log);
            Assert.Contains("Inner exception details", log);
            Assert.Contains("Exception message: inner failure", log);
            // For the call with 5, null and 2.5, the ratio goes in as a float against a double
            // parameter. Only count = 5 and text = null are therefore listed.
            Assert.Contains("with parameters       Method parameters - count = 5;  text = null;  ", log);
            // The mismatch call passes one value for three parameters, so no count = 6 appears.
            Assert.DoesNotContain("count = 6", log);
        }

        private static void WritePlain()
        {
            Tracer.Write(Tracer.TraceLevel.INFO, "plain message");
        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, whose parameters the values are
        /// compared with.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WithParameters(int count, string text, double ratio)
        {
            // A value whose type is not the parameter's own is left out; a count that differs
            // from the method's parameters writes the message alone.
            object[] values = text == "mismatch" ? new object[] { count } : new object[] { count, text, (float)ratio };
            Tracer.Write(Tracer.TraceLevel.INFO, "with parameters", values);
        }
    }
}
