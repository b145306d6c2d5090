using System;

namespace SELVARIX.Weld.Base
{
	[Serializable]
	public class WrapException : Exception
	{
		readonly string _stackTrace;

		// keeps the caller's stack trace when one is given
		public WrapException(string message, Exception inner, string stackTrace)
			: base(message, inner)
		{
			_stackTrace = stackTrace;
		}

		public override string StackTrace
		{
			get
			{
				// A null stackTrace falls back to this exception's own trace.
				return _stackTrace ?? base.StackTrace;
			}
		}

		public static Exception Create(Exception error)
		{
			// The original stays reachable as InnerException, and the trace is this wrapper's own.
			return new WrapException(error.Message, error, null);
		}
	}
}
