/*
 * Logs one information entry and one error entry through the singleton tracer into a new temporary
 * file. It then reads that file while the tracer still holds it open, which only works because
 * each entry is flushed as soon as it is written.
 */
using System.IO;
using Xunit;

namespace SWFWUpdater.Tests
{
    public class TracerSTTests
    {
        [Fact]
        public void LogMsgAndLogError_LandInTheLogFileAsWritten()
        {
            // A random name gives a new file, so nothing from an earlier run can satisfy the
            // checks.
            var logFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".log");
            var trace = TracerST.Instance;
            trace.SetupTraceSource("SWFWUpdater", logFile);

            trace.LogMsg("Starting Update");
            trace.LogError("Exception reading Website");

            // read while the log is still open: each line must already be flushed
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // The trace listener writes the event type and the message on the same line, so
                // each check looks for both together.
                var lines = reader.ReadToEnd().Split('\n');
                Assert.Contains(lines, l => l.Contains("Information") && l.Contains("Starting Update"));
                Assert.Contains(lines, l => l.Contains("Error") && l.Contains("Exception reading Website"));
            }
        }
    }
}
