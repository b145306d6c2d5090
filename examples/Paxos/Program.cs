// The library's example: two mesh nodes on loopback; the proposer sends a Propose, the acceptor records it
// in its storage and answers with a Learn, which the proposer records in its own. Each prints what it holds.
using System;
using System.IO;
using System.Net;
using System.Threading;
using SELVARIX.Paxos;
using SELVARIX.Paxos.Esent;
using SELVARIX.Paxos.Network;
using SELVARIX.Weld.Base;

static class Program
{
	static int Main(string[] args)
	{
		// The folder is the first argument when one is given, otherwise a new directory under the
		// system temp path; each node keeps its store in its own subfolder.
		var folder = args.Length > 0 ? args[0] : FileSystem.MakeTemporaryDirectory(Path.GetTempPath());
		var loopback = IPAddress.Parse("127.0.0.1"); // Mono's IPAddress.Loopback cannot be serialized
		var proposer = new IPEndPoint(loopback, Network.FindUnusedPort());
		var acceptor = new IPEndPoint(loopback, Network.FindUnusedPort());
		// Starts at two because two proposals are sent and the acceptor answers each with one
		// Learn; the wait below ends only after both are recorded.
		var learned = new CountdownEvent(2);

		using (var proposerStorage = new EsentStorage<IPEndPoint, object>(Path.Combine(folder, "proposer"), null))
		using (var acceptorStorage = new EsentStorage<IPEndPoint, object>(Path.Combine(folder, "acceptor"), null))
		using (var proposerMesh = new Mesh<Message>(proposer))
		using (var acceptorMesh = new Mesh<Message>(acceptor))
		using (acceptorMesh.Subscribe(received =>
		{
			// The acceptor's handler casts every message it gets to a Propose, records the accept,
			// and then sends a Learn with the same instance and proposal back to the endpoint the
			// message came from.
			var propose = (Message.Propose<IPEndPoint, object>)received.Item2;
			acceptorStorage.RecordAccept(propose);
			acceptorMesh.OnNext(Tuple.Create(received.Item1, (Message)new Message.Learn<IPEndPoint, object>(propose.instance, propose.proposal)));
		}))
		using (proposerMesh.Subscribe(received =>
		{
			// Each recorded Learn counts down once.
			proposerStorage.RecordLearn((Message.Learn<IPEndPoint, object>)received.Item2);
			learned.Signal();
		}))
		{
			var round = new Round<IPEndPoint>(1, proposer);
			// Both proposals share one round owned by the proposer and differ in their second
			// argument; the second proposal carries a ProposalStop instead of a value.
			proposerMesh.OnNext(Tuple.Create(acceptor, (Message)new Message.Propose<IPEndPoint, object>(round, 0, "hello")));
			proposerMesh.OnNext(Tuple.Create(acceptor, (Message)new Message.Propose<IPEndPoint, object>(round, 1, new ProposalStop())));
			// Fails with exit code 1 if both Learns have not arrived within 30 seconds.
			if (!learned.Wait(TimeSpan.FromSeconds(30)))
			{
				Console.Error.WriteLine("no answer from the acceptor at {0}", acceptor);
				return 1;
			}
			Console.WriteLine("storage in {0}", folder);
			Print("acceptor " + acceptor, acceptorStorage);
			Print("proposer " + proposer, proposerStorage);
		}
		return 0;
	}

	static void Print(string name, EsentStorage<IPEndPoint, object> storage)
	{
		// Prints the promise and the instance lists, then the value of each accepted and each
		// learned instance.
		Console.WriteLine("{0}: promised {1}, accepted {2}, learned {3}", name, storage.Promised, storage.AcceptedInstances, storage.LearnedInstances);
		foreach (var instance in storage.AcceptedInstances)
			Console.WriteLine("  accepted {0}", storage.Accepted(instance));
		foreach (var instance in storage.LearnedInstances)
			Console.WriteLine("  learned  {0}", storage.Learned(instance));
	}
}
