/*
 * Runs the library end to end as a caller would. It starts a Tracer session in the folder named by
 * the first argument, or in "example-logs", using the configuration file beside the executable. It
 * writes plain entries and a caught exception, then runs a FlowTracer session with two started and
 * two ended steps and a snapshot of a drawn bitmap. Last, it reports a failed OCR on that bitmap,
 * extracts the log into the flow session's folder and ends the Tracer session.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using GALDARIO.Utilities;

namespace GALDARIO.Example
{
    /// <summary>
    /// Uses the library as a caller would: a session, a few writes, a test flow with a snapshot,
    /// a failed OCR report and an extract of the log.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "example-logs");
            string configuration = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TracerConfiguration.xml");
            // Taken before the session starts, so the extract window at GetLog covers every entry
            // written after it.
            DateTime started = DateTime.Now;
            Tracer.StartSession(folder, "example", configuration);

            // Remote reporting starts on a background thread; give it a moment when it is on.
            if (File.ReadAllText(configuration).Contains("<EnableRemoteReporting>true"))
                for (int i = 0; i < 50 && !Tracer.RemoteReportingActive; i++)
                    Thread.Sleep(100);

            Tracer.Write(Tracer.TraceLevel.INFO, "example started");
            Tracer.Write(Tracer.TraceLevel.WARN, "a warning");
            try
            {
                // The parse always fails, giving a real FormatException for the error entry.
                int.Parse("not a number");
            }
            catch (FormatException exception)
            {
                Tracer.Write(Tracer.TraceLevel.ERROR, "parsing failed", exception);
            }

            FlowTracer.StartSession("example flow");
            // Read after StartSession; the snapshot file and the extract folder are both placed
            // under this session path.
            string sessionPath = FlowTracer.Path;
            FlowTracer.StartStep("check the screen", 1);
            FlowTracer.Write(Tracer.TraceLevel.INFO, "the screen is drawn", 2);
            FlowTracer.StartStep("take a snapshot", 3);
            string bitmapPath = Path.Combine(Path.Combine(sessionPath, "bitmaps"), "snapshot.png");
            using (Bitmap bitmap = new Bitmap(160, 60))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.FillRectangle(Brushes.SteelBlue, 10, 10, 60, 40);
                graphics.DrawEllipse(Pens.DarkRed, 90, 10, 60, 40);
                bitmap.Save(bitmapPath, ImageFormat.Png);
            }
            // The relative path points to the file saved just above, so the save must come first.
            FlowTracer.InsertSnapshot(Tracer.TraceLevel.INFO, "bitmaps/snapshot.png", 4);
            FlowTracer.EndStep(5, Tracer.LevelResult.Pass, true);
            FlowTracer.EndStep(6, Tracer.LevelResult.Warning, false);
            FlowTracer.EndSession();

            // Sent only when remote and OCR reporting are on in the configuration.
            new TracerGlue().WriteFailedOcr(bitmapPath, 10, 10, 150, 50, "SNAPSH0T", "SNAPSHOT", 80, typeof(Program).FullName, "Main");

            string extract = Directory.CreateDirectory(Path.Combine(sessionPath, "extract")).FullName;
            // The end is set one minute ahead, so entries written up to this moment fall inside
            // the window.
            Tracer.GetLog(extract, started, DateTime.Now.AddMinutes(1));
            string log = Tracer.TraceFilePath;
            Tracer.EndSession();

            Console.WriteLine("Log:     " + log);
            Console.WriteLine("Flow:    " + Directory.GetFiles(sessionPath, "example flow *.xml")[0]);
            Console.WriteLine("Extract: " + extract);
        }
    }
}
