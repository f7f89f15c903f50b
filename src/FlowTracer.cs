/*
 * Builds an XML test-flow document in memory and writes it to a file under Tracer.SessionPath,
 * styled by a testFlow.xsl found beside the calling assembly. StartSession or Initialize creates
 * the document with an inline DTD and a TestFlow root. Write, InsertSnapshot, StartStep and
 * EndStep then append Message, Snapshot and Step elements under a shared current node. Nothing
 * reaches disk until SaveXmlDocument or EndSession runs. StartStep descends into the new Step and
 * EndStep climbs back to its parent, so these calls must pair up, and all state is static, giving
 * one flow per process.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;


namespace GALDARIO.Utilities
{
    /// <summary>
    /// This class provides a test flow stream that can be read with the resources XSL/CSS.
    /// The test flow is generated in an XML format.
    /// </summary>
    public sealed class FlowTracer
    {
        /// <summary>
        /// Appended to the session name to form the flow file name.
        /// </summary>
        private const string EXTENSION_NAME = ".xml";

        /// <summary>
        /// Gate for every write method: while false they return without touching the document. It
        /// is set only after the document is fully built, and cleared again by StartSession and
        /// EndSession.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// Stays set after EndSession, so a later SaveXmlDocument writes to the same file again.
        /// </summary>
        private static string testFlowFilePath = string.Empty;
        /// <summary>
        /// Each Initialize that reaches its build step replaces this with a fresh document, so
        /// entries not yet saved are dropped.
        /// </summary>
        private static XmlDocument xmlDocument = null;
        /// <summary>
        /// Where new entries are appended: the TestFlow root, or the innermost Step still open.
        /// </summary>
        private static XmlNode currentNode = null;

        /// <summary>Gets the directory of the test flow file.</summary>
        public static string Path
        {
            // Returns an empty string before initialization and after EndSession, since both leave
            // the flag false.
            get { return (initialized) ? System.IO.Path.GetDirectoryName(testFlowFilePath): string.Empty; }
        }
                
        /// <summary>
        /// Starts the flow file linked with an application instance.
        /// If the file already exists it will be appended. To avoid this simply 
        /// call EndSession prior to a restart of the application. Each additional 
        /// start session will append a new test to the file.
        /// </summary>
        public static void Initialize(string name)
        {
            try
            {
                // A second call while a flow is active is refused and logged, so the existing
                // document and path stay in use; StartSession clears the flag first to force a
                // rebuild.
                if (initialized)
                {
                    Tracer.Write(Tracer.TraceLevel.ERROR, "Already initialized, cancling initialization request", "Streaminator");
                    return;
                }

                // For example, a name of "run" gives "run.xml" inside the session folder.
                testFlowFilePath = System.IO.Path.Combine(Tracer.SessionPath, name + EXTENSION_NAME);
                string sessionBitmapPath = System.IO.Path.Combine(Tracer.SessionPath, "bitmaps");

                 // Snapshot images go in a "bitmaps" folder beside the flow file, which is created
                 // once and then reused.
                 if (!Directory.Exists(sessionBitmapPath))
                     Directory.CreateDirectory(sessionBitmapPath);

                //
                // create an output stream that can be used from outside this module.
                //
                try
                {
                    xmlDocument = new XmlDocument();
                    // The XML declaration must be the document's first child, so it is added
                    // before anything else.
                    xmlDocument.AppendChild(xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null));
                    // The stylesheet instruction points at testFlow.xsl in the folder of the
                    // assembly that called Initialize, so a viewer opening the saved file can
                    // render it.
                    xmlDocument.AppendChild(xmlDocument.CreateProcessingInstruction("xml-stylesheet", "type='text/xsl' href=\"" + System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetCallingAssembly().Location), "testFlow.xsl") + "\""));

                    //
                    // Steps can be nested <step>inner steps</step>.
                    //
                    StringBuilder DTD = new StringBuilder();
                    // In this internal DTD subset, TestFlow and Step may hold any mix of Step,
                    // Message and Snapshot children in any order, which is what lets steps nest.
                    DTD.AppendLine("");
                    DTD.AppendLine("<!ELEMENT TestFlow (Step?,Message?,Snapshot?)*>");
                    DTD.AppendLine("<!ELEMENT Step  (Step?,Message?,Snapshot?)*>");
                    DTD.AppendLine("<!ELEMENT Message EMPTY >");
                    DTD.AppendLine("<!ELEMENT Snapshot EMPTY >");
                    DTD.AppendLine("<!ATTLIST Step  text CDATA #REQUIRED>");
                    DTD.AppendLine("<!ATTLIST Step  keepexpanded (true|false) #REQUIRED>");
                    DTD.AppendLine("<!ATTLIST Step  stepResult (Pass|Fail|Warning) #REQUIRED>");
                    DTD.AppendLine("<!ATTLIST Step  line CDATA #REQUIRED>");
                    DTD.AppendLine("<!ATTLIST Step  timeString CDATA #REQUIRED>");
                    DTD.AppendLine("<!ATTLIST Step  time CDATA #REQUIRED>");
                    DTD.AppendLine("<!ATTLIST Message traceLevel (FATAL|ERROR|WARN|EVENT|ASSERT|PARAMS|RETURN|API_EXIT|API_ENTER|FN_EXIT|FN_ENTER|CB_EXIT|CB_ENTER|MIL|INFO|DEBUG|HEXDUMP) #REQUIRED>");
                    DTD.AppendLine("<!ATTLIST Message text CDATA #REQUIRED>");
                    DTD.AppendLine("<!ATTLIST Message line CDATA #REQUIRED>");
                    DTD.AppendLine("<!ATTLIST Snapshot traceLevel (FATAL|ERROR|WARN|EVENT|ASSERT|PARAMS|RETURN|API_EXIT|API_ENTER|FN_EXIT|FN_ENTER|CB_EXIT|CB_ENTER|MIL|INFO|DEBUG|HEXDUMP) #REQUIRED>");
                    DTD.AppendLine("<!ATTLIST Snapshot fileName CDATA #REQUIRED>");
                    DTD.AppendLine("<!ATTLIST Snapshot line CDATA #REQUIRED>");
                    DTD.AppendLine("");
                    // The document type is inserted before the root element, because a DOCTYPE
                    // must precede the document element.
                    xmlDocument.AppendChild(xmlDocument.CreateDocumentType("TestFlow", null, null, DTD.ToString()));
                    // The root starts as the current node, so entries written before any StartStep
                    // land directly under TestFlow.
                    currentNode = xmlDocument.CreateElement("TestFlow");
                    xmlDocument.AppendChild(currentNode);
                    // Must run after currentNode is set, because the parameters block is appended
                    // to it.
                    addCustomParameters();
                    // Set last, so a failure anywhere above leaves tracing off and every write
                    // method becomes a no-op.
                    initialized = true;
                }
                catch (Exception)
                {
                    // A failure while building the document is logged and swallowed, and the flag
                    // stays false.
                    Tracer.Write(Tracer.TraceLevel.ERROR, "failed to add trace listener", "Streaminator");
                }
            }
            catch (Exception e)
            {
                // Failures while preparing the path or the bitmap folder land here; the caller
                // never sees an exception.
                Tracer.Write(Tracer.TraceLevel.ERROR, "Tracer initialization failure. Tracing will be disabled for process:" + Process.GetCurrentProcess().ProcessName + " ID: " + Process.GetCurrentProcess().Id, e, "Streaminator");
            }
        }

        /// <summary>Add environment parameters.</summary>
        private static void addCustomParameters()
        {
            // Collects two parameters under the root: the relative image folder and the absolute
            // folder of the calling assembly.
            XmlNode nodeCustomParameters = xmlDocument.CreateElement("custom-parameters");

            XmlElement directoryElement = xmlDocument.CreateElement("param");
            directoryElement.SetAttribute("name", "img-directory");
            directoryElement.SetAttribute("value", @"Bitmaps/");
            nodeCustomParameters.AppendChild(directoryElement);

            XmlElement galdarioFolderElement = xmlDocument.CreateElement("param");
            galdarioFolderElement.SetAttribute("name", "galdario-folder");
            galdarioFolderElement.SetAttribute("value", System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetCallingAssembly().Location));
            nodeCustomParameters.AppendChild(galdarioFolderElement);

            currentNode.AppendChild(nodeCustomParameters);
        }

        /// <summary>Start a new session. called once per process.</summary>
        public static void StartSession(string name)
        {
            // DateTime.Now.ToString contains '/' and ':', which Windows paths treat as a separator
            // or reject. They are swapped for '-' and '_', so 10:05:07 becomes 10_05_07 and each
            // session gets its own file name.
            name += " " + DateTime.Now.ToString().Replace('/','-').Replace(':','_');
            // Clearing the flag makes Initialize discard the current in-memory flow and build a
            // new one, so unsaved entries from the previous session are lost unless EndSession ran
            // first.
            initialized = false;
            Initialize(name);
        }

        /// <summary>End a session. called once per process.</summary>
        public static void EndSession()
        {
            // Saving comes before clearing the flag; after this, writes are ignored until the next
            // StartSession.
            SaveXmlDocument();
            initialized = false;
        }

        /// <summary>Save the document to disk.</summary>
        public static void SaveXmlDocument()
        {
            try
            {
                // Skips saving when no document was ever built. Save rewrites the file with the
                // whole document, so it can be called repeatedly during a run as a checkpoint.
                if (xmlDocument != null)
                    xmlDocument.Save(testFlowFilePath);
            }
            catch (Exception e)
            {
                // Save errors such as a bad path or a locked file are logged, not rethrown.
                Tracer.Write(Tracer.TraceLevel.ERROR, "failed to save the test flow to " + testFlowFilePath, e, "Streaminator");
            }
        }

        /// <summary> Once initialized with calling Initialize, use this method to write.</summary>
        public static void Write(Tracer.TraceLevel traceLevel, string message, int line)
        {
            // Writes are ignored before initialization or after EndSession.
            if (!initialized)
                return;

            // Produces an element such as <Message traceLevel="ERROR" text="..." line="42"
            // timeString="..." time="..."/> under the current node.
            XmlElement messageElement = xmlDocument.CreateElement("Message");
            XmlAttribute traceLevelAttribute = xmlDocument.CreateAttribute("traceLevel");
            traceLevelAttribute.Value = traceLevel.ToString();
            messageElement.Attributes.Append(traceLevelAttribute);

            XmlAttribute textAttribute = xmlDocument.CreateAttribute("text");
            textAttribute.Value = message;
            messageElement.Attributes.Append(textAttribute);

            XmlAttribute lineAttribute = xmlDocument.CreateAttribute("line");
            lineAttribute.Value = line.ToString();
            messageElement.Attributes.Append(lineAttribute);

            // An empty prefix gives the plain timeString and time attributes.
            SetTimeAttributes(messageElement, string.Empty);

            // Appended to the innermost open step, or to the root when no step is open.
            currentNode.AppendChild(messageElement);
        }

        /// <summary> Once initialized with calling Initialize, use this method to write.</summary>
        public static void InsertSnapshot(Tracer.TraceLevel traceLevel, string fileName, int line)
        {
            // Like Write, this is ignored when tracing is not initialized.
            if (!initialized)
                return;

            XmlElement snapshotElement = xmlDocument.CreateElement("Snapshot");
            XmlAttribute traceLevelAttribute = xmlDocument.CreateAttribute("traceLevel");
            traceLevelAttribute.Value = traceLevel.ToString();
            snapshotElement.Attributes.Append(traceLevelAttribute);

            XmlAttribute fileNameAttribute = xmlDocument.CreateAttribute("fileName");
            // The file name is stored as given, with no check that the image exists.
            fileNameAttribute.Value = fileName;
            snapshotElement.Attributes.Append(fileNameAttribute);

            XmlAttribute lineAttribute = xmlDocument.CreateAttribute("line");
            lineAttribute.Value = line.ToString();
            snapshotElement.Attributes.Append(lineAttribute);

            SetTimeAttributes(snapshotElement, string.Empty);

            currentNode.AppendChild(snapshotElement); 
        }

        /// <summary>
        /// Opens a nested step. The new Step element is appended where the next entry would go and
        /// then becomes the current node, so everything written until the matching EndStep lands
        /// inside it. Its stepResult and keepexpanded attributes are added only by EndStep.
        /// </summary>
        public static void StartStep(string message, int line)
        {
            if (!initialized)
                return;

            //
            // Create a new step node.
            //
            XmlElement stepElement = xmlDocument.CreateElement("Step");
            XmlAttribute textAttribute = xmlDocument.CreateAttribute("text");
            textAttribute.Value = message;
            stepElement.Attributes.Append(textAttribute);

            XmlAttribute lineAttribute = xmlDocument.CreateAttribute("line");
            lineAttribute.Value = line.ToString();
            stepElement.Attributes.Append(lineAttribute);

            SetTimeAttributes(stepElement, string.Empty);


            //
            // Add nodes from previous step level and set the new node 
            // as current step for subsequent messages in this step.
            // Until the step end tag is called.
            //
            currentNode.AppendChild(stepElement);
            // From here on the step is the current node; EndStep restores its parent.
            currentNode = stepElement;
        }

        /// <summary>Set the attributes for a time entry.</summary>
        private static void SetTimeAttributes(XmlElement element, string prefix)
        {
            // Guards the `as XmlElement` cast in EndStep, which yields null for a node that is not
            // an element.
            if (element == null) return;

                // One clock read feeds both attributes, so they describe the same instant.
                LineTime localTime = new LineTime(DateTime.Now);
                // The prefix separates start stamps from end stamps: "" gives timeString and time,
                // while "end" gives endtimeString and endtime.
                element.SetAttribute(prefix + "timeString", localTime.ToString());
                // The numeric form lets start and end stamps be subtracted: an endtime of 130
                // minus a time of 100 is a 30-second step.
                element.SetAttribute(prefix + "time", localTime.ToUnixTime().ToString());
        }

        /// <summary>
        /// End a step.
        /// Only use this method if a separate PASS/FAIL/Warning result should be displayed per step.
        /// Nested steps are supported.
        /// </summary>
        public static void EndStep(int line, Tracer.LevelResult result, bool keepExtended)
        {
            if (!initialized)
                return;

            // Unbalanced calls are tolerated: with no open step the current node is TestFlow, so
            // an extra EndStep does nothing and cannot climb above the root.
            if (currentNode.Name != "Step") return;

            // Result and expansion flag are added at the end, when the step's outcome is known.
            XmlAttribute resultAttribute = xmlDocument.CreateAttribute("stepResult");
            resultAttribute.Value = result.ToString();
            currentNode.Attributes.Append(resultAttribute);

            XmlAttribute keepExpandedAttribute = xmlDocument.CreateAttribute("keepexpanded");
            // bool.ToString gives "True" or "False"; lowercasing matches the DTD's (true|false)
            // values.
            keepExpandedAttribute.Value = keepExtended.ToString().ToLower();
            currentNode.Attributes.Append(keepExpandedAttribute);

            // Adds endtimeString and endtime beside the start stamps that StartStep set.
            SetTimeAttributes(currentNode as XmlElement, "end");
            
            //
            // Set the parent node as the current node.
            //
            currentNode = currentNode.ParentNode;
        }
    }

    /// <summary>
    /// A time stamp for an entry in the test flow file.
    /// </summary>
    public class LineTime
    {
        private DateTime _date;
        /// <summary>
        /// Unix epoch origin; the subtraction below compares clock values directly, with no
        /// time-zone conversion.
        /// </summary>
        static readonly private DateTime baseTime = new DateTime(1970,1,1);
        public LineTime(DateTime date)
        {
            _date = date;
        }

        /// <summary>Encode to string.</summary>
        public override string ToString()
        {
            // "G" is the current culture's general pattern, short date plus long time, so the text
            // depends on the machine's locale.
            return _date.ToString("G");
        }

        /// <summary>The time in Unix time.</summary>
        public Int64 ToUnixTime()
        {
            // Integer division drops the fraction: 90.7 seconds past the origin gives 90.
            // FlowTracer passes DateTime.Now, so the count follows local clock time.
            return _date.Subtract(baseTime).Ticks / TimeSpan.TicksPerSecond;
        }
    }

    /// <summary>
    /// Console listener that writes only trace lines matching TracerFormat, shortened to date,
    /// time, component and message, and colored for FATAL, ERROR and WARN.
    /// </summary>
    public class GaldarioListener : ConsoleTraceListener
    {
        /// <summary>
        /// Compiled form of TracerFormat, rebuilt in WriteMessage when the format text changes.
        /// </summary>
        System.Text.RegularExpressions.Regex regex;

        public GaldarioListener() : base()
        {
            // WriteMessage reads the LEVEL, DATE, TIME, COMPONENT and MESSAGE groups; the other
            // named groups are matched but not used here.
            TracerFormat = "(?<OWNER>.+): \\x5E(?<TIMESTAMP>\\d+.\\d+)\\x20\\x28(?<DATE>\\d{2}/\\w+/\\d{2})\\x20(?<TIME>\\d{1,2}:\\d{1,2}:\\d{1,2}:\\d{1,3})\\x29\\x20!(?<LEVEL>\\w+)\\x20-(?<COMPONENT>.+)\\x20<p:(?<PROCESSID>\\d+)\\x20t:(?<THREADID>\\d+)\\x20T:(?<THREAD>\\w*)\\x20M:(?<MODULE>.*)\\x20F:(?<FUNCTION>.*)\\x20L:(?<LINE>\\d+)>(?<MESSAGE>.*)$";
            // Multiline lets $ match at each line end, so the first matching line of multi-line
            // input is used.
            regex = new System.Text.RegularExpressions.Regex(TracerFormat, System.Text.RegularExpressions.RegexOptions.Multiline);
        }

        /// <summary>
        /// Lines are dropped unless this pattern's LEVEL group captures a TraceLevel name; a group
        /// the pattern lacks yields an empty value.
        /// </summary>
        public string TracerFormat { get; set; }
                
        public override void WriteLine(string message)
        {
            // Both overrides share one path and differ only in whether the base call appends a
            // newline.
            WriteMessage(message, base.WriteLine);
        }

        public override void Write(string message)
        {
            WriteMessage(message, base.Write);
        }

        /// <summary>
        /// Filters and reformats one trace line, then writes it through writeAction in the color
        /// chosen by its level.
        /// </summary>
        private void WriteMessage(string message, Action<string> writeAction)
        {
            // A TracerFormat set after construction replaces the layout.
            if (regex.ToString() != TracerFormat)
                regex = new System.Text.RegularExpressions.Regex(TracerFormat, System.Text.RegularExpressions.RegexOptions.Multiline);
            System.Text.RegularExpressions.Match match = this.regex.Match(message);
            // Text that does not match is dropped entirely rather than written raw.
            if (!match.Success) return;
            string levelString = match.Groups["LEVEL"].Value;
            Tracer.TraceLevel level;
            try
            {
                // Enum.Parse throws for a name that is not a TraceLevel member, and the catch
                // below drops such lines.
                level = (Tracer.TraceLevel)Enum.Parse(typeof(Tracer.TraceLevel), levelString);
                // Only levels whose enum value is at most PARAMS pass; levels after it are
                // skipped.
                if (level > Tracer.TraceLevel.PARAMS)
                        return;
            }
            catch
            {
                return;
            }

            // COMPONENT is cut after its last dot, so "A.B.Parser" becomes "Parser"; with no dot,
            // LastIndexOf gives -1 and the whole name is kept.
            string text = string.Format("{0} {1} {2} {3}",
                match.Groups["DATE"].Value,
                match.Groups["TIME"].Value, 
                match.Groups["COMPONENT"].Value.Substring(match.Groups["COMPONENT"].Value.LastIndexOf(".") + 1),
                match.Groups["MESSAGE"].Value);

            // Saved so the finally block can restore the console color even if writing throws.
            ConsoleColor color = System.Console.ForegroundColor;
            try
            {
                // Levels other than these three keep the console's current color.
                switch (level)
                {
                    case Tracer.TraceLevel.FATAL:
                        Console.ForegroundColor = ConsoleColor.DarkRed;
                        break;
                    case Tracer.TraceLevel.ERROR:
                        Console.ForegroundColor = ConsoleColor.Red;
                        break;
                    case Tracer.TraceLevel.WARN:
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        break;
                }

                writeAction(text);
            }
            finally
            {
                Console.ForegroundColor = color;
            }
        }
    }
}
