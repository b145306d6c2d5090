using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Web;

namespace SELVARIX.Weld.Base
{
	/// <summary>
	/// Provides copy-once semantics and appropriate code for stream copying with appropriate cache flags
	/// </summary>
	public abstract class CachingHttpHandler : HttpAsyncHandlerBase
	{
		/// <summary>
		/// Exception that gets thrown with a URI to make debugging easier
		/// </summary>
		[Serializable]
		public class ExceptionUri
			: Exception
		{
			/// <summary>
			/// Key for the Uri in serialization data; the constructor and GetObjectData must use
			/// the same name.
			/// </summary>
			private const string FIELD_URI = "uri";

			/// <summary>
			/// Captured Uri
			/// </summary>
			private readonly Uri _uri;

			/// <summary>
			/// Initializes an instance of the <see cref="ExceptionUri"/> class
			/// </summary>
			public ExceptionUri(Uri uri, Exception inner)
				: base(string.Format("CachingHttpHandler failed with uri '{0}'", uri.AbsoluteUri), inner)
			{
				_uri = uri;
			}

			/// <summary>
			/// Initializes an instance of the <see cref="ExceptionUri"/> class
			/// </summary>
			protected ExceptionUri(SerializationInfo info, StreamingContext context)
				: base(info, context)
			{
				// The "as" cast leaves the Uri null if the stored value is not a Uri.
				_uri = info.GetValue(FIELD_URI, typeof(Uri)) as Uri;
			}

			/// <summary>
			/// Gets object data
			/// </summary>
			public override void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				base.GetObjectData(info, context);

				info.AddValue(FIELD_URI, _uri);
			}

			/// <summary>
			/// Gets captured uri
			/// </summary>
			public Uri Uri { get { return _uri; } }
		}

		/// <summary>
		/// Disable cache, used in preprocess code
		/// </summary>
		public static void DisableCache(HttpCachePolicy cache)
		{
			// No-cache plus an expiry in the past and zero max ages, so neither browsers nor
			// proxies reuse the response.
			cache.SetCacheability(HttpCacheability.NoCache);
			cache.SetExpires(DateTime.MinValue);
			cache.SetMaxAge(TimeSpan.Zero);
			cache.SetProxyMaxAge(TimeSpan.Zero);
		}

		/// <summary>
		/// Sets up cache HTTP headers
		/// </summary>
		protected static void SetCacheExpires(HttpCachePolicy cache, TimeSpan timeout)
		{
			// Expires is absolute from UtcNow while max-age is relative; both use the same timeout
			// so they agree.
			cache.SetExpires(DateTime.UtcNow + timeout);
			cache.SetMaxAge(timeout);
			cache.SetProxyMaxAge(timeout);
		}

		/// <summary>
		/// Processes non-cached data
		/// </summary>
		public abstract Task ProcessRequestNotCachedAsync(HttpContext context);

		/// <summary>
		/// Main request processing callback
		/// </summary>
		public System.Collections.Generic.IEnumerable<Task> _ProcessRequestAsync(HttpContext context)
		{
			// obtain objects for further work
			var request = context.Request;
			var response = context.Response;
			using (new TimerScope("CachingHttpHandler.ProcessRequestAsync", () => Tuple.Create(response.StatusCode, request.Url), true))
			{
				// set up caching parameters
				var cache = response.Cache;
				// Output-cache hits go through HttpCacheValidate before being served.
				cache.AddValidationCallback(HttpCacheValidate, null);
				cache.SetCacheability(HttpCacheability.Public);
				cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
				// The output cache ignores client Cache-Control headers that would invalidate the
				// entry until it expires.
				cache.SetValidUntilExpires(true);
				// VaryByParams below varies the cache by every parameter; this keeps "Vary: *" out
				// of the response headers.
				cache.SetOmitVaryStar(true);
				cache.VaryByParams.IgnoreParams = false;
				// "*" with IgnoreParams false keeps one cache entry per distinct set of
				// parameters.
				cache.VaryByParams["*"] = true;

				// obtain current time floored to second
				var now = Date.Floor(DateTime.UtcNow, TimeSpan.FromSeconds(1));

				// try apply absolute expiration
				DateTime expires;
				if (TryFindExpires(context, now, out expires))
				{
					// prepare maximum age
					var maximum_age = expires.Subtract(now);

					// perform assignment and wrap exceptions
					try
					{
						cache.SetExpires(expires);
						cache.SetMaxAge(maximum_age);
						cache.SetProxyMaxAge(maximum_age);
					}
					catch (Exception e)
					{
						var message = string.Format("now={0},expires={1},maximum_age={2}", now, expires, maximum_age);
						// The message carries the computed values, so a rejected date can be seen
						// in the error.
						throw new ApplicationException(message, e);
					}
				}

				// try apply last modified
				DateTime last_modified;
				if (TryFindLastModified(context, now, out last_modified))
				{
					// perform assignment and wrap exceptions
					try
					{
						cache.SetLastModified(last_modified);
					}
					catch (Exception e)
					{
						var message = string.Format("now={0},last_modified={1}", now, last_modified);
						throw new ApplicationException(message, e);
					}

					// in certain use cases, for example client-side scripts like CacheForRandomPeriodHttpHandler,
					// the client might repeatedly ask for new resource when If-Modified-Since header works fine
					// we manually check that header while pretending to support cache validation as required
					var if_modified_since_text = request.Headers.Get(Network.ToString(HttpRequestHeader.IfModifiedSince));
					DateTime if_modified_since;
					if (Date.TryParseHttpDate(if_modified_since_text, out if_modified_since))
					{
						// A 304 ends the iterator here, so ProcessRequestNotCachedAsync is never
						// started and no body is written.
						if (last_modified <= if_modified_since)
						{
							response.StatusCode = (int)HttpStatusCode.NotModified;
							yield break;
						}
					}
				}

				// try apply eTag
				string etag;
				if (TryFindEtag(context, now, out etag))
				{
					// perform assignment and wrap exceptions
					try
					{
						cache.SetETag(etag);
					}
					catch (Exception e)
					{
						var message = string.Format("now={0},etag={1}", now, etag);
						throw new ApplicationException(message, e);
					}

					// in certain use cases, for example client-side scripts like CacheForRandomPeriodHttpHandler,
					// the client might repeatedly ask for new resource when If-None-Match header works fine
					// we manually check that header while pretending to support cache validation as required
					var if_none_match = request.Headers.Get(Network.ToString(HttpRequestHeader.IfNoneMatch));
					// An exact string comparison: a header listing several ETags, or a weak one,
					// does not match and the full body is sent.
					if (if_none_match == etag)
					{
						response.StatusCode = (int)HttpStatusCode.NotModified;
						yield break;
					}
				}

				// wait until data processing and copying is done
				using (var processing = ProcessRequestNotCachedAsync(context))
				{
					// Yielding lets the iteration resume once processing ends; Wait then rethrows
					// its failure inside the iterator.
					yield return processing;
					processing.Wait();
				}
			}
		}

		/// <summary>
		/// Main request processing callback
		/// </summary>
		public override Task ProcessRequestAsync(HttpContext context)
		{
			// Any failure in the steps above reaches the continuation and is rethrown with the
			// request URL.
			return Task.Factory.Iterate(_ProcessRequestAsync(context)).ContinueWith
				(
					t => 
					{ 
						if (t.Exception != null)
						{
							throw new ExceptionUri(context.Request.Url, t.Exception);
						} 
						else
						{
							// A canceled task has no Exception; Wait rethrows the cancellation
							// instead of reporting success.
							t.Wait();
						}
					}
				);
		}

		/// <summary>
		/// Validates cached data, uses last_modified and etag to specify cache version
		/// </summary>
		public virtual void HttpCacheValidate(HttpContext context, object data, ref HttpValidationStatus status)
		{
			// for debugging
			using (new TimerScope("CachingHttpHandler.HttpCacheValidate", context.Request.Url, true))
			{
				// assume valid
				status = HttpValidationStatus.Valid;
			}
		}

		/// <summary>
		/// Try returns last modified
		/// </summary>
		public virtual bool TryFindLastModified(HttpContext context, DateTime now, out DateTime last_modified)
		{
			// The defaults find nothing, so no Last-Modified, ETag or Expires header is set.
			last_modified = default(DateTime);
			return false;
		}
		
		/// <summary>
		/// Try returns E-Tag, uniquely identifying this content 
		/// </summary>
		public virtual bool TryFindEtag(HttpContext context, DateTime now, out string etag)
		{
			etag = null;
			return false;
		}

		/// <summary>
		/// Try returns time, after which this resource becomes stale
		/// </summary>
		public virtual bool TryFindExpires(HttpContext context, DateTime now, out DateTime expires)
		{
			expires = default(DateTime);
			return false;
		}

		/// <summary>
		/// Returns random last modified value for given content
		/// </summary>
		public static DateTime LastModifiedRandom(HttpContext context, DateTime now, TimeSpan period)
		{
			// obtain a positive number of ticks drawn at random from url's hash
			var hash = Math.Abs(context.Request.Url.GetHashCode()); // 32 bit
			// The hash fills both halves of the 64 bits; for example, hash 1 gives 4294967297
			// ticks.
			var ticks = hash + (((long)hash) << 32); // 64 bit

			// floor to period
			var timeRandomOffset = TimeSpan.FromTicks(ticks % period.Ticks);
			// The latest time not after now that lies offset past a period boundary; with hour
			// boundaries, offset 20 minutes and now 10:05, this is 9:20.
			var timeFloored = Date.Floor(now - timeRandomOffset, period) + timeRandomOffset; // floor to period offset by <0,period)

			// clamp to 1 second precision
			var lastModified = Date.Floor(timeFloored, TimeSpan.FromSeconds(1));
			return lastModified;
		}
	}

	/// <summary>
	/// Base class for rendering small caches on clients
	/// </summary>
	public abstract class CacheForPeriodHttpHandler
		: CachingHttpHandler
	{
		/// <summary>
		/// Granularity at which last modified changes, the longer the timeout the more efficienct caching is
		/// </summary>
		private readonly TimeSpan _last_modified_granularity;

		/// <summary>
		/// Initializes an instance of the <see cref="CacheForPeriodHttpHandler"/> class
		/// </summary>
		protected CacheForPeriodHttpHandler(TimeSpan last_modified_granularity)
		{
			// assign properties
			_last_modified_granularity = last_modified_granularity;
		}

		/// <summary>
		/// Try returns last modified, for 'random period' semantic we take current time and floor to the period specified
		/// </summary>
		public override bool TryFindLastModified(HttpContext context, DateTime now, out DateTime last_modified)
		{
			// Always succeeds, and each URL's last modified steps once per granularity at its own
			// phase.
			last_modified = LastModifiedRandom(context, now, _last_modified_granularity);
			return true;
		}

		/// <summary>
		/// Returns true as it's based on <see cref="TryFindLastModified"/> and sets expiry to what was used as last_modified plus period
		/// </summary>
		public override bool TryFindExpires(HttpContext context, DateTime now, out DateTime expires)
		{
			// we reuse TryFindLastModified
			DateTime last_modified;
			if (TryFindLastModified(context, now, out last_modified))
			{
				// expire max_age after last_modified, which is based on now (so it is always valid)
				expires = last_modified.Add(_last_modified_granularity);
				return true;
			}
			else
			{
				// failed
				expires = default(DateTime);
				return false;
			}
		}
	}
}
