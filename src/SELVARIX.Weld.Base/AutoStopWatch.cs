/*
 * Times a block of work and writes its elapsed time to Trace. The clock starts in the constructor
 * and is read in Dispose, so a using block brackets the work; Dispose traces the elapsed
 * milliseconds followed by the message.
 */
using System;
using System.Diagnostics;

namespace SELVARIX.Weld.Base {
    public sealed class AutoStopWatch : IDisposable {
        private Stopwatch _stopwatch;
        private string _message;

        public AutoStopWatch(string message, bool logStart = false) {
            _message = message;
            if (logStart) {
                Trace.TraceInformation("{0} starting ", message);
            }
            _stopwatch = Stopwatch.StartNew();
        }

        public void Dispose() {
            try {
                _stopwatch.Stop();
                var elapsed = _stopwatch.ElapsedMilliseconds;
                Trace.TraceInformation("{0} ms {1}", elapsed, _message);
            } catch (Exception exception) {
                // Any exception thrown while stopping or tracing is logged as a warning instead of
                // escaping Dispose, so timing cannot interrupt the end of the using block.
                exception.Swallow();
            }
        }
    }
}
