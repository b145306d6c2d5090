using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	public class StreamsTests
	{
		static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

		static Tuple<TcpClient, TcpClient> Pair()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				var client = new TcpClient();
				var accept = listener.AcceptTcpClientAsync();
				client.Connect((IPEndPoint)listener.LocalEndpoint);
				Assert.True(accept.Wait(Bound));
				return Tuple.Create(client, accept.Result);
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void FramedBufferCrossesLoopbackTcp()
		{
			var pair = Pair();
			using (pair.Item1)
			using (pair.Item2)
			{
				var payload = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
				var write = new MemoryStream(payload, 0, payload.Length, false, true).WriteFramedBufferAsync(pair.Item1.GetStream());
				var read = pair.Item2.GetStream().ReadFramedBufferAsync();
				Assert.True(write.Wait(Bound));
				Assert.True(read.Wait(Bound));
				Assert.Equal(payload, read.Result);
			}
		}
	}
}
