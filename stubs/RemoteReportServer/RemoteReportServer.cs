// Stand-in for the remote report server, which can't be had: it hosts IRemoteReportService with
// WCF's ServiceHost and BasicHttpBinding and prints one line for each call it receives.
using System;
using System.Drawing;
using System.IO;
using System.ServiceModel;
using System.Threading;
using GALDARIO.Utilities.RemoteReporting;

namespace GALDARIO.RemoteReportServer
{
    /// <summary>
    /// Prints each call it receives, built from what came in.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class RemoteReportService : IRemoteReportService
    {
        /// <summary>The address that Tracer.InitializeRemoteReporting calls, with localhost as its host.</summary>
        public const string Address = "http://localhost:8731/GaldarioRemoteReportServices/RemoteReportService/";

        private readonly TextWriter output;

        public RemoteReportService(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>Opens a host for a service that prints to the given output.</summary>
        public static ServiceHost Open(TextWriter output)
        {
            ServiceHost host = new ServiceHost(new RemoteReportService(output), new Uri(Address));
            host.AddServiceEndpoint(typeof(IRemoteReportService), new BasicHttpBinding(), string.Empty);
            host.Open();
            return host;
        }

        public void Ping()
        {
            output.WriteLine("Ping");
        }

        public void Report(DateTime time, string traceLevelName, string machineName, string userName, string applicationName, string applicationVersion, string thread, string className, string methodName, string message, string logContext)
        {
            string firstLine = logContext.Split('\n')[0].TrimEnd('\r');
            output.WriteLine("Report {0} {1}.{2}: {3} (log context: {4} characters from \"{5}\")", traceLevelName, className, methodName, message, logContext.Length, firstLine);
        }

        public void ReportTestRun(string applicationVersion, string STB, string serverMachineName, int serverNumber, string gatewayMachineName, string gatewayUserName, string testName, string result, string comment, DateTime startTime, DateTime endTime, string domain, string project, bool isQCTest)
        {
            output.WriteLine("ReportTestRun {0}: {1} ({2}) version {3}, STB {4}, server {5} #{6}, gateway {7} user {8}, {9} to {10}, domain {11}, project {12}, QC test {13}",
                testName, result, comment, applicationVersion, STB, serverMachineName, serverNumber, gatewayMachineName, gatewayUserName,
                startTime.ToString("s"), endTime.ToString("s"), domain, project, isQCTest);
        }

        public void ReportFailedOcr(DateTime time, string traceLevelName, string machineName, string userName, string applicationName, string applicationVersion, string thread, string componentName, string methodName, string logContext, string readOcr, string expectedOcr, Bitmap ocrBitmap, Rectangle clip)
        {
            output.WriteLine("ReportFailedOcr {0}.{1}: read \"{2}\", expected \"{3}\", bitmap {4}x{5}, clip {6},{7},{8},{9}",
                componentName, methodName, readOcr, expectedOcr, ocrBitmap.Width, ocrBitmap.Height, clip.X, clip.Y, clip.Width, clip.Height);
        }
    }

    public static class Program
    {
        public static void Main()
        {
            using (ServiceHost host = RemoteReportService.Open(Console.Out))
            {
                Console.WriteLine("Remote report service listening at " + RemoteReportService.Address + ", Enter ends it.");
                // Without a console to read, it runs until it is ended.
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
