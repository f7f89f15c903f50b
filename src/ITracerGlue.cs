/*
 * Declares the interface, under a fixed GUID, that TracerGlue implements to pass OCR failures and
 * session starts on.
 */
using System;

namespace GALDARIO.Utilities
{
    [System.Runtime.InteropServices.Guid("7C389762-D906-4ec6-A17B-E347008E78FC")]
    public interface ITracerGlue
    {
        /// <summary>
        /// The region comes as two corner points, not a width and height.
        /// </summary>
        void WriteFailedOcr(string bitmapPath, int x1, int y1, int x2, int y2, string readOcr, string expectedOcr, int score, string component, string method);
        void StartSession(string path, string logName);
    }
}
