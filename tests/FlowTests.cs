/*
 * Tests the XML document FlowTracer builds. RunFlow drives one session through nested steps,
 * messages and a snapshot and returns the saved file; the tests then check its element tree, run
 * its linked XSLT stylesheet over it, and check LineTime's Unix time conversion.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using Xunit;

namespace GALDARIO.Utilities.Tests
{
    /// <summary>The test-flow XML, its stylesheet and LineTime.</summary>
    public class FlowTests
    {
        private static string RunFlow()
        {
            string folder = LogFiles.NewFolder();
            Tracer.StartSession(folder, "flow", LogFiles.Configuration(folder));
            // The flow session is started inside a Tracer session, and the test expects it to
            // create a bitmaps folder under Tracer.SessionPath.
            FlowTracer.StartSession("flow");
            Assert.True(Directory.Exists(Path.Combine(Tracer.SessionPath, "bitmaps")));

            FlowTracer.Write(Tracer.TraceLevel.INFO, "at the root", 1);
            FlowTracer.StartStep("outer step", 2);
            FlowTracer.Write(Tracer.TraceLevel.WARN, "in the outer step", 3);
            FlowTracer.StartStep("inner step", 4);
            FlowTracer.InsertSnapshot(Tracer.TraceLevel.INFO, "bitmaps/shot.png", 5);
            // EndStep closes the innermost open step first: this one ends the inner step as Pass
            // with keepexpanded true, the next ends the outer step as Fail.
            FlowTracer.EndStep(6, Tracer.LevelResult.Pass, true);
            FlowTracer.EndStep(7, Tracer.LevelResult.Fail, false);
            // This third EndStep has no step left to close; the test expects the tree unchanged by
            // it, with the root still ending in the later Message.
            FlowTracer.EndStep(8, Tracer.LevelResult.Warning, false);
            FlowTracer.Write(Tracer.TraceLevel.ERROR, "back at the root", 9);
            FlowTracer.EndSession();

            // Calls after EndSession must not reach the document, yet SaveXmlDocument still writes
            // exactly one file matching "flow *.xml", which Single enforces.
            FlowTracer.Write(Tracer.TraceLevel.ERROR, "after the end", 10);
            FlowTracer.StartStep("step after the end", 11);
            FlowTracer.SaveXmlDocument();
            return Directory.GetFiles(Tracer.SessionPath, "flow *.xml").Single();
        }

        [Fact]
        public void FlowTracer_NestsStepsMessagesAndSnapshots()
        {
            XElement root = XDocument.Load(RunFlow()).Root;

            Assert.Equal(new[] { "custom-parameters", "Message", "Step", "Message" }, root.Elements().Select(e => e.Name.LocalName));
            XElement outer = root.Element("Step");
            Assert.Equal("outer step", (string)outer.Attribute("text"));
            Assert.Equal("Fail", (string)outer.Attribute("stepResult"));
            Assert.Equal("false", (string)outer.Attribute("keepexpanded"));
            Assert.Equal("in the outer step", (string)outer.Element("Message").Attribute("text"));
            XElement inner = outer.Element("Step");
            Assert.Equal("Pass", (string)inner.Attribute("stepResult"));
            Assert.Equal("true", (string)inner.Attribute("keepexpanded"));
            Assert.Equal("bitmaps/shot.png", (string)inner.Element("Snapshot").Attribute("fileName"));
            // The custom-parameters block and its param children are skipped; every other entry
            // must carry line, timeString and a numeric time.
            foreach (XElement entry in root.Descendants().Where(e => e.Name != "custom-parameters" && e.Name != "param"))
            {
                Assert.NotNull(entry.Attribute("line"));
                Assert.NotNull(entry.Attribute("timeString"));
                Assert.True((long)entry.Attribute("time") > 1500000000);
            }
            Assert.True((long)inner.Attribute("endtime") >= (long)inner.Attribute("time"));
            Assert.NotNull(outer.Attribute("endtimeString"));
            Assert.Equal("back at the root", (string)root.Elements("Message").Last().Attribute("text"));
            // ToString covers the whole tree, so the message written after EndSession must appear
            // nowhere.
            Assert.DoesNotContain("after the end", root.ToString());
        }

        [Fact]
        public void TestFlowStylesheet_ShowsStepsAndMessages()
        {
            string flowFile = RunFlow();
            XmlDocument flow = new XmlDocument();
            flow.Load(flowFile);
            // The first quoted value in the document's only processing instruction is taken as the
            // stylesheet path; Single fails if there is none or more than one.
            string stylesheet = flow.ChildNodes.OfType<XmlProcessingInstruction>().Single().Data.Split('"')[1];

            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(stylesheet);
            StringWriter html = new StringWriter();
            transform.Transform(flow, null, html);

            Assert.Contains("inner step", html.ToString());
            Assert.Contains("in the outer step", html.ToString());
            Assert.Contains("<img src=\"bitmaps/shot.png\"", html.ToString());
        }

        [Fact]
        public void LineTime_ToUnixTimeKeepsWholeSeconds()
        {
            // One day past the Unix epoch plus 10.9 seconds gives 86400 + 10 = 86410, the 900
            // milliseconds dropped.
            Assert.Equal(86410, new LineTime(new DateTime(1970, 1, 2, 0, 0, 10, 900)).ToUnixTime());
        }
    }
}
