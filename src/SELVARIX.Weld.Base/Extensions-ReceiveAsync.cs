/*
 * Turns one UdpClient BeginReceive/EndReceive round trip into a Task whose result pairs the
 * datagram bytes with the sender's endpoint.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base
{
    public static partial class Extensions
    {
        public static Task<Tuple<byte[], IPEndPoint>> ReceiveAsync(this UdpClient udp_client, IPEndPoint end_point)
		{
			var task_completion = new TaskCompletionSource<Tuple<byte[], IPEndPoint>>();
			udp_client.BeginReceive(async_result => 
				{
					var tcs = (TaskCompletionSource<Tuple<byte[], IPEndPoint>>)async_result.AsyncState;
					try
					{
						// EndReceive overwrites the captured parameter with the sender's address.
						// Only this method's copy changes; the caller's variable keeps its old
						// object.
						var result_datagram = udp_client.EndReceive(async_result, ref end_point);
						tcs.SetResult(Tuple.Create(result_datagram, end_point));
					}
					catch (OperationCanceledException)
					{
						tcs.SetCanceled();
					}
					catch (Exception ex)
					{
						tcs.SetException(ex);
					}
				}, 
				task_completion
				);
			return task_completion.Task;
		}
	}
}
