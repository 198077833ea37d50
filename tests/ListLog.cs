using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;

namespace uTorrentRemote.Tests
{
    /// <summary>
    /// Keeps what is written to the log, so that a test can wait for a line
    /// </summary>
    public class ListLog : ILog
    {
        /// <summary>
        /// Write is called from the output thread of a child process while WaitFor reads on the
        /// test thread.
        /// </summary>
        readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        public void Write(string str)
        {
            lines.Enqueue(str);
        }

        /// <summary>
        /// Returns the first line holding text, once it is written
        /// </summary>
        public string WaitFor(string text, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                // Scans from the first line each time, so waiting twice for the same text returns
                // the same line.
                var line = lines.FirstOrDefault(l => l.Contains(text));
                if (line != null)
                    return line;
                Thread.Sleep(100);
            }
            // Assert.Fail throws, so the return below is never reached.
            Assert.Fail("No line holding '" + text + "' in the log:\n" + string.Join("\n", lines));
            return null;
        }
    }
}
