/*
 * Adapts flat-argument calls to the static Tracer, with each method forwarding straight to one
 * Tracer call and adding fixed values such as the INFO level.
 */
using System;
using System.Drawing;

namespace GALDARIO.Utilities
{
    [System.Runtime.InteropServices.Guid("36957825-34F3-46af-B571-21DC32E6799E")]
    public class TracerGlue : ITracerGlue
    {
        public TracerGlue()
        {
        }

        public static void Write(string message)
        {
            Tracer.Write(Tracer.TraceLevel.INFO, message, "Streaminator");
        }

        public void WriteFailedOcr(string bitmapPath, int x1, int y1, int x2, int y2, string readOcr, string expectedOcr, int score, string component, string method)
        {
            // Corners become width and height, so (10,20)-(110,70) gives a 100 by 50 rectangle at
            // (10,20).
            Tracer.Write(bitmapPath, new Rectangle(x1, y1, x2 - x1, y2 - y1), readOcr, expectedOcr, score, component, method);            
        }

        public void StartSession(string path, string logName)
        {
            // The configuration path is passed empty, so StartSession uses the file beside this assembly.
            Tracer.StartSession(path, logName, "");
        }

        public void ClearLog()
        {
            Tracer.ClearLog();
        }
    }
}
