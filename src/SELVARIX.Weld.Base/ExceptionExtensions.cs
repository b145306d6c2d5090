/*
 * Extension methods for reporting and classifying exceptions. EnumerateInner walks an exception
 * tree breadth-first. GetSimpleAggregateMessages and HttpStatusCodes build on that walk to produce
 * a compact multi-line text and the HTTP status codes carried by web, HTTP and data-service
 * exceptions. TraceException and Swallow combine the caller's formatted text, that compact text
 * and, unless _traceTaskCallsOnly is set, the full ToString output. GetHttpStatusCode needs
 * exactly one distinct code; otherwise it traces and then rethrows or falls back to 500.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;
using System.Diagnostics;
using System.Text;

namespace SELVARIX.Weld.Base {
    public static class ExceptionExtensions {
        /// <summary>
        /// AggregateException.Flatten collapses nested aggregates into one level. If exactly one
        /// exception remains, it is returned unwrapped; otherwise the flattened aggregate is
        /// returned. Other exceptions, and null, come back unchanged.
        /// </summary>
        public static Exception Flatten(this Exception error) {
            var as_aggregate = error as AggregateException;
            if (as_aggregate != null) {
                as_aggregate = as_aggregate.Flatten();
                if (as_aggregate.InnerExceptions.Count == 1) {
                    return as_aggregate.InnerException;
                } else {
                    return as_aggregate;
                }
            } else {
                return error;
            }
        }
        /// <summary>
        /// Initialized from Debugger.IsAttached when the type is first used. While it is true,
        /// traced messages leave out the full ToString text. The field is static, so
        /// SetTraceTaskCallsOnly changes it for every caller.
        /// </summary>
        static private bool _traceTaskCallsOnly = Debugger.IsAttached;
        public static void SetTraceTaskCallsOnly(bool taskCallsOnly) {
            _traceTaskCallsOnly = taskCallsOnly;
        }
        /// <summary>
        /// A format string that does not match its arguments makes string.Format in
        /// _getErrorMessage throw outside that method's inner try. The catch here then traces only
        /// error.ToString(), and traces nothing when error is null.
        /// </summary>
        public static void TraceException(this Exception error, string format = "", params object[] arguments) {
            try {
                Trace.TraceError(_getErrorMessage(error, format, arguments));
            } catch {
                if (error != null) {
                    Trace.TraceError(error.ToString());
                }
            }
        }
        /// <summary>
        /// A null format or null arguments are treated as empty. The result has three lines: the
        /// caller's text, the compact messages, then ToString unless _traceTaskCallsOnly is set or
        /// error is null. If building those lines throws, it falls back to the caller's text plus
        /// ToString.
        /// </summary>
        private static string _getErrorMessage(Exception error, string format = "", params object[] arguments) {
            var message = string.Format(format ?? "", arguments ?? new object[] { });
            try {
                return string.Format("{0}\n{1}\n{2}", message, GetSimpleAggregateMessages(error), !_traceTaskCallsOnly && error != null ? error.ToString() : "");
            } catch {
                return string.Format("{0}\n{1}", message, error != null ? error.ToString() : "");
            }
        }
        public static void Swallow(this Exception error) {
            // Passes a null format, which _getErrorMessage turns into an empty caller text.
            Swallow(error, null);
        }
        /// <summary>
        /// Builds the same message as TraceException but writes it as a warning rather than an
        /// error.
        /// </summary>
        public static void Swallow(this Exception error, string format = "", params object[] arguments) {
            try {
                Trace.TraceWarning(_getErrorMessage(error, format, arguments));
            } catch {
                if (error != null) {
                    Trace.TraceError(error.ToString());
                }
            }
        }
        /// <summary>
        /// Breadth-first and lazy, with the root first. An aggregate enqueues all its
        /// InnerExceptions in order; any other exception enqueues only its single InnerException. A
        /// null root yields nothing. Example: Aggregate{A with inner X, B} yields the aggregate,
        /// then A, B, X.
        /// </summary>
        static public IEnumerable<Exception> EnumerateInner(this Exception root) {
            if (root != null) {
                var exceptions_to_handle = new Queue<Exception>();
                exceptions_to_handle.Enqueue(root);
                while (exceptions_to_handle.Count > 0) {
                    var e = exceptions_to_handle.Dequeue();
                    yield return e;
                    var agg = e as AggregateException;
                    if (agg != null) {
                        foreach (var inner in agg.InnerExceptions) {
                            exceptions_to_handle.Enqueue(inner);
                        }
                    } else if (e.InnerException != null) {
                        exceptions_to_handle.Enqueue(e.InnerException);
                    }
                }
            }
        }
        /// <summary>
        /// Unwraps aggregates that have exactly one inner exception until it reaches a
        /// non-aggregate, or an aggregate with zero or several inners, and returns that. Null gives
        /// null.
        /// </summary>
        static public Exception UnderlyingAggregate(this Exception error) {
            while (error != null) {
                var agg = error as AggregateException;
                if (agg != null && agg.InnerExceptions.Count == 1) {
                    error = agg.InnerExceptions.Single();
                } else {
                    return error;
                }
            }
            return null;
        }
        /// <summary>
        /// Aggregate nodes themselves are skipped; every other exception in EnumerateInner order
        /// adds one or more lines. Every entry after the first is preceded by a tab, so later lines
        /// read as tab-indented continuations. A WebException adds its status only when it has an
        /// HttpWebResponse. Stack traces appear only when includeStackTrace is set.
        /// </summary>
        public static string GetSimpleAggregateMessages(this Exception error, bool includeStackTrace = false) {
            var exceptionMessage = new StringBuilder();
            if (error != null) {
                foreach (var exception in error.EnumerateInner()) {
                    if (!(exception is AggregateException)) {
                        if (exceptionMessage.Length > 0 && exceptionMessage[exceptionMessage.Length - 1] != '\t') {
                            exceptionMessage.Append("\t");
                        }

                        if (exception is WebException) {
                            var we = (WebException)exception;
                            var response = we.Response as HttpWebResponse;
                            if (response != null) {
                                exceptionMessage.AppendLine(string.Format("{0} {1}", response.StatusCode, response.StatusDescription));
                            }
                        } else if (exception is System.Data.Services.Client.DataServiceClientException) {
                            var e = exception as System.Data.Services.Client.DataServiceClientException;
                            exceptionMessage.AppendLine(string.Format("{0} {1}", e.StatusCode, e.Message));
                        } else if (exception is WrapException) {
                            exceptionMessage.AppendLine(exception.Message);
                        } else if (exception is FaultException<ExceptionDetail>) {
                            var fe = ((FaultException<ExceptionDetail>)exception);
                            if (fe != null) {
                                // Follows the fault detail's own InnerException chain, writing one
                                // indented type and message line per level.
                                for (var ed = fe.Detail; ed != null; ed = ed.InnerException) {
                                    exceptionMessage.AppendLine(string.Format("  {0}: {1}", ed.Type, ed.Message));
                                    if (includeStackTrace) {
                                        exceptionMessage.AppendLine(ed.StackTrace);
                                    }
                                }
                            }
                        } else {
                            int ltIndex, idx = 0;
                            while (true) {
                                if (exceptionMessage.Length > 0 && exceptionMessage[exceptionMessage.Length - 1] != '\t') {
                                    exceptionMessage.Append("\t");
                                }

                                // Splits a message at each "----> " marker into one line per
                                // segment, each prefixed with the type name. A marker at index 0
                                // is not split. Example: for "A ----> B", the first line is "T: A
                                // "; idx then moves one past the marker start, so the last line is
                                // "T: ---> B".
                                ltIndex = exception.Message.IndexOf("----> ", idx);
                                if (ltIndex <= 0) break;

                                exceptionMessage.AppendLine(exception.GetType().Name + ": " + exception.Message.Substring(idx, ltIndex - idx));
                                idx = ltIndex + 1;
                            }

                            exceptionMessage.AppendLine(exception.GetType().Name + ": " + exception.Message.Substring(idx));

                            // Only an exception with no InnerException adds its stack trace, so a
                            // chain of inner links prints a single trace, from its innermost link.
                            if (exception.InnerException == null) {
                                if (includeStackTrace) {
                                    exceptionMessage.AppendLine(exception.StackTrace);
                                }
                            }
                        }
                    }
                }
            }
            return exceptionMessage.ToString();
        }
        public static bool IsStatusCode(this Exception error, HttpStatusCode status_code) {
            // True if any exception in the tree carries the code. Contains stops enumerating at
            // the first match.
            return error.HttpStatusCodes().Contains(status_code);
        }
        /// <summary>
        /// Yields codes in EnumerateInner order and may repeat a code. A WebException without an
        /// HttpWebResponse contributes nothing, and exceptions of other types are skipped.
        /// </summary>
        public static IEnumerable<HttpStatusCode> HttpStatusCodes(this Exception error) {
            foreach (var exception in error.EnumerateInner()) {
                var web_exception = exception as WebException;
                if (web_exception != null) {
                    var response = web_exception.Response as HttpWebResponse;
                    if (response != null) {
                        yield return response.StatusCode;
                    }
                    continue;
                }
                var http_exception = exception as System.Web.HttpException;
                if (http_exception != null) {
                    yield return (HttpStatusCode)Enum.ToObject(typeof(HttpStatusCode), http_exception.GetHttpCode());
                    continue;
                }
                var ds_client_ex = exception as System.Data.Services.Client.DataServiceClientException;
                if (ds_client_ex != null) {
                    yield return (HttpStatusCode)ds_client_ex.StatusCode;
                    continue;
                }
            }
        }
        public static HttpStatusCode GetHttpStatusCode(this Exception ex, bool propagateException = true) {
            // Example: two WebExceptions with 404 inside one aggregate give {404}, so 404 is
            // returned. A 404 plus a 503, or no codes at all, go on to the trace below.
            var codes = ex.HttpStatusCodes().Distinct().ToArray();
            if (codes.Length == 1) {
                return codes[0];
            }
            ex.TraceException();
            // ExceptionDispatchInfo rethrows the same exception with its original stack trace. The
            // 500 return is reached only when propagateException is false.
            if (propagateException) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw(); }
            return HttpStatusCode.InternalServerError;
        }
    }
}
