/*
 * Runs the example web application in its host and sends it real HTTP requests. WebHost starts the
 * host's script on an unused loopback port and polls a bundle URL until it answers or a deadline
 * passes. xUnit shares that one host across all of WebTests through IClassFixture, and disposes it
 * afterwards. The tests check the bundle endpoint's output, compression and caching, and the
 * signed endpoint's hash checks. One test drives SignedHttpHandler in process around Reached to
 * check which users it lets through.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	// examples/Web in its host (fastcgi-mono-server4 behind nginx) on a free loopback port, started with the README's command.
	public sealed class WebHost : IDisposable
	{
		public readonly string Root;
		readonly Process _serve;

		public WebHost()
		{
			var port = Network.FindUnusedPort();
			Root = "http://127.0.0.1:" + port + "/";
			// Climbs five directories from the test output folder to the repository, then into the
			// example's folder.
			var script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../examples/Web/serve"));
			_serve = Process.Start(new ProcessStartInfo("bash", script + " " + port) { UseShellExecute = false });
			var deadline = DateTime.UtcNow.AddSeconds(60);
			// Any WebException is retried every 250 ms and rethrown once 60 seconds have passed or
			// the script has exited, so a failed start ends quickly.
			while (true)
			{
				try
				{
					using (var response = (HttpWebResponse)WebRequest.Create(Root + "bundle?cb=data/b.txt").GetResponse())
						if (response.StatusCode == HttpStatusCode.OK)
							break;
				}
				catch (WebException)
				{
					if (DateTime.UtcNow > deadline || _serve.HasExited)
						throw;
					System.Threading.Thread.Sleep(250);
				}
			}
		}

		public void Dispose()
		{
			// TERM, so that the script stops the server and nginx it started
			using (var kill = Process.Start("kill", "-TERM " + _serve.Id))
				kill.WaitForExit(10000);
			// Waits up to 20 seconds for the script to exit after the signal, and kills it only if
			// it has not.
			if (!_serve.WaitForExit(20000))
				_serve.Kill();
			_serve.Dispose();
		}
	}

	// an inner handler that says it was reached; not an HttpAsyncHandlerBase, whose counters would share DiagnosticsTests' values under Mono
	sealed class Reached : IHttpAsyncHandler
	{
		/// <summary>
		/// Completes synchronously: an already finished task serves as the IAsyncResult, and the
		/// callback runs before it is returned.
		/// </summary>
		public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object state)
		{
			context.Response.Write("reached");
			var done = Task.FromResult(state);
			callback(done);
			return done;
		}

		public void EndProcessRequest(IAsyncResult result) { }
		public void ProcessRequest(HttpContext context) { }
		public bool IsReusable { get { return true; } }
	}

	public class WebTests : IClassFixture<WebHost>
	{
		static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

		readonly WebHost _host;

		public WebTests(WebHost host)
		{
			_host = host;
		}

		/// <summary>
		/// Error statuses come back as responses instead of exceptions so tests can assert on them;
		/// a WebException with no response still propagates.
		/// </summary>
		HttpWebResponse Get(string path, Action<HttpWebRequest> prepare = null)
		{
			var request = (HttpWebRequest)WebRequest.Create(_host.Root + path);
			request.Timeout = 20000;
			if (prepare != null)
				prepare(request);
			try
			{
				return (HttpWebResponse)request.GetResponse();
			}
			catch (WebException error) when (error.Response != null)
			{
				return (HttpWebResponse)error.Response;
			}
		}

		static string Read(Stream stream)
		{
			using (var reader = new StreamReader(stream, Encoding.UTF8))
				return reader.ReadToEnd();
		}

		string Text(string path)
		{
			using (var response = Get(path))
				return Read(response.GetResponseStream());
		}

		/// <summary>
		/// Expected bodies: each cb file is wrapped as a call to cb with its contents as an escaped
		/// JavaScript string, and the x file's contents follow unwrapped.
		/// </summary>
		const string A = "cb(\"{\\\"name\\\": \\\"a\\\", \\\"values\\\": [1, 2, 3]}\\n\");";
		const string B = "cb(\"plain text from b\\n\");";
		const string C = "var c = \"raw script\";\n";

		[Fact]
		public void BundleAnswersJsonpThenRawScript()
		{
			using (var response = Get("bundle?cb=data/a.json,data/b.txt&x=data/c.js"))
			{
				Assert.Equal(HttpStatusCode.OK, response.StatusCode);
				Assert.StartsWith("text/javascript", response.ContentType);
				// The cb files come first, in the order given, followed by the raw x file.
				Assert.Equal(A + B + C, Read(response.GetResponseStream()));
				Assert.NotNull(response.Headers["Expires"]);
				Assert.Contains("max-age", response.Headers["Cache-Control"]);
				Assert.NotNull(response.Headers["Last-Modified"]);
			}
		}

		[Fact]
		public void BundleRootIncludedUrlAndCompression()
		{
			// r sets the directory that paths resolve against, and iu=true passes each file's path
			// to the callback ahead of its contents.
			Assert.Equal(B, Text("bundle?cb=b.txt&r=data"));
			Assert.Equal("cb(\"data/b.txt\",\"plain text from b\\n\");", Text("bundle?cb=data/b.txt&iu=true"));
			foreach (var encoding in new[] { "gzip", "deflate" })
				using (var response = Get("bundle?cb=data/a.json,data/b.txt&x=data/c.js", request => request.Headers["Accept-Encoding"] = encoding))
				{
					Assert.Equal(encoding, response.Headers["Content-Encoding"]);
					var body = response.GetResponseStream();
					// The body must inflate with the codec that was requested to the same text as
					// the uncompressed response.
					var inflated = encoding == "gzip" ? (Stream)new GZipStream(body, CompressionMode.Decompress) : new DeflateStream(body, CompressionMode.Decompress);
					Assert.Equal(A + B + C, Read(inflated));
				}
		}

		[Fact]
		public void BundleServesNoConfigurationAndNoCallbackThatIsNotAName()
		{
			using (var response = Get("bundle?cb=Web.config"))
			{
				// Besides a non-OK status, the body must not leak the configuration's SignedKey
				// entry.
				Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);
				Assert.DoesNotContain("SignedKey", Read(response.GetResponseStream()));
			}
			using (var response = Get("bundle?not%20a%20name=data/b.txt"))
				Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);
		}

		[Fact]
		public void BundleNotModifiedSinceItsLastModified()
		{
			DateTime date;
			using (var response = Get("bundle?cb=data/a.json"))
			{
				date = DateTime.Parse(response.Headers["Date"]);
				Assert.True(response.LastModified <= date);
			}
			// A since-date equal to the response Date or 5 seconds later gives 304 with an empty
			// body; one 10 minutes earlier gives 200.
			foreach (var since in new[] { date, date.AddSeconds(5) })
				using (var response = Get("bundle?cb=data/a.json", request => request.IfModifiedSince = since))
				{
					Assert.Equal(HttpStatusCode.NotModified, response.StatusCode);
					Assert.Equal("", Read(response.GetResponseStream()));
				}
			using (var response = Get("bundle?cb=data/a.json", request => request.IfModifiedSince = date.AddMinutes(-10)))
				Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		}

		[Fact]
		public void SignedRequestsReachTheInnerHandlerOnlyWhenTheHashMatches()
		{
			var script = Text("signed?callback=f&a=1");
			Assert.StartsWith("f({", script);
			// Substring(2, Length - 3) strips the leading f( and the final closing parenthesis,
			// leaving the JSON object that holds user and hash.
			var signature = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, string>>(script.Substring(2, script.Length - 3));
			var user = Uri.EscapeDataString(signature["user"]);
			var hash = Uri.EscapeDataString(signature["hash"]);

			// With the matching user and hash, the inner handler echoes the query string.
			var echoed = Text("signed?callback=f&a=1&user=" + user + "&hash=" + hash);
			Assert.Contains("a=1", echoed);
			Assert.Contains("hash=", echoed);

			var otherHash = Uri.EscapeDataString(Convert.ToBase64String(new byte[32]));
			// A different hash, or a changed parameter under the original hash, yields an empty
			// body.
			Assert.Equal("", Text("signed?callback=f&a=1&user=" + user + "&hash=" + otherHash));
			Assert.Equal("", Text("signed?callback=f&a=2&user=" + user + "&hash=" + hash));
			using (var response = Get("signed?callback=not%20a%20name&a=1"))
				Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);

			// the signature was made for the anonymous user: it lets no other user through
			var config = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../examples/Web/Web.config"));
			// The handler needs the raw key, so it is read from the SignedKey appSettings entry of
			// the example's Web.config and decoded from Base64.
			var key = Convert.FromBase64String(XDocument.Load(config).Descendants("add").First(add => (string)add.Attribute("key") == "SignedKey").Attribute("value").Value);
			foreach (var name in new[] { "", "someone" })
			{
				var output = new StringWriter();
				var context = new HttpContext(new HttpRequest("", _host.Root + "signed", "callback=f&a=1&user=" + user + "&hash=" + hash), new HttpResponse(output));
				context.User = new GenericPrincipal(new GenericIdentity(name), null);
				var signed = new SignedHttpHandler(new Reached(), key).ProcessRequestAsync(context);
				// For the anonymous user the task must complete successfully within Bound; for a
				// named user it must not, and nothing may be written.
				Assert.Equal(name == "", ((IAsyncResult)signed).AsyncWaitHandle.WaitOne(Bound) && signed.Status == TaskStatus.RanToCompletion);
				Assert.Equal(name == "" ? "reached" : "", output.ToString());
			}
		}
	}
}
