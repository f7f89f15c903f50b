using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace GALDARIO.Utilities.Tests
{
    /// <summary>
    /// Test helpers: a temporary folder with its own configuration, and polling of the files the
    /// tracer writes in the background.
    /// </summary>
    internal static class LogFiles
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "galdario-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes the default configuration into the folder, with each "Element=value" setting
        /// applied to the first element of that name and each "&lt;...&gt;" setting added as a row.
        /// </summary>
        public static string Configuration(string folder, params string[] settings)
        {
            XDocument document = XDocument.Load(Path.Combine(Path.GetDirectoryName(typeof(LogFiles).Assembly.Location), "DefaultConfiguration.xml"));
            foreach (string setting in settings)
            {
                if (setting.StartsWith("<"))
                    document.Root.Add(XElement.Parse(setting));
                else
                    document.Descendants(setting.Split('=')[0]).First().Value = setting.Split('=')[1];
            }
            string path = Path.Combine(folder, "TracerConfiguration.xml");
            document.Save(path);
            return path;
        }

        public static string Read(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>Polls until the condition holds, or the deadline passes.</summary>
        public static bool Until(Func<bool> condition, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Polls the file until the condition holds on its text, or the deadline passes.</summary>
        public static string WaitFor(string path, Func<string, bool> condition, int seconds = 10)
        {
            string text = string.Empty;
            Until(() => condition(text = File.Exists(path) ? Read(path) : string.Empty), seconds);
            return text;
        }

        public static string WaitFor(string path, string text)
        {
            string content = WaitFor(path, t => t.Contains(text));
            Assert.Contains(text, content);
            return content;
        }
    }
}
