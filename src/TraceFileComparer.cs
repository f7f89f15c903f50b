using System.Collections.Generic;

namespace GALDARIO.Utilities
{
    /// <summary>
    /// Orders trace files by their roll number: the live log (0) first, then .1, .2 and so on.
    /// </summary>
    public class TraceFileComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            return Tracer.GetFileNumber(x).CompareTo(Tracer.GetFileNumber(y));
        }
    }
}
