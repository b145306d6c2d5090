/*
 * Exercises the Network helpers and the task-returning socket and channel extensions, using
 * loopback endpoints only. A private HTTP server on a port from FindUnusedPort answers a few fixed
 * paths. The download test uses it to drive success, byte-limit, timeout and 404 cases. Each wait
 * is capped by Bound, so a stuck task fails an assertion instead of hanging the run. Other tests
 * check DNS-name rules, the ordering of the endpoint comparer, the ServicePointManager settings,
 * the UDP and TCP task wrappers, and opening and closing WCF channel objects.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	public class NetworkTests
	{
		/// <summary>
		/// Upper limit on every wait: long enough for a slow machine, but finite, so a hang shows
		/// up as a failed assertion.
		/// </summary>
		static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

		// a loopback HTTP server: /text, /big (10000 bytes), /slow (answers after 5 s); anything else is 404
		sealed class Server : IDisposable
		{
			readonly HttpListener _listener = new HttpListener();
			/// <summary>
			/// HttpListener requires a prefix to end with a slash, and callers append path names
			/// such as "text" to Root.
			/// </summary>
			public readonly string Root = "http://127.0.0.1:" + Network.FindUnusedPort() + "/";

			public Server()
			{
				_listener.Prefixes.Add(Root);
				_listener.Start();
				// The accept loop runs on a background thread, so it cannot keep the test process
				// alive. Each request is answered on the thread pool, so the 5-second /slow reply
				// does not hold up other requests.
				new Thread(() =>
				{
					while (true)
					{
						HttpListenerContext context;
						// GetContext throws once Dispose closes the listener, and that exception
						// ends the loop and the thread.
						try { context = _listener.GetContext(); } catch (Exception) { return; }
						ThreadPool.QueueUserWorkItem(_ => Answer(context));
					}
				}) { IsBackground = true }.Start();
			}

			static void Answer(HttpListenerContext context)
			{
				// Any exception while answering, for example a write after the client has gone, is
				// swallowed. An unhandled exception on a thread-pool thread would end the whole
				// test process.
				try
				{
					var path = context.Request.Url.AbsolutePath;
					// body stays null for unknown paths, which then get only a 404 status and no
					// content.
					byte[] body = null;
					if (path == "/text")
						body = Encoding.UTF8.GetBytes("h\u00e9llo");
					else if (path == "/big")
						body = new byte[10000];
					else if (path == "/slow")
					{
						// The sleep outlasts the 200 ms client timeout used in the test, so the
						// client gives up before any byte arrives.
						Thread.Sleep(5000);
						body = new byte[1];
					}
					else
						context.Response.StatusCode = 404;
					if (body != null)
						context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}
				catch (Exception) { }
			}

			public void Dispose()
			{
				// Closing the listener makes the blocked GetContext in the accept thread throw,
				// which stops that thread.
				_listener.Close();
			}
		}

		[Fact]
		public void DownloadAsyncFetchesText()
		{
			using (var server = new Server())
			{
				// The character é takes two bytes in UTF-8, so the expected string only comes back
				// if the body is decoded with the given encoding.
				var text = Network.DownloadAsync(new Uri(server.Root + "text"), Bound, "test", 1000, Encoding.UTF8);
				Assert.True(text.Wait(Bound));
				Assert.Equal("h\u00e9llo", text.Result);
			}
		}

		[Fact]
		public void DownloadAsyncLimitsBytesTimeAndStatus()
		{
			using (var server = new Server())
			{
				// With a limit of 20000 the 10000-byte body fits and arrives whole. With a limit
				// of 5000 the test expects a fault whose message says too many bytes were read.
				var big = Network.DownloadAsync(new Uri(server.Root + "big"), Bound, null, 20000);
				Assert.True(big.Wait(Bound));
				Assert.Equal(10000, big.Result.Length);

				var tooBig = Network.DownloadAsync(new Uri(server.Root + "big"), Bound, null, 5000);
				var error = Assert.Throws<AggregateException>(() => tooBig.Wait(Bound));
				Assert.Contains("too many bytes read", error.InnerException.Message);

				// The 200 ms timeout ends the request long before /slow answers after 5 s. The
				// 4-second wait is also shorter than that sleep, so the fault can only come from
				// the timeout. EnumerateInner searches all inner exceptions for the WebException.
				var slow = Network.DownloadAsync(new Uri(server.Root + "slow"), TimeSpan.FromMilliseconds(200), null, 100);
				error = Assert.Throws<AggregateException>(() => slow.Wait(TimeSpan.FromSeconds(4)));
				Assert.Equal(WebExceptionStatus.RequestCanceled, error.EnumerateInner().OfType<WebException>().First().Status);

				var missing = Network.DownloadAsync(new Uri(server.Root + "missing"), Bound, null, 100);
				error = Assert.Throws<AggregateException>(() => missing.Wait(Bound));
				HttpWebResponse response;
				// A 404 faults the task, but the test expects the HttpWebResponse to be
				// recoverable from the AggregateException. An exception that carries no response
				// yields false.
				Assert.True(Network.TryExtractResponse(error, out response));
				Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
				Assert.Equal(new[] { HttpStatusCode.NotFound }, error.HttpStatusCodes().ToArray());
				Assert.Equal(HttpStatusCode.NotFound, error.GetHttpStatusCode());
				Assert.False(Network.TryExtractResponse(new InvalidOperationException(), out response));
			}
		}

		[Fact]
		public void NamesPortsAndEndpoints()
		{
			// The expected rules: letters, digits and inner hyphens pass. A leading hyphen, a
			// one-character name and an uppercase letter fail.
			Assert.True(Network.IsValidDnsName("my-host1"));
			Assert.False(Network.IsValidDnsName("-host"));
			Assert.False(Network.IsValidDnsName("a"));
			Assert.False(Network.IsValidDnsName("Host"));

			// Starting a listener on the returned port shows that the port really was free at that
			// moment.
			var port = Network.FindUnusedPort();
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			listener.Stop();

			var comparer = new Network.IPEndPointComparer();
			var a = new IPEndPoint(IPAddress.Parse("127.0.0.2"), 80);
			var b = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 81);
			var c = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 80);
			// The expected order puts null first, then sorts by port, then by address. c and a
			// share port 80 and are split by address (.1 before .2), and b on port 81 comes last.
			Assert.Equal(new[] { null, c, a, b }, new[] { b, a, null, c }.OrderBy(x => x, comparer));

			// These ServicePointManager settings are process-wide, so they also hold for every
			// later test in the process.
			Network.SetConfigurationPerformance();
			Assert.False(ServicePointManager.Expect100Continue);
			Assert.Equal(1000, ServicePointManager.DefaultConnectionLimit);
		}

		[Fact]
		public void SocketAndChannelTasks()
		{
			// Binding to port 0 lets the operating system pick free ports, which are read back
			// through LocalEndPoint.
			using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			using (var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				var to = (IPEndPoint)receiver.Client.LocalEndPoint;
				var received = receiver.ReceiveAsync(new IPEndPoint(IPAddress.Any, 0));
				// SendAsync reports the number of bytes sent, 3 here. The received tuple carries
				// the data and the endpoint of the sender.
				Assert.Equal(3, Extensions.SendAsync(sender, new byte[] { 1, 2, 3 }, 3, to).Result);
				Assert.True(received.Wait(Bound));
				Assert.Equal(new byte[] { 1, 2, 3 }, received.Result.Item1);
				Assert.Equal(((IPEndPoint)sender.Client.LocalEndPoint).Port, received.Result.Item2.Port);
			}

			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				using (var client = new TcpClient())
				{
					// The accept is started before the connect, so both tasks can complete against
					// each other.
					var accepted = Extensions.AcceptTcpClientAsync(listener);
					Assert.True(Extensions.ConnectAsync(client, IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port).Wait(Bound));
					Assert.True(accepted.Wait(Bound));
					using (accepted.Result)
						Assert.True(accepted.Result.Connected);
				}
			}
			finally
			{
				listener.Stop();
			}

			// A client-side factory and a server-side listener are built from a default
			// BasicHttpBinding. OpenAsync and CloseAsync must complete within Bound and move the
			// state to Opened and then Closed.
			var binding = new BasicHttpBinding();
			var factory = binding.BuildChannelFactory<IRequestChannel>();
			Assert.True(factory.OpenAsync().Wait(Bound));
			Assert.Equal(CommunicationState.Opened, factory.State);
			Assert.True(factory.CloseAsync().Wait(Bound));
			Assert.Equal(CommunicationState.Closed, factory.State);

			var channels = binding.BuildChannelListener<IReplyChannel>(new Uri("http://127.0.0.1:" + Network.FindUnusedPort() + "/"));
			Assert.True(channels.OpenAsync().Wait(Bound));
			Assert.True(channels.CloseAsync().Wait(Bound));
			Assert.Equal(CommunicationState.Closed, channels.State);
		}
	}
}
