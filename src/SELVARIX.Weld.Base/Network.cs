/*
 * Static networking helpers: process-wide ServicePointManager tuning, DNS label checks, free-port
 * lookup, header-name text and HTTP downloads. On the download path, Create builds an uncached
 * request with its own cookie container. The stream DownloadAsync then fetches the body into a
 * MemoryStream under a timeout and a size cap, and the string overloads decode that buffer.
 * TryExtractResponse pulls an HTTP response out of a failed request's exception chain, and
 * IPEndPointComparer orders endpoints for sorting.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base
{
  public static class Network
  {
    /// <summary>
    /// Matches 3 to 63 characters made of lowercase letters, digits and hyphens, with no hyphen at
    /// either end. Without IgnoreCase, "Web-01" fails while "web-01" passes, and "ab" fails because
    /// the middle group needs at least one character.
    /// </summary>
    private static readonly Regex _dns_name_validation =
      new Regex(@"^([a-z]|\d){1}([a-z]|-|\d){1,61}([a-z]|\d){1}$", RegexOptions.Compiled);

    /// <summary>
    /// Changes global ServicePointManager settings, so it affects every HttpWebRequest the process
    /// creates afterwards: there is no Expect: 100-continue round trip, up to 1000 connections are
    /// allowed per endpoint, and Nagle is off so small writes are sent at once.
    /// </summary>
    public static void SetConfigurationPerformance()
    {
      ServicePointManager.Expect100Continue = false;
      ServicePointManager.DefaultConnectionLimit = 1000;
      ServicePointManager.UseNagleAlgorithm = false;
    }

    public static bool IsValidDnsName(string name)
    {
      return _dns_name_validation.IsMatch(name);
    }


    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port. The listener is stopped before
    /// returning, so the port is no longer held when the caller receives it.
    /// </summary>
    public static int FindUnusedPort()
    {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

      try
      {
        listener.Start();
        IPEndPoint endpoint = (IPEndPoint)listener.LocalEndpoint;
        return endpoint.Port;
      }
      finally
      {
        listener.Stop();
      }
    }

    /// <summary>
    /// Covers only the three headers listed. Any other value goes to Validation.Unhandled and
    /// yields null if that call returns.
    /// </summary>
    public static string ToString(HttpRequestHeader header)
    {
      switch (header)
      {
        case HttpRequestHeader.AcceptEncoding: return "Accept-Encoding";
        case HttpRequestHeader.IfModifiedSince: return "If-Modified-Since";
        case HttpRequestHeader.IfNoneMatch: return "If-None-Match";

        default:
        {
          Validation.Unhandled(header);
          return null;
        }
      }
    }

    public static string ToString(HttpResponseHeader header)
    {
      switch (header)
      {
        case HttpResponseHeader.ContentEncoding: return "Content-Encoding";
        case HttpResponseHeader.ContentLength: return "Content-Length";

        default:
        {
          Validation.Unhandled(header);
          return null;
        }
      }
    }

    /// <summary>
    /// Uses the first WebException that EnumerateInner yields for error. The response is set only
    /// when that exception carries an HttpWebResponse, so a failure with no HTTP reply returns
    /// false with response null.
    /// </summary>
    public static bool TryExtractResponse(Exception error, out HttpWebResponse response)
    {
      WebException webError = error.EnumerateInner().OfType<WebException>().FirstOrDefault();
      response = webError != null ? webError.Response as HttpWebResponse : null;
      return response != null;
    }

    /// <summary>
    /// A null userAgent keeps the request's default. Each request gets its own CookieContainer, so
    /// cookies are not shared between requests, and the local cache is bypassed.
    /// </summary>
    public static HttpWebRequest Create(Uri uri, string userAgent)
    {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);

      if (userAgent != null)
      {
        request.UserAgent = userAgent;
      }

      request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
      request.CookieContainer = new CookieContainer();

      return request;
    }

    public static async Task<string> DownloadAsync(Uri uri, TimeSpan timeout, string userAgent, long maxBytes, System.Text.Encoding encoding)
    {
      string result = await Network.DownloadAsync(Network.Create(uri, userAgent), timeout, maxBytes, encoding).DropContext();
      return result;
    }

    public static async Task<string> DownloadAsync(HttpWebRequest request, TimeSpan timeout, long maxBytes, System.Text.Encoding encoding)
    {
      using (MemoryStream stream = await DownloadAsync(request, timeout, maxBytes).DropContext())
      {
        // GetBuffer avoids a copy but may hold spare capacity, so only Length bytes are decoded.
        // The checked cast throws OverflowException past int.MaxValue.
        string result = encoding.GetString(stream.GetBuffer(), 0, checked((int)stream.Length));
        return result;
      }
    }

    public static async Task<MemoryStream> DownloadAsync(Uri uri, TimeSpan timeout, string userAgent, long maxBytes)
    {
      MemoryStream result = await Network.DownloadAsync(Network.Create(uri, userAgent), timeout, maxBytes).DropContext();
      return result;
    }

    public static async Task<MemoryStream> DownloadAsync(HttpWebRequest request, TimeSpan timeout, long maxBytes)
    {
      // http://blogs.msdn.com/b/pfxteam/archive/2011/12/15/10248293.aspx

      using (Concurrency.TimeoutToken token = new Concurrency.TimeoutToken(timeout))
      using (token.Token.Register(() => { request.Abort(); }))
      {
        // When the timeout fires, the registration above aborts the request, which ends this await
        // or the copy below.
        HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().DropContext();

        // Don't dispose due to content-length lies
        MemoryStream memoryStream = new MemoryStream((int)Math.Min(maxBytes, Math.Max(0, response.ContentLength)));

        // The initial capacity above is min(maxBytes, ContentLength), with an unknown length of -1
        // clamped to 0. For example, ContentLength 5000 and maxBytes 1000 give 1000.
        // CopyStreamAsync gets the same cap and timeout token.
        using (Stream responseStream = response.GetResponseStream())
        {
          await Streams.CopyStreamAsync(responseStream, memoryStream, token.Token, maxBytes).DropContext();
        }

        // Rewinds so the caller reads from the start. The caller owns the returned stream and
        // disposes it.
        memoryStream.Position = 0;
        return memoryStream;
      }
    }

    /// <summary>
    /// Sorts null endpoints first, then by port, and for equal ports by the text form of the
    /// address.
    /// </summary>
    public sealed class IPEndPointComparer : IComparer<IPEndPoint>
    {
      public int Compare(IPEndPoint lhs, IPEndPoint rhs)
      {
        if (lhs == null && rhs == null) return 0;
        if (lhs == null) return -1;
        if (rhs == null) return 1;

        if (lhs.Port == rhs.Port)
        {
          string lhsAddress = lhs.Address.ToString();
          string rhsAddress = rhs.Address.ToString();
          return lhsAddress.CompareTo(rhsAddress);
        }
        else
        {
          return lhs.Port.CompareTo(rhs.Port);
        }
      }
    }
  }
}
