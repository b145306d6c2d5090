/*
 * Tests the ESENT-backed Paxos storage and the TCP mesh that carries items between endpoints. The
 * storage test records a promise, some accepts and some learns, then reopens the same folder to
 * check they persisted. It then truncates and clears the cache to show which entries survive and
 * which are still served from memory. A second part shows that a database file without tables
 * fails to open once and then starts empty. The mesh test sends items both ways and to itself,
 * checks that a frame of a refused type is never deserialized, and checks that disposing a mesh
 * stops its listener.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Isam.Esent.Interop;
using SELVARIX.Paxos;
using SELVARIX.Paxos.Esent;
using SELVARIX.Paxos.Network;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	public class PaxosTests
	{
		static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

		/// <summary>
		/// Every proposal uses round (3, "a"), the same round the storage test promises.
		/// </summary>
		static Message.Propose<string, object> Propose(int instance, object proposal)
		{
			return new Message.Propose<string, object>(new Round<string>(3, "a"), instance, proposal);
		}

		[Fact]
		public void EsentStorageRecordsReopensAndTruncates()
		{
			// Each test gets a fresh temporary directory, and DirectoryScope is disposed at the
			// end of the block.
			var folder = FileSystem.MakeTemporaryDirectory(Path.GetTempPath());
			using (new FileSystem.DirectoryScope(folder))
			{
				using (var storage = new EsentStorage<string, object>(folder, null))
				{
					// A new store starts with promised round number 0.
					Assert.Equal(0, storage.Promised.round.number);
					// The promise covers Ranges(0, 5). Instances 0, 1, 2 and 4 are accepted,
					// leaving 3 out. Instances 0, 1 and 2 are learned, and instance 1 learns a
					// ProposalStop.
					storage.RecordPromise(new Message.Prepare<string>(new Round<string>(3, "a"), new Ranges(0, 5)));
					foreach (var instance in new[] { 0, 1, 2, 4 })
						storage.RecordAccept(Propose(instance, "v" + instance));
					storage.RecordLearn(new Message.Learn<string, object>(0, "v0"));
					storage.RecordLearn(new Message.Learn<string, object>(1, new ProposalStop()));
					storage.RecordLearn(new Message.Learn<string, object>(2, "v2"));
					// Instance 4 is accepted but never learned, so Learned returns null for it.
					Assert.Equal("v4", storage.Accepted(4).proposal);
					Assert.Null(storage.Learned(4));
				}
				// Reopening the same folder must restore everything recorded above.
				using (var storage = new EsentStorage<string, object>(folder, null))
				{
					Assert.Equal(3, storage.Promised.round.number);
					Assert.True(new Ranges(0, 5).Equals(storage.Promised.instances));
					Assert.Equal(new[] { 0, 1, 2, 4 }, storage.AcceptedInstances.ToArray());
					Assert.Equal(new[] { 0, 1, 2 }, storage.LearnedInstances.ToArray());
					Assert.IsType<ProposalStop>(storage.Learned(1).proposal);
					Assert.Equal("v2", storage.Accepted(2).proposal);
					Assert.Equal("v0", storage.Accepted(0).proposal);

					// Traced by the assertions: the accepted instances 0, 1, 2, 4 become 1, 4, and
					// the learned instances 0, 1, 2 become 1. Entries below 3 are dropped, except
					// instance 1, which holds the learned ProposalStop.
					storage.Truncate(3);
					Assert.Equal(new[] { 1, 4 }, storage.AcceptedInstances.ToArray());
					Assert.Equal(new[] { 1 }, storage.LearnedInstances.ToArray());
					// Instance 0 is still served from the cache after truncation. Only ClearCache
					// makes its removal visible to Accepted and Learned.
					Assert.Equal("v0", storage.Accepted(0).proposal);
					storage.ClearCache();
					Assert.Null(storage.Accepted(0));
					Assert.Null(storage.Learned(2));
					// Instance 1 survived truncation, so it is still read back after the cache is
					// cleared.
					Assert.Equal("v1", storage.Accepted(1).proposal);
				}
				// With shouldUseCache set to false, the results match those seen after ClearCache.
				// This shows the truncation was stored in the database, not only dropped from the
				// cache.
				using (var storage = new EsentStorage<string, object>(folder, null, shouldUseCache: false))
				{
					Assert.Equal(new[] { 1, 4 }, storage.AcceptedInstances.ToArray());
					Assert.Equal(new[] { 1 }, storage.LearnedInstances.ToArray());
					Assert.Null(storage.Accepted(2));
					Assert.IsType<ProposalStop>(storage.Learned(1).proposal);
				}
			}

			// a database file left without its tables fails to open once, and is removed so that the next start makes it anew
			var half = FileSystem.MakeTemporaryDirectory(Path.GetTempPath());
			using (new FileSystem.DirectoryScope(half))
			{
				// The database is detached in order (database, then session, then instance), which
				// leaves a closed file for EsentStorage to find.
				using (var instance = new Instance(half, half, TermGrbit.None))
				using (var session = new Session(instance))
					new Database(session, Path.Combine(half, "paxos.db"), null, CreateDatabaseGrbit.None).Dispose();
				Assert.ThrowsAny<EsentException>(() => new EsentStorage<string, object>(half, null));
				using (var storage = new EsentStorage<string, object>(half, null))
					Assert.Empty(storage.AcceptedInstances);
			}
		}

		[Fact]
		public void OnlyARepeatedLearnIsRedundant()
		{
			var folder = FileSystem.MakeTemporaryDirectory(Path.GetTempPath());
			using (new FileSystem.DirectoryScope(folder))
			using (var storage = new EsentStorage<string, object>(folder, null))
			{
				// A learn counts as redundant only when the first argument is a Learn with the
				// same instance and the same proposal. Two separately created ProposalStop objects
				// count as equal. A different instance, a different value, a null first argument,
				// or a Propose as first argument all give false.
				var learn = new Message.Learn<string, object>(5, new ProposalStop());
				Assert.True(storage.IsRedundantLearn(learn, new Message.Learn<string, object>(5, new ProposalStop())));
				Assert.False(storage.IsRedundantLearn(learn, new Message.Learn<string, object>(6, new ProposalStop())));
				Assert.False(storage.IsRedundantLearn(learn, new Message.Learn<string, object>(5, "other")));
				Assert.False(storage.IsRedundantLearn(null, learn));
				Assert.False(storage.IsRedundantLearn(Propose(5, new ProposalStop()), learn));
			}
		}

		[Fact]
		public void MeshesExchangeItemsAndDeliverToSelf()
		{
						// Each subscriber adds items to a BlockingCollection, so the test can wait
						// for them with TryTake and the Bound timeout.
						var a = new IPEndPoint(IPAddress.Parse("127.0.0.1"), Network.FindUnusedPort());
			var b = new IPEndPoint(IPAddress.Parse("127.0.0.1"), Network.FindUnusedPort());
			var atA = new BlockingCollection<Tuple<IPEndPoint, string>>();
			var atB = new BlockingCollection<Tuple<IPEndPoint, string>>();
			using (var meshA = new Mesh<string>(a))
			{
				using (var meshB = new Mesh<string>(b))
				using (meshA.Subscribe(atA.Add))
				using (meshB.Subscribe(atB.Add))
				{
					Tuple<IPEndPoint, string> item;
					// OnNext takes a (destination, item) pair. The receiving subscriber gets
					// (sender, item), so the endpoint changes from destination to source.
					meshA.OnNext(Tuple.Create(b, "to b"));
					Assert.True(atB.TryTake(out item, Bound));
					Assert.Equal(Tuple.Create(a, "to b"), item);

					meshB.OnNext(Tuple.Create(a, "to a"));
					Assert.True(atA.TryTake(out item, Bound));
					Assert.Equal(Tuple.Create(b, "to a"), item);

					// An item addressed to the mesh's own endpoint still reaches that mesh's own
					// subscriber.
					meshA.OnNext(Tuple.Create(a, "to self"));
					Assert.True(atA.TryTake(out item, Bound));
					Assert.Equal(Tuple.Create(a, "to self"), item);

					// a frame holding a type that no message is made of is refused unbuilt, and its connection closed
					using (var peer = new TcpClient())
					{
						peer.Connect(b);
						var stream = peer.GetStream();
						// An IPEndPoint frame is written first, then a Probe frame. Probe counts
						// every deserialization, so Built staying 0 proves the Probe was refused
						// before it was built.
						foreach (var frame in new object[] { new IPEndPoint(IPAddress.Parse("127.0.0.1"), Network.FindUnusedPort()), new Probe() })
						{
							var buffer = new MemoryStream();
							new BinaryFormatter().Serialize(buffer, frame);
							buffer.Position = 0;
							Assert.True(buffer.WriteFramedBufferAsync(stream).Wait(Bound));
						}
						// The receive timeout caps the wait at Bound. A read of 0 bytes, or an
						// IOException, counts as a closed connection.
						peer.ReceiveTimeout = (int)Bound.TotalMilliseconds;
						int read;
						try { read = stream.Read(new byte[1], 0, 1); } catch (IOException) { read = 0; }
						Assert.Equal(0, read);
					}
					Assert.Equal(0, Probe.Built);
				}
				// meshA is disposed early so the test can poll until its port refuses connections.
				// The using block then disposes it a second time.
				meshA.Dispose();
				// The port is polled every 50 ms until the deadline.
				var deadline = DateTime.UtcNow + Bound;
				while (Listening(a) && DateTime.UtcNow < deadline)
					System.Threading.Thread.Sleep(50);
				Assert.False(Listening(a));
			}
		}

		[Serializable]
		public sealed class Probe
		{
			/// <summary>
			/// Built is static, so it counts across all Probe objects in the test process.
			/// </summary>
			public static int Built;

			[OnDeserialized]
			void Count(StreamingContext context) { ++Built; }
		}

		/// <summary>
		/// A successful connect means something is listening on the endpoint. A SocketException,
		/// such as connection refused, means nothing is.
		/// </summary>
		static bool Listening(IPEndPoint endpoint)
		{
			try
			{
				using (var client = new TcpClient())
					client.Connect(endpoint);
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}
	}
}
