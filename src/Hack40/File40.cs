using System.Collections.Generic;
using System.IO;

namespace GALDARIO.Utilities.Hack40
{
    /// <summary>
    /// File helpers that read files the Tracer may still be writing.
    /// </summary>
    public static class File40
    {
        /// <summary>
        /// Yields the lines of a file lazily. They are read from a snapshot at path + ".copy",
        /// which the caller deletes when done, so the writer of the file is not disturbed.
        /// </summary>
        public static IEnumerable<string> ReadLines(string path)
        {
            string copyPath = path + ".copy";
            using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream copy = new FileStream(copyPath, FileMode.Create))
            {
                source.CopyTo(copy);
            }

            using (StreamReader reader = new StreamReader(copyPath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    yield return line;
            }
        }
    }
}
