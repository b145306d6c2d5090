/*
 * Tests the stream helpers: framed buffers, length-limited copies, exact-length reads, copies into
 * a rewound memory stream, and the IStream proxy. Pair builds a connected loopback TCP pair so the
 * same helpers also run over network streams. On those streams, a send shutdown gives the reader
 * end of stream. File streams and decompressing streams cover sources that can and cannot report
 * their length.
 */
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
			// Port 0 picks a free port. The accept is started before the connect, and stopping the
			// listener afterwards leaves the accepted client open.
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
				// 100000 bytes (i * 7, truncated to a byte) are far more than one TCP segment, so
				// the framed read has to gather data over many reads.
				var payload = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
				// The write and the read run at the same time. The MemoryStream is made with a
				// publicly visible buffer.
				var write = new MemoryStream(payload, 0, payload.Length, false, true).WriteFramedBufferAsync(pair.Item1.GetStream());
				var read = pair.Item2.GetStream().ReadFramedBufferAsync();
				Assert.True(write.Wait(Bound));
				Assert.True(read.Wait(Bound));
				Assert.Equal(payload, read.Result);
			}
		}
		[Fact]
		public void CopyStreamAsyncFromMemoryFileAndNetwork()
		{
			var bytes = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
			var memory = new MemoryStream();
			var from_memory = new MemoryStream();
			from_memory.Write(bytes, 0, bytes.Length);
			// Copying starts at the current position, so only the bytes from 100 on arrive.
			from_memory.Position = 100;
			Assert.True(from_memory.CopyStreamAsync(memory).Wait(Bound));
			Assert.Equal(bytes.Skip(100), memory.ToArray());
			// One stream is built over the whole array and one over a 50-byte slice at offset 100.
			// Both must copy exactly what their ToArray returns.
			foreach (var hidden in new[] { new MemoryStream(bytes), new MemoryStream(bytes, 100, 50, false, true) })
			{
				var copied = new MemoryStream();
				Assert.True(hidden.CopyStreamAsync(copied).Wait(Bound));
				Assert.Equal(hidden.ToArray(), copied.ToArray());
			}

			// a source that cannot report its length may hold exactly the maximum, not more; its faults are not lost
			var exact = new MemoryStream();
			// The decompressing stream cannot report its length. With 20000 bytes, a limit of
			// 20000 passes and a limit of 19999 faults.
			Assert.True(Zip.Decompress(new MemoryStream(Zip.Compress(bytes))).CopyStreamAsync(exact, null, bytes.Length).Wait(Bound));
			Assert.Equal(bytes, exact.ToArray());
			Assert.Throws<AggregateException>(() => Zip.Decompress(new MemoryStream(Zip.Compress(bytes))).CopyStreamAsync(new MemoryStream(), null, bytes.Length - 1).Wait(Bound));
			// The uncompressed bytes are not valid compressed data, so decompression fails, and
			// CopyToMemoryStreamAsync must report that as a faulted task.
			Assert.Throws<AggregateException>(() => Zip.Decompress(new MemoryStream(bytes)).CopyToMemoryStreamAsync().Wait(Bound));

			var path = Path.GetTempFileName();
			try
			{
				File.WriteAllBytes(path, bytes);
				var into = new MemoryStream();
				using (var file = File.OpenRead(path))
					Assert.True(file.CopyStreamAsync(into).Wait(Bound));
				Assert.Equal(bytes, into.ToArray());

				// Three frames of 5, 20000 and 3 bytes, the middle one read from a file, are
				// written back to back into one stream. They are read back in that order, so each
				// read must stop exactly at the end of its own frame.
				var frames = new MemoryStream();
				Assert.True(new MemoryStream(bytes, 0, 5, false, true).WriteFramedBufferAsync(frames).Wait(Bound));
				using (var file = File.OpenRead(path))
					Assert.True(file.WriteFramedBufferAsync(frames).Wait(Bound));
				Assert.True(new MemoryStream(bytes, 0, 3, false, true).WriteFramedBufferAsync(frames).Wait(Bound));
				frames.Position = 0;
				foreach (var expected in new[] { bytes.Take(5), bytes, bytes.Take(3) })
				{
					var read = frames.ReadFramedBufferAsync();
					Assert.True(read.Wait(Bound));
					Assert.Equal(expected, read.Result);
				}
			}
			finally
			{
				File.Delete(path);
			}

			var pair = Pair();
			using (pair.Item1)
			using (pair.Item2)
			{
				pair.Item1.GetStream().Write(bytes, 0, bytes.Length);
				// Shutting down the send side gives the reader end of stream after 20000 bytes.
				// The network stream cannot report its length, so the 1000-byte limit is only hit
				// while reading.
				pair.Item1.Client.Shutdown(SocketShutdown.Send);
				var copy = pair.Item2.GetStream().CopyStreamAsync(new MemoryStream(), null, 1000);
				var error = Assert.Throws<AggregateException>(() => copy.Wait(Bound));
				Assert.Contains("too many bytes read", error.InnerException.Message);
			}
		}

		[Fact]
		public void ReadBufferAsyncReportsUnderflow()
		{
			var pair = Pair();
			using (pair.Item1)
			using (pair.Item2)
			{
				pair.Item1.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
				pair.Item1.Client.Shutdown(SocketShutdown.Send);
				// Only 3 of the 10 requested bytes arrive before end of stream, and the fault
				// message states both counts.
				var read = Streams.ReadBufferAsync(pair.Item2.GetStream(), new byte[10], 0, 10);
				var error = Assert.Throws<AggregateException>(() => read.Wait(Bound));
				Assert.Equal("buffer underflow: 3 of 10 expected.", error.InnerException.Message);
			}
		}

		[Fact]
		public void CopyToMemoryStreamAsyncRewinds()
		{
			// The copy comes back at position 0, ready to be read from the start.
			var copy = new MemoryStream(new byte[] { 5, 6, 7 }).CopyToMemoryStreamAsync();
			Assert.True(copy.Wait(Bound));
			Assert.Equal(0, copy.Result.Position);
			Assert.Equal(new byte[] { 5, 6, 7 }, copy.Result.ToArray());
		}

		[Fact]
		public void StreamProxyServesIStream()
		{
			var stream = new MemoryStream();
			IStream proxy = new StreamProxy(stream);
			// Writes four bytes, then seeks to 1 from the start (origin 0). The clone starts at
			// that offset, so reading two bytes from it yields 2 and 3.
			proxy.Write(new byte[] { 1, 2, 3, 4 }, 4, IntPtr.Zero);
			proxy.Seek(1, 0, IntPtr.Zero);
			IStream clone;
			proxy.Clone(out clone);
			var buffer = new byte[2];
			clone.Read(buffer, 2, IntPtr.Zero);
			Assert.Equal(new byte[] { 2, 3 }, buffer);
			STATSTG stat;
			// Stat must give the length, 4, as cbSize and a grfMode of 2. Revert is not supported
			// and throws.
			proxy.Stat(out stat, 0);
			Assert.Equal(4, stat.cbSize);
			Assert.Equal(2, stat.grfMode);
			Assert.Throws<NotSupportedException>(() => proxy.Revert());
			var whole = new MemoryStream();
			proxy.Seek(0, 0, IntPtr.Zero);
			// After a rewind to 0, a CopyTo of up to long.MaxValue bytes copies the whole stream
			// into a second proxy. IntPtr.Zero is passed for both count pointers.
			proxy.CopyTo(new StreamProxy(whole), long.MaxValue, IntPtr.Zero, IntPtr.Zero);
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, whole.ToArray());
		}
	}
}
