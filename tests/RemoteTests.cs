/*
 * Runs the tracer's remote reporting and the RemoteReportServiceClient against a
 * RemoteReportService host on its fixed local address, then checks the lines that service prints.
 * The first test covers level filtering, the log context and failed OCR readings sent through
 * TracerGlue; the second sends a test-run report straight through the client.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using GALDARIO.RemoteReportServer;
using GALDARIO.Utilities.RemoteReporting;
using Xunit;

namespace GALDARIO.Utilities.Tests
{
    /// <summary>Remote reporting and the client, against the stand-in service.</summary>
    public class RemoteTests
    {
        [Fact]
        public void RemoteReporting_SendsSevereMessagesAndFailedOcrReadings()
        {
            // Remote reporting starts once per process, so every case of it stays in this test.
            StringWriter output = new StringWriter();
            // The writer is synchronized because WCF delivers calls on its own threads while the
            // test reads the output.
            ServiceHost host = RemoteReportService.Open(TextWriter.Synchronized(output));
            try
            {
                string folder = LogFiles.NewFolder();
                // Logging at DEBUG but reporting over INFO, so the DEBUG line reaches the log file
                // while only the ERROR line should reach the service.
                Tracer.StartSession(folder, "remote", LogFiles.Configuration(folder, "EnableRemoteReporting=true", "EnableOcrReporting=true", "IP=127.0.0.1", "LogContextSize=300", "Level=DEBUG", "ReportOverLevel=INFO"));
                // RemoteReportingActive is polled, since reporting may not be active as soon as
                // StartSession returns.
                Assert.True(LogFiles.Until(() => Tracer.RemoteReportingActive));

                Tracer.Write(Tracer.TraceLevel.DEBUG, "below the report level");
                Tracer.Write(Tracer.TraceLevel.ERROR, "reported error");
                Assert.True(LogFiles.Until(() => output.ToString().Contains("reported error")));
                Assert.Contains("Ping", output.ToString());
                Assert.DoesNotContain("Report DEBUG", output.ToString());
                // The reporting thread's own INFO lines are logged but not reported.
                Assert.DoesNotContain("report handle (log context", output.ToString());
                Assert.Contains("report handle", LogFiles.Read(Tracer.TraceFilePath));
                // Captures the first line of the log context the service received; it must equal a
                // whole line of the log file and start with the prefix checked below.
                string firstLine = Regex.Match(output.ToString(), "Report ERROR " + typeof(RemoteTests).FullName + ".RemoteReporting_SendsSevereMessagesAndFailedOcrReadings: reported error \\(log context: \\d+ characters from \"(.*)\"\\)").Groups[1].Value;
                Assert.Contains(firstLine, LogFiles.Read(Tracer.TraceFilePath).Split('\n'));
                Assert.StartsWith("Streaminator: ^", firstLine);

                string bitmapPath = Path.Combine(folder, "ocr.png");
                using (Bitmap bitmap = new Bitmap(120, 80))
                    bitmap.Save(bitmapPath);
                TracerGlue glue = new TracerGlue();
                // Three failed readings follow: "Same" and "sAME" differ only in case, the second
                // call passes 59 and the third 60, and only the third is expected at the service.
                glue.WriteFailedOcr(bitmapPath, 10, 20, 110, 70, "Same", "sAME", 90, "Ocr.Component", "Read");
                glue.WriteFailedOcr(bitmapPath, 10, 20, 110, 70, "low", "score", 59, "Ocr.Component", "Read");
                glue.WriteFailedOcr(bitmapPath, 10, 20, 110, 70, "misread", "expected", 60, "Ocr.Component", "Read");
                Assert.True(LogFiles.Until(() => output.ToString().Contains("ReportFailedOcr")));
                // The clip is built from two corners: width 110 - 10 = 100 and height 70 - 20 =
                // 50; the size 120x80 comes from the saved bitmap.
                Assert.Contains("ReportFailedOcr Ocr.Component.Read: read \"misread\", expected \"expected\", bitmap 120x80, clip 10,20,100,50", output.ToString());
                Assert.Single(Regex.Matches(output.ToString(), "ReportFailedOcr"));
            }
            finally
            {
                // Closing the host frees the fixed address for the next test that opens it.
                host.Close();
            }
        }

        [Fact]
        public void RemoteReportServiceClient_ReportTestRunReachesTheService()
        {
            StringWriter output = new StringWriter();
            ServiceHost host = RemoteReportService.Open(TextWriter.Synchronized(output));
            try
            {
                RemoteReportServiceClient client = new RemoteReportServiceClient(new BasicHttpBinding(), new EndpointAddress(RemoteReportService.Address));
                client.ReportTestRun("1.2.3", "STB-7", "server-1", 4, "gateway-1", "tester", "login test", "Pass", "all good",
                    new DateTime(2026, 1, 2, 3, 4, 5), new DateTime(2026, 1, 2, 3, 5, 6), "domain", "project", true);
                client.Close();

                Assert.True(LogFiles.Until(() => output.ToString().Contains("ReportTestRun")));
                // The times appear in the sortable "s" format and the bool as True.
                Assert.Contains("ReportTestRun login test: Pass (all good) version 1.2.3, STB STB-7, server server-1 #4, gateway gateway-1 user tester, " +
                    "2026-01-02T03:04:05 to 2026-01-02T03:05:06, domain domain, project project, QC test True", output.ToString());
            }
            finally
            {
                host.Close();
            }
        }
    }
}
