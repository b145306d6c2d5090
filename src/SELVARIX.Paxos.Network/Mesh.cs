/*
 * Joins peers over TCP into a mesh that carries messages of type T. As an observer it takes
 * (endpoint, message) pairs and sends each message to that endpoint. As an observable it publishes
 * every message received from any peer, tagged with the sender's endpoint. The constructor starts
 * a listener: each accepted socket first reads the peer's own endpoint as a handshake, is then
 * registered in _connection_by_remote, and is read in a loop. Outgoing sends get a connection
 * through ConnectAsync, which writes this node's endpoint as the first frame and then reads
 * replies on the same socket; messages addressed to _self skip the network. Cancelling the shared
 * token in Dispose stops the listener and disposes every connection that registered with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;

using SELVARIX.Weld.Base;


namespace SELVARIX.Paxos.Network {
    public sealed class Mesh <T> : ISubject <Tuple <IPEndPoint, T>>, IDisposable {







        private readonly CancellationTokenSource _cancellation_token_source = new CancellationTokenSource ();
        /// <summary>
        /// Maps a peer's endpoint to its connection; inbound handshakes and outbound connects both
        /// register here, and failed reads or writes remove the entry.
        /// </summary>
        private readonly TaskSharing <IPEndPoint, Connection> _connection_by_remote = new TaskSharing <IPEndPoint, Connection> ();

        private readonly IPEndPoint                             _self;
        private readonly CancellationToken                      _cancellation_token;
        /// <summary>
        /// Called for each connection and for each frame read, so a formatter instance is never
        /// shared between reads.
        /// </summary>
        private readonly Func <IFormatter>                      _MakeFormatter;
        /// <summary>
        /// Incoming messages from all peers, plus loopback messages to _self, flow through this
        /// subject; Rx's Synchronize serializes the notifications and delivers them to observers on
        /// the task pool scheduler.
        /// </summary>
        private readonly ISubject <Tuple <IPEndPoint, T>, Tuple <IPEndPoint, T>> _subject    = Subject.Synchronize (new Subject <Tuple <IPEndPoint, T>> (), Scheduler.TaskPool);


        /// <summary>
        /// self is the identity sent to peers in the handshake, while listen is only the local bind
        /// address, so a node can bind one address and advertise another.
        /// </summary>
        public Mesh                    (IPEndPoint self, IPEndPoint listen = null, Func <IFormatter> MakeFormatter = null)
        {
            _self               = self;
            _MakeFormatter      = MakeFormatter ?? MakeMessageFormatter;
            _cancellation_token = _cancellation_token_source.Token;

            listen = listen ?? self;

            // The listener is started without being awaited, and its task is handed to
            // SwallowExceptions.
            ListenAsync (listen).SwallowExceptions ();
        }


        public void Dispose            ()
        {
            try {
                // Cancelling first runs the registered callbacks, which stop the listener and
                // dispose open connections; only then is the connection map disposed.
                _cancellation_token_source.Cancel ();
                _connection_by_remote.DisposeNoThrow ();
            } catch (Exception e) {e.Swallow ();}
        }


        // what a peer sends is not trusted: the default formatter builds only the types that messages are made of
        private static IFormatter MakeMessageFormatter ()
        {
            var formatter = Serialization.MakeBinaryFormatter ();
            // Wraps the formatter's existing binder, so type resolution still goes through it
            // before the message-type check runs.
            formatter.Binder = new MessageBinder (formatter.Binder);
            return formatter;
        }


        private sealed class MessageBinder : SerializationBinder {
            private readonly SerializationBinder _binder;


            public MessageBinder        (SerializationBinder binder)
            {
                _binder = binder;
            }


            public override Type BindToType (string assemblyName, string typeName)
            {
                var type = _binder.BindToType (assemblyName, typeName);
                // Rejecting here throws out of Deserialize, which faults the ReadAsync task;
                // inside a read loop that ends the loop and closes the connection.
                if (!IsMessageType (type))
                    throw new SerializationException ("Mesh: " + type + " is not a message type");
                return type;
            }


            private static bool IsMessageType (Type type)
            {
                // Arrays and constructed generics are checked part by part. For example,
                // List<string> passes because the definition List<> and the argument string are
                // both allowed, while Dictionary<string,int> fails on its definition.
                if (type.IsArray)
                    return IsMessageType (type.GetElementType ());
                if (type.IsConstructedGenericType)
                    return IsMessageType (type.GetGenericTypeDefinition ()) && type.GetGenericArguments ().All (IsMessageType);
                // && binds tighter than ||, so the last clause allows T's assembly only when it
                // differs from the core library. For T = int, that clause adds nothing, and types
                // such as System.Type stay rejected.
                return type.IsPrimitive || type.IsEnum || type == typeof (object) || type == typeof (string) || type == typeof (List <>)
                    || type == typeof (IPEndPoint) || type == typeof (IPAddress) || type.Assembly == typeof (Mesh <T>).Assembly
                    || type.Assembly == typeof (T).Assembly && type.Assembly != typeof (object).Assembly;
            }
        }


        /// <summary>
        /// Reads one length-framed buffer and deserializes it with a fresh formatter. If the frame
        /// read faults, reading antecedent.Result rethrows and faults the returned task. If the
        /// object is not an S, the cast throws and faults the task the same way.
        /// </summary>
        public Task <S> ReadAsync <S>   (Stream source)
        {
            return source.ReadFramedBufferAsync ()
                .ContinueWith (antecedent => {
                    var buffer    = antecedent.Result;
                    var formatter = _MakeFormatter ();
                    using (var memory_stream = new MemoryStream (buffer)) {
                        var item = (S) formatter.Deserialize (memory_stream);
                        return item;
                    }
                });
        }


        
        /// <summary>
        /// Task.Factory.Iterate resumes this iterator after each yielded task, so reading Result
        /// right after a yield does not block.
        /// </summary>
        private System.Collections.Generic.IEnumerable <Task> _AcceptAsync (Connection connection)
        {
            // Disposing the connection on cancellation closes the socket, which is what breaks a
            // pending read.
            using (_cancellation_token.Register (() => connection.Dispose ()))
            using (connection) {
                var tcp_connection = connection.TcpClient;
                using (var stream = tcp_connection.GetStream ()) {
                    IPEndPoint remote;
                    // The first frame from an inbound peer must be its IPEndPoint, which is what
                    // _ConnectAsync writes; until then the connection is not in the map.
                    using (var read_remote = ReadAsync <IPEndPoint> (stream)) {
                        yield return read_remote;
                        remote = read_remote.Result;
                    }

                    // Registering the inbound socket lets later sends to this peer reuse it
                    // instead of dialling back.
                    _connection_by_remote.Replace (remote, connection);
                    using (Disposable.Create (() => _connection_by_remote.Remove (remote, connection)))
                    using (var read_forever = ReadForever (remote, connection)) {
                        yield return read_forever;
                        read_forever.Wait ();
                    }
                }
            }
        }


        public Task AcceptAsync (Connection connection)
        {
            return Task.Factory.Iterate (_AcceptAsync (connection));
        }


        private System.Collections.Generic.IEnumerable <Task> _ListenAsync (IPEndPoint local)
        {
            var tcp_listener = new TcpListener (local);

            // Stop is called both on cancellation and when the iterator exits by exception or
            // disposal; the first ends a pending AcceptTcpClientAsync.
            using (_cancellation_token.Register (() => tcp_listener.Stop ()))
            using (Disposable.Create (() => tcp_listener.Stop ())) {
                tcp_listener.Start ();

                while (true) {
                    _cancellation_token.ThrowIfCancellationRequested ();
                    TcpClient tcp_client;
                    using (var accept_tcp_client_async = tcp_listener.AcceptTcpClientAsync ()) {
                        yield return accept_tcp_client_async;
                        tcp_client = accept_tcp_client_async.Result;
                    }
                    var connection = new Connection (tcp_client, _MakeFormatter ());
                    // Each client is handled concurrently and is not awaited, so a bad handshake
                    // from one peer does not stop the accept loop.
                    AcceptAsync (connection).SwallowExceptions ();
                }
            }
        }


        public Task ListenAsync (IPEndPoint local)
        {
            return Task.Factory.Iterate (_ListenAsync (local));
        }


        private System.Collections.Generic.IEnumerable <Task> _ConnectAsync (TaskCompletionSource<Connection> tcs, IPEndPoint remote)
        {
            var tcp_client = new TcpClient ();
            using (var connect_async = tcp_client.ConnectAsync (remote.Address, remote.Port)) {
                yield return connect_async;
                try {
                    connect_async.Wait ();
                } catch {
                    // Closing here releases the socket when the connect attempt fails, since no
                    // Connection owns it yet.
                    tcp_client.Close ();
                    throw;
                }
            }

            var connection = new Connection (tcp_client, _MakeFormatter ());
            // This handshake frame is the IPEndPoint that the remote's _AcceptAsync reads first.
            using (var write_async = connection.Write (_self)) {
                yield return write_async;
                try {
                    write_async.Wait ();
                } catch {
                    connection.Dispose ();
                    throw;
                }
            }
            // Reading on the outgoing socket delivers whatever the peer sends back over it to
            // subscribers, tagged with the dialled endpoint.
            ReadForever (remote, connection).SwallowExceptions ();

            tcs.SetResult (connection);
        }


        public Task <Connection> ConnectAsync (IPEndPoint remote)
        {
            // The factory is invoked with the endpoint and runs _ConnectAsync, whose tcs is
            // completed only after the handshake is written and the read loop is started.
            return _connection_by_remote.EnsureExistsAsync (remote, e => Concurrency.Iterate <Connection> (tcs => _ConnectAsync (tcs, e)));
        }


        /// <summary>
        /// The loop has no normal exit: it ends only by an exception (a closed stream, cancellation
        /// or a rejected type), and unwinding then disposes the connection and removes it from the
        /// map.
        /// </summary>
        private System.Collections.Generic.IEnumerable <Task> _ReadForever (IPEndPoint remote, Connection connection)
        {
            using (_cancellation_token.Register (() => connection.Dispose ()))
            using (connection)
            using (Disposable.Create (() => _connection_by_remote.Remove (remote, connection))) {
                var tcp_connection = connection.TcpClient;
                using (var stream = tcp_connection.GetStream ()) {
                    while (true) {
                        _cancellation_token.ThrowIfCancellationRequested ();
                        using (var read_async = ReadAsync <T> (stream)) {
                            yield return read_async;
                            var item = read_async.Result;
                            _subject.OnNext (Tuple.Create (remote, item));
                        }
                    }
                    // ReSharper disable once FunctionNeverReturns
                }
            }
        }


        public Task ReadForever        (IPEndPoint remote, Connection connection)
        {
            return Task.Factory.Iterate (_ReadForever (remote, connection));
        }


        public IDisposable Subscribe   (IObserver <Tuple <IPEndPoint, T>> observer)
        {
            return _subject.Subscribe (observer);
        }


        /// <summary>
        /// Completion and errors from the source are only traced; the mesh keeps running until
        /// Dispose.
        /// </summary>
        public void OnCompleted        ()
        {
            Trace.TraceInformation ("Mesh.OnCompleted");
        }


        public void OnError            (Exception error)
        {
            error.TraceException ("");
        }


        public void OnNext             (Tuple <IPEndPoint, T> value)
        {
            // Returns immediately and swallows send failures. Each call runs as its own task, so
            // nothing here orders two sends to the same peer.
            Task.Run (() => Task.Factory.Iterate (_OnNext (value))).SwallowExceptions ();
        }


        private System.Collections.Generic.IEnumerable <Task> _OnNext (Tuple <IPEndPoint, T> value)
        {
            _cancellation_token.ThrowIfCancellationRequested ();

            var is_self = _self.Equals (value.Item1);
            if (is_self) {
                // Loopback messages are published directly, without serialization.
                _subject.OnNext (value);
            } else {
                var remote = value.Item1;
                Connection connection;
                using (var connect_async = ConnectAsync (remote)) {
                    yield return connect_async;
                    connection = connect_async.Result;
                }

                var succeeded = false;
                // If the write throws, the connection is disposed and removed from the map, so the
                // broken socket is not handed out again.
                using (Disposable.Create (() => {
                    if (!succeeded) {
                        connection.Dispose ();
                        _connection_by_remote.Remove (remote, connection);
                    }
                }))
                using (var write_async = connection.Write (value.Item2)) {
                    yield return write_async;
                    write_async.Wait ();
                    succeeded = true;
                }
            }
        }




        public sealed class Connection : IDisposable {
            private readonly TcpClient                  _tcp_client;
            private readonly IFormatter                 _formatter;
            /// <summary>
            /// One permit makes writes exclusive, because _buffer is shared and frames from two
            /// writers must not interleave on the stream.
            /// </summary>
            private readonly SemaphoreSlim              _send_mutex = new SemaphoreSlim (1, 1);
            private readonly MemoryStream               _buffer     = new MemoryStream ();


            public Connection           (TcpClient tcp_client, IFormatter formatter)
            {
                _tcp_client = tcp_client;
                _formatter  = formatter;
            }


            /// <summary>
            /// Exceptions are swallowed, so calling Dispose more than once, as both read paths may
            /// do, does not throw.
            /// </summary>
            public void Dispose          ()
            {
                try {
                    _tcp_client.Close ();
                    _tcp_client.DisposeNoThrow ();
                    _buffer    .DisposeNoThrow ();

                } catch (Exception e) {e.Swallow ();}
            }


            public TcpClient    TcpClient   {get {return _tcp_client;}}
            public SemaphoreSlim      SendMutex   {get {return _send_mutex;}}
            public MemoryStream Buffer      {get {return _buffer;}}


            public async Task Write <S>  (S item)
            {
                using (await _send_mutex.WithWaitAsync ().DropContext ()) {
                    // Truncating and then rewinding reuses the one buffer for each item, and the
                    // frame is written starting from position 0.
                    _buffer.SetLength (0);
                    _formatter.Serialize (_buffer, item);
                    _buffer.Position = 0;
                    // Items larger than 1048576 bytes only log a warning; they are still sent.
                    if (_buffer.Length > 1048576) {
                        Trace.TraceWarning ("Mesh.WriteAsync: serialized item is {0} bytes", _buffer.Length);
                    }
                    await _buffer.WriteFramedBufferAsync (_tcp_client.GetStream ()).DropContext ();
                }
            }
        }

    }

}
