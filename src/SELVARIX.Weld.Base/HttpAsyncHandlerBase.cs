/*
 * Runs ASP.NET requests only through the async path: subclasses implement ProcessRequestAsync, and
 * BeginProcessRequest times the returned task. After completion, the elapsed milliseconds go to a
 * HandlerCounters instance shared by every handler of the same concrete type, created once and
 * kept in a lock-guarded static dictionary. EndProcessRequest waits on the task, then traces and
 * rethrows any failure. The file also provides response compression chosen from Accept-Encoding, a
 * JSONP callback-name check, and a route handler that delegates to a function.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.IO;
using System.IO.Compression;

namespace SELVARIX.Weld.Base
{
    public abstract class HttpAsyncHandlerBase : IHttpAsyncHandler
    {
        #region IHttpAsyncHandler Implementation
		public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object state)
		{
		    var stopwatch = Stopwatch.StartNew();
		    long elapsed = 0;

            // The elapsed time is captured inline the moment the subclass task finishes. Unwrap
            // then yields a task with that task's own outcome.
            var task = ProcessRequestAsync(context)
                          .ContinueWith(parent => 
								        {
                                            elapsed = stopwatch.ElapsedMilliseconds;
                                            return parent;
                                        }, TaskContinuationOptions.ExecuteSynchronously)
                          .Unwrap();

            // Counter updates run after the request task and their failures are swallowed, so a
            // counter problem never fails the request.
            task.ContinueWith(parent => { TryUpdatePerformanceCounter(elapsed); })
                .SwallowExceptions("HttpAsyncHandlerBase.BeginProcessRequest failed to update performance counters");
            return task.ToAsync(callback, state);
		}

		public void EndProcessRequest(IAsyncResult async_result)
		{
			try
			{
                // This cast relies on ToAsync returning the Task itself as the IAsyncResult. Wait
                // rethrows a failure wrapped in AggregateException.
                var task = (Task)async_result;
                task.Wait();
			}
			catch (Exception ex)
			{
				ex.TraceException("");
				throw;
			}
		}

		public void ProcessRequest(HttpContext context)
		{
			throw new InvalidOperationException("must be called asynchronously");
		}

		/// <summary>
		/// One instance may serve many requests, so subclasses must not keep per-request state in
		/// fields.
		/// </summary>
		public bool IsReusable
		{
			get { return true; }
		}
		#endregion

        #region Performance counter maintenance
        bool TryUpdatePerformanceCounter(long value)
        {
            var type = GetType();
            // Each concrete handler type gets one HandlerCounters, named after the type. It is
            // created on first use and reused afterwards.
            var counters = Concurrency.Memoize(
                _countersByType,
                _countersByTypeMutex,
                type,
                i => new HandlerCounters(type.Name));

            return counters != null && counters.TryUpdate(value);
        }

        static readonly Dictionary<Type, HandlerCounters> _countersByType = new Dictionary<Type, HandlerCounters>();

        static readonly ReaderWriterLockSlim _countersByTypeMutex = new ReaderWriterLockSlim();
        #endregion

        public abstract Task ProcessRequestAsync(HttpContext context);

        #region Helpers
        public static MemoryStream Compress(HttpRequest request, HttpResponse response, MemoryStream stream_source)
		{
			var request_encoding = request.Headers[Network.ToString(HttpRequestHeader.AcceptEncoding)] ?? string.Empty;
			// These are plain substring tests, and gzip wins when both are offered. With neither,
			// the source stream is returned unchanged.
			var encodegzip = request_encoding.Contains("gzip");
			var encodedeflate = request_encoding.Contains("deflate");
			if (encodegzip || encodedeflate)
			{
				var stream_gzip_destination = new MemoryStream(checked((int) stream_source.Length));
                Stream stream_compress;
                if (encodegzip) {
                    // leaveOpen is true, so disposing the compressor flushes its final block but
                    // keeps the destination usable.
                    stream_compress = new GZipStream( stream_gzip_destination, CompressionMode.Compress, true);
                    response.AddHeader(Network.ToString(HttpResponseHeader.ContentEncoding), "gzip");
                } else if (encodedeflate) {
                    stream_compress = new DeflateStream(stream_gzip_destination, CompressionMode.Compress, true);
                    response.AddHeader(Network.ToString(HttpResponseHeader.ContentEncoding), "deflate");
                } else {
                    stream_compress = null;
                    stream_gzip_destination.DisposeNoThrow();
                    Validation.Unhandled(request_encoding);
                }

                checked {
                    // Compresses only from the source's current Position to its end. The stream
                    // must allow GetBuffer.
                    stream_compress.Write(stream_source.GetBuffer(), (int)stream_source.Position, (int)(stream_source.Length - stream_source.Position));
                }
				stream_compress.Flush();
				stream_compress.DisposeNoThrow();
                // The caller receives the new stream rewound to the start.
                stream_gzip_destination.Position = 0;
                return stream_gzip_destination;
			}
            return stream_source;
        }

        // a JSONP callback is written out as script: only a name, or a dotted path of names, may stand there
        protected static string CheckCallback(string callback)
        {
            // A null or empty callback passes through unchanged.
            if (!string.IsNullOrEmpty(callback) && !CALLBACK.IsMatch(callback))
                throw new HttpException(400, "invalid callback name");
            return callback;
        }

        /// <summary>
        /// Accepts names such as "cb" or "app.handlers.done". Anything else, such as "alert(1)", is
        /// rejected with a 400 error.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex CALLBACK = new System.Text.RegularExpressions.Regex(@"^[A-Za-z_$][\w$]*(\.[A-Za-z_$][\w$]*)*\z");
        #endregion
    }

    /// <summary>
    /// Routes each GetHttpHandler call to the function given at construction, so every request's
    /// handler comes from that delegate.
    /// </summary>
    public sealed class FuncRouteHandler : System.Web.Routing.IRouteHandler
    {
        public FuncRouteHandler(Func<System.Web.Routing.RequestContext, IHttpHandler> GetHttpHandler)
        {
            _GetHttpHandler = GetHttpHandler;
        }
        public IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext request_context)
        {
            return _GetHttpHandler(request_context);
        }
        readonly Func<System.Web.Routing.RequestContext, IHttpHandler> _GetHttpHandler;
    }
}
