using System;
using System.Diagnostics;

namespace SWFWUpdater
{
    /// <summary>
    /// The program's log: one TraceSource writing, with the time, to the log file.
    /// </summary>
    public class TracerST
    {
        private static readonly TracerST _instance = new TracerST();
        private TraceSource _traceSource;

        public static TracerST Instance
        {
            get { return _instance; }
        }

        private TracerST()
        {
        }

        public void SetupTraceSource(string sourceName, string logFile)
        {
            _traceSource = new TraceSource(sourceName, SourceLevels.All);
            _traceSource.Listeners.Add(new TextWriterTraceListener(logFile));   // appends to the file
        }

        public void LogMsg(string msg)
        {
            Log(TraceEventType.Information, msg);
        }

        public void LogError(string msg)
        {
            Log(TraceEventType.Error, msg);
        }

        private void Log(TraceEventType eventType, string msg)
        {
            _traceSource.TraceEvent(eventType, 0, String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, msg));
            _traceSource.Flush();   // the log must hold what happened before a crash
        }
    }
}
