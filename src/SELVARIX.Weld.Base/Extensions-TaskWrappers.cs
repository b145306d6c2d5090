/*
 * Adapts Begin/End method pairs from WCF, WCF Data Services and sockets into Tasks through
 * Task.Factory.FromAsync. Each wrapper starts the operation as soon as it is called. The returned
 * Task completes when the matching End method runs, carrying its return value or its exception. No
 * wrapper passes a state object, so each gives null as the state.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Net.Sockets;
using Enumerable = System.Linq.Enumerable;

namespace SELVARIX.Weld.Base
{
	public static partial class Extensions
	{
		public static Task OpenAsync(this ICommunicationObject communication_object)
		{
			return Task.Factory.FromAsync(communication_object.BeginOpen, communication_object.EndOpen, null);
		}

		public static Task CloseAsync(this ICommunicationObject communication_object)
		{
			return Task.Factory.FromAsync(communication_object.BeginClose, communication_object.EndClose, null);
		}

		public static Task WriteMessageAsync(this MessageEncoder encoder, Message message, System.IO.Stream stream)
		{
			// Passes the message and stream through FromAsync's two-argument overload. The task
			// completes once the encoder has written the message to the stream.
			return Task.Factory.FromAsync(encoder.BeginWriteMessage, encoder.EndWriteMessage, message, stream, null);
		}

		public static Task<DataServiceResponse> SaveChangesAsync(
			this DataServiceContext context,
			SaveChangesOptions save_changes_options
			)
		{
			return Task.Factory.FromAsync(
				context.BeginSaveChanges, 
				context.EndSaveChanges, 
				save_changes_options, 
				null
				);
		}

		public static Task<IEnumerable<T>> ExecuteAsync<T>(this DataServiceContext context, DataServiceQueryContinuation<T> continuation)
		{
			return Task.Factory.FromAsync(
				context.BeginExecute<T>,
				async_result => context.EndExecute<T>(async_result), 
				continuation, 
				null
				);
		}

		/// <summary>
		/// Runs a single query. The task's result is the first page of entities, which may end with
		/// a continuation that the other ExecuteAsync overload can fetch.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteAsync<T>(this DataServiceQuery<T> query)
		{
			return Task.Factory.FromAsync(
				query.BeginExecute,
				query.EndExecute,
				null
				);
		}

		public static Task<DataServiceResponse> ExecuteBatchAsync(
			this DataServiceContext context, 
			IEnumerable<DataServiceRequest> queries
			)
		{
			// The requests are copied to an array inside the begin delegate. FromAsync calls that
			// delegate at once, so the enumeration happens before this method returns.
			Func<AsyncCallback, object, IAsyncResult> begin = (callback, state) => context.BeginExecuteBatch(callback, state, queries.ToArray());
			return Task.Factory.FromAsync(begin, context.EndExecuteBatch, null);
		}

		/// <summary>
		/// bytes is the number of datagram bytes to send, counted from index 0. The task yields the
		/// count EndSend reports.
		/// </summary>
		public static Task<int> SendAsync(
			this UdpClient udp_client, 
			byte[] datagram, 
			int bytes, 
			IPEndPoint end_point
			)
		{
			return Task.Factory.FromAsync(
				udp_client.BeginSend,
				udp_client.EndSend,
				datagram,
				bytes,
				end_point,
				null
				);
		}

		public static Task ConnectAsync(this TcpClient tcp_client, IPAddress address, int port)
		{
			return Task.Factory.FromAsync(
				tcp_client.BeginConnect, 
				tcp_client.EndConnect, 
				address, 
				port,
				null
				);
		}

		/// <summary>
		/// Each call accepts exactly one pending client. Call it again in a loop to keep accepting.
		/// </summary>
		public static Task<TcpClient> AcceptTcpClientAsync(this TcpListener tcp_listener)
		{
			return Task.Factory.FromAsync(
				tcp_listener.BeginAcceptTcpClient,
				tcp_listener.EndAcceptTcpClient,
				null
				);
		}
	}
}
