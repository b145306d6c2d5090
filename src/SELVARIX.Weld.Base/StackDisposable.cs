using System;

namespace SELVARIX.Weld.Base
{
	public static class StackDisposable
	{
		// disposes, null-safe, tracing instead of throwing
		public static void DisposeNoThrow(this IDisposable disposable)
		{
			try
			{
				if (disposable != null)
					disposable.Dispose();
			}
			catch (Exception exception)
			{
				exception.Swallow();
			}
		}

		/// <summary>
		/// Accepts any value; null or a value that is not IDisposable does nothing.
		/// </summary>
		public static void DisposeIfNeededNoThrow(object value)
		{
			DisposeNoThrow(value as IDisposable);
		}
	}
}
