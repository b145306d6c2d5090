/*
 * Stores Paxos promise, accept and learn records in an ESENT database, one table per record kind,
 * keyed by an integer instance number. Each row holds a serialized message and a stop flag. The
 * constructor opens or creates the database and caches each table's column ids. Every read and
 * write borrows a pooled connection (session, attached database and opened tables) through a
 * holder that returns it to the pool on dispose. Reads either scan a table in instance order or
 * seek one instance; writes upsert one row or delete rows below a bound in batches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Runtime.Serialization;
using SELVARIX.Weld.Base;
using Microsoft.Isam.Esent.Interop;
using Microsoft.Isam.Esent.Interop.Windows7;

namespace SELVARIX.Paxos.Esent {
	/// <summary>
	/// A Microsoft <see href="http://msdn.microsoft.com/en-us/library/ee624191.aspx">ESE database</see> backed instance of learner, acceptor and proposer storage.
	/// </summary>
	public sealed class
	Storage : IDisposable {
		/// <summary>
		/// Each value names one table; ToString maps it to the table's stored name, and the
		/// constructor and _AddTable walk all values, so adding a value adds a table.
		/// </summary>
		public enum TableName {
			Promise,
			Accept,
			Learn,
		}
		public const  string TABLE_PROMISE    = "Promise";
		public const  string TABLE_ACCEPT     = "Accept";
		public const  string TABLE_LEARN      = "Learn";
		public const  string COLUMN_INSTANCE  = "Instance";
		public const  string COLUMN_MESSAGE   = "Message";
		public const  string COLUMN_IS_STOP   = "IsStop";
		/// <summary>
		/// ESENT index key description: "+" makes the index ascending on Instance, and the key
		/// string ends with a double null.
		/// </summary>
		public const  string KEY_INSTANCE     = "+" + COLUMN_INSTANCE + "\0\0";

		/// <summary>
		/// Idle connections, guarded by locking the stack itself; connections currently lent
		/// through a ConnectionHolder are not in it.
		/// </summary>
		private readonly Stack<Connection> _connectionPool = new Stack<Connection>();
		public static string ToString(TableName table) {
		switch (table) {
			case TableName.Promise: return "promise";
			case TableName.Accept:  return "accept";
			case TableName.Learn:   return "learn";
		default:
			Validation.Unhandled(table);
			return null;
			}
		}

		/// <summary>
		/// Reuses an idle connection when one exists, otherwise opens a new session on the shared
		/// instance; the caller must dispose the holder to return it.
		/// </summary>
		public ConnectionHolder
		MakeConnection() {
			var connection = default(Connection);
			lock (_connectionPool) {
				if (_connectionPool.Count > 0)
					connection = _connectionPool.Pop();
			}
			if (connection == null)
				connection = new Connection(this);
			return new ConnectionHolder(this, connection);
		}

		private readonly Instance	_instance;
		private readonly bool		_wasNew;
		private readonly string		_pathStorage;
		private readonly string		_pathDatabase;
		/// <summary>
		/// Column ids per table, filled once in the constructor and only read afterwards, so
		/// lookups from many connections share it.
		/// </summary>
		private readonly IDictionary<TableName, IDictionary<string, JET_COLUMNID>> _IdByColumnByTable = new Dictionary<TableName, IDictionary<string, JET_COLUMNID>> { };
		/// <summary>
		/// Factory called per read or write so that no formatter instance is shared between calls;
		/// defaults to a binary formatter.
		/// </summary>
		private readonly Func<IFormatter> _MakeFormatter;

		public
		Storage(string pathStorage, Func<IFormatter> MakeFormatter) {
			using (new TimerScope("Storage.Storage", pathStorage)) {
			_pathStorage = pathStorage;
			_MakeFormatter = MakeFormatter ?? new Func<IFormatter>(Serialization.MakeBinaryFormatter);
			var dir = FileSystem.EnsureDirectoryExists(pathStorage);
			// Log, system and temp files all live in the storage directory, and circular logging
			// keeps the log files from growing without bound.
			_instance = new Instance(pathStorage, pathStorage, Windows7Grbits.Dirty);
			try {
				var parameters = _instance.Parameters;
				parameters.CircularLog			= true;
				parameters.LogFileDirectory		= pathStorage;
				parameters.SystemDirectory		= pathStorage;
				parameters.TempDirectory		= pathStorage;
				parameters.BaseName				= "pxs";
				using (new TimerScope("Storage.Storage Instance.Init", pathStorage))
					_instance.Init();
				_pathDatabase = Path.Combine(dir.FullName, "paxos.db");
				var fileInfo = new FileInfo(_pathDatabase);
				// Checked after Init, so a missing database file means a fresh store that needs
				// its tables created.
				_wasNew = ! fileInfo.Exists;
				using (var session = new Session(_instance)) {
					using (new TimerScope("Storage.Storage CreateDatabase", pathStorage))
						if (_wasNew) try {
							using (var database = new Database(session, _pathDatabase, null, CreateDatabaseGrbit.None))
							using (var transaction = new Transaction(session)) {
								foreach (var table in Enum.GetValues(typeof(TableName)).Cast<TableName>()) {
									_AddTable(session, database, table);
								}
								transaction.Commit(CommitTransactionGrbit.None);
							}
						} catch (EsentException e) {
							Trace.TraceError("exception occured while creating paxos storage: {0}", e.Message);
							try { File.Delete(_pathDatabase); } catch (Exception e2) { e2.Swallow(); }
							throw;
						}
					// Attaches the database and caches each table's column ids; failure here also
					// deletes the database file before rethrowing.
					try {
						using (var database = new Database(session, _pathDatabase, null, AttachDatabaseGrbit.None, OpenDatabaseGrbit.None)) {
							foreach (var table in Enum.GetValues(typeof(TableName)).Cast<TableName>()) {
								using (var tbl = new Table(session, database, ToString(table), OpenTableGrbit.None)) {
									var idByColumn = Api.GetColumnDictionary(session, tbl);
									_IdByColumnByTable.Add(table, idByColumn);
								}
							}
						}
					} catch (EsentException e) {
						Trace.TraceError("exception occured while opening paxos storage: {0}", e.Message);
						try { File.Delete(_pathDatabase); } catch (Exception e2) { e2.Swallow(); }
						throw;
					}
				}
			} catch {
				// Any failure after the instance exists releases it before the exception
				// propagates.
				this.DisposeNoThrow();
				throw;
			}
			}
		}

		/// <summary>
		/// Only pooled connections are closed here; a connection still held by an unfinished
		/// enumeration or call is not in the pool.
		/// </summary>
		public void
		Dispose() {
			try {
				foreach (var connection in _connectionPool) {
					try {
						// An empty commit with WaitLastLevel0Commit waits until earlier LazyFlush
						// commits from Record and Truncate reach the log before the session
						// closes.
						using (var transaction = new Transaction(connection.Session))
							transaction.Commit(CommitTransactionGrbit.WaitLastLevel0Commit);
					} catch (Exception e2) { e2.Swallow(); }
					connection.DisposeNoThrow();
				}
			} catch (Exception e) { e.Swallow(); }
			_instance.DisposeNoThrow();
		}

		public bool
		WasNew { get { return _wasNew; } }

		/// <summary>
		/// Creates one table with an Instance integer, a Message long binary and an IsStop bit
		/// column, plus a primary ascending index on Instance.
		/// </summary>
		private static void
		_AddTable(Session session, JET_DBID dbid, TableName tableName) {
			var tableid = default(JET_TABLEID);
		try {
			Api.JetCreateTable(session, dbid, ToString(tableName), 0, 100, out tableid);
			{
				JET_COLUMNID columnid;
				var columndef = new JET_COLUMNDEF { coltyp = JET_coltyp.Long };
				Api.JetAddColumn(session, tableid, COLUMN_INSTANCE, columndef, null, 0, out columnid);
				columndef = new JET_COLUMNDEF { coltyp = JET_coltyp.LongBinary };
				Api.JetAddColumn(session, tableid, COLUMN_MESSAGE, columndef, null, 0, out columnid);
				columndef = new JET_COLUMNDEF { coltyp = JET_coltyp.Bit };
				Api.JetAddColumn(session, tableid, COLUMN_IS_STOP, columndef, null, 0, out columnid);
				Api.JetCreateIndex(session, tableid, "primary", CreateIndexGrbit.IndexPrimary, KEY_INSTANCE, KEY_INSTANCE.Length, 100);
			}
		} finally {
			// The table handle is closed only if JetCreateTable produced one, so a failed create
			// does not close a default handle.
			if (tableid != default(JET_TABLEID))
				Api.JetCloseTable(session, tableid);
		}
		}

		/// <summary>
		/// Reads the Message bytes at the cursor's current row and deserializes them; the cast
		/// fails if the stored object is not a T.
		/// </summary>
		private T
		_Message<T>(Session session, Table table, IDictionary<string, JET_COLUMNID> idByColumn, IFormatter formatter) {
			var e = Api.RetrieveColumn(session, table, idByColumn[COLUMN_MESSAGE]);
			using (var stream = new MemoryStream(e)) {
				var message = (T) formatter.Deserialize(stream);
				return message;
			}
		}

		/// <summary>
		/// Lazily walks the whole table from the first row in index order, that is ascending
		/// instance, reusing one formatter for every row.
		/// </summary>
		private IEnumerable<T>
		_Messages<T>(Session session, Table table, IDictionary<string, JET_COLUMNID> idByColumn) {
			if (Api.TryMoveFirst(session, table)) {
				var formatter = _MakeFormatter();
				do {
					var t = _Message<T>(session, table, idByColumn, formatter);
					yield return t;
				} while (Api.TryMoveNext(session, table));
			}
		}

		public struct
		InstanceStop {
			public int	Instance;
			public bool	IsStop;
		}
		/// <summary>
		/// Lazy: the borrowed connection goes back to the pool only when enumeration finishes or
		/// the enumerator is disposed.
		/// </summary>
		public IEnumerable<InstanceStop>
		InstanceStops(TableName tableName) {
			using (var connection = MakeConnection()) {
			var table = connection.Table(tableName);
			var idByColumn = _IdByColumnByTable[tableName];
			if (Api.TryMoveFirst(connection, table)) {
				do {
					var instance = Api.RetrieveColumnAsInt32(connection, table, idByColumn[COLUMN_INSTANCE]).Value;
					var isStop = Api.RetrieveColumnAsBoolean(connection, table, idByColumn[COLUMN_IS_STOP]).Value;
					yield return new InstanceStop { Instance = instance, IsStop = isStop };
				} while (Api.TryMoveNext(connection, table));
			}
			}
		}

			/// <returns>Sequence of messages in instance order</returns>
		public IEnumerable<T>
		Messages<T>(TableName tableName) {
			// Lazy like InstanceStops; yields messages in ascending instance because the primary
			// index is current.
			using (var connection = MakeConnection()) {
			var table = connection.Table(tableName);
			var idByColumn = _IdByColumnByTable[tableName];
			foreach (var e in _Messages<T>(connection, table, idByColumn))
				yield return e;
			}
		}

		/// <returns>Message for instance or null</returns>
		public T
		Message<T>(TableName tableName, int instance) {
			// The transaction is never committed; it gives the seek a consistent view and rolls
			// back harmlessly when disposed.
			using (var connection = MakeConnection()) {
			var table = connection.Table(tableName);
			using (new Transaction(connection)) {
				// A null index name selects the primary index, so the key built next is an
				// Instance value.
				Api.JetSetCurrentIndex(connection, table, null);
				Api.MakeKey(connection, table, instance, MakeKeyGrbit.NewKey);
				if (Api.TrySeek(connection, table, SeekGrbit.SeekEQ)) {
					var idByColumn = _IdByColumnByTable[tableName];
					var message = _Message<T>(connection, table, idByColumn, _MakeFormatter());
					return message;
				}
				return default(T);
			}
			}
		}

		/// <summary>
		/// Deletes up to batchSize rows with instance below count that are not in stopped, in one
		/// transaction, and reports whether it deleted any.
		/// </summary>
		private bool
		_TruncateBatch(Storage.TableName tableName, int count, ISet<int> stopped, int batchSize) {
			using (var connection = MakeConnection()) {
			var table = connection.Table(tableName);
			using (var transaction = new Transaction(connection)) {
			var idByColumn = _IdByColumnByTable[tableName];
			var numTruncated = 0;
			Api.JetSetCurrentIndex(connection, table, null);
			if (Api.TryMoveFirst(connection, table)) {
				Api.MakeKey(connection, table, count, MakeKeyGrbit.NewKey);
				// Without an inclusive flag the upper limit excludes the key, so the range is
				// instances below count; e.g. count 5 with rows 0 to 7 visits 0 to 4.
				if (Api.TrySetIndexRange(connection, table, SetIndexRangeGrbit.RangeUpperLimit)) {
					do {
						var i = Api.RetrieveColumnAsInt32(connection, table, idByColumn[COLUMN_INSTANCE]);
						if (i < 0 || i >= count)
							throw new Exception(string.Format("ESE index range returned instance {0} not within [0, {1})", i, count));
						// Stopped instances are kept; with count 5 and stopped {2}, rows 0, 1, 3
						// and 4 are deleted and row 2 stays.
						var isStopped = stopped.Contains(i.Value);
						if (!isStopped) {
							Api.JetDelete(connection, table);
							// Stopping at batchSize bounds the size of one transaction; the caller
							// calls again until a batch deletes nothing.
							if (++numTruncated >= batchSize)
								break;
						}
					} while (Api.TryMoveNext(connection, table));
				}
			}
			transaction.Commit(CommitTransactionGrbit.LazyFlush);
			var truncatedAny = numTruncated > 0;
			return truncatedAny;
			}
			}
		}

		/// <summary>
		/// Repeats batches until one removes nothing, so every non-stopped row below count is gone
		/// on return.
		/// </summary>
		public void
		Truncate(Storage.TableName table, int count, ISet<int> stopped) {
		using (new TimerScope("Storage.Truncate", Tuple.Create(table, count))) {
			var batchSize = 1 << 10;
			while (true) {
				try {
					var truncated = _TruncateBatch(table, count, stopped, batchSize);
					if (!truncated)
						break;
				} catch (EsentVersionStoreOutOfMemoryException e) {
					Trace.TraceWarning("Storage.Truncate encountered JET_errVersionStoreOutOfMemory with batch size {0}", batchSize);
					e.Swallow();
					// When the version store overflows, the rolled-back batch is retried at half
					// size: 1024, 512, 256, down to 1.
					batchSize = Math.Max(1, batchSize / 2);
				}
			}
		}
		}

		/// <summary>
		/// Serializes the message once outside the retry loop, then inserts or replaces the row for
		/// the instance; returns true only when a new row was inserted.
		/// </summary>
		public bool
		Record(TableName	tableName, int instance, Message message, bool isStop) {
			var messageBytes = default(byte[]);
			{
				using (var stream = new MemoryStream()) {
					var formatter = _MakeFormatter();
					formatter.Serialize(stream, message);
					messageBytes = stream.ToArray();
				}
			}
			using (var connection = MakeConnection()) {
			var table	= connection.Table(tableName);
			var idByColumn = _IdByColumnByTable[tableName];
			// Each attempt runs in its own transaction; on a write conflict, duplicate key or
			// version store overflow the uncommitted transaction rolls back on dispose and the
			// loop tries again, now possibly finding the row another writer inserted.
			for (;;)
			using (var transaction = new Transaction(connection)) {
				try {
					Api.JetSetCurrentIndex(connection, table, null);
					Api.MakeKey(connection, table, instance, MakeKeyGrbit.NewKey);
					var foundExisting = Api.TrySeek(connection, table, SeekGrbit.SeekEQ);
					if (foundExisting)
					using (var updater = new Update(connection, table, JET_prep.Replace)) {
						Api.SetColumn(connection, table, idByColumn[COLUMN_MESSAGE], messageBytes);
						Api.SetColumn(connection, table, idByColumn[COLUMN_IS_STOP], isStop);
						updater.Save();
					} else using (var updater = new Update(connection, table, JET_prep.Insert)) {
						Api.SetColumn(connection, table, idByColumn[COLUMN_INSTANCE], instance);
						Api.SetColumn(connection, table, idByColumn[COLUMN_MESSAGE], messageBytes);
						Api.SetColumn(connection, table, idByColumn[COLUMN_IS_STOP], isStop);
						updater.Save();
					}
					transaction.Commit(CommitTransactionGrbit.LazyFlush);
					var wasModified = ! foundExisting;
					return wasModified;
				} catch (EsentWriteConflictException	e) { e.Swallow(); continue; } 
				  catch (EsentKeyDuplicateException		e) { e.Swallow(); continue; }
				  catch (EsentVersionStoreOutOfMemoryException e) { e.Swallow(); continue; }
			}
			}
		}

		/// <summary>
		/// One ESENT session with its own attachment of the database, plus table handles opened on
		/// first use and kept until the connection is disposed.
		/// </summary>
		public sealed class Connection : IDisposable {
			public Connection(Storage storage) {
				_session	= new Session(storage._instance);
				_database	= new Database(_session, storage._pathDatabase, null, AttachDatabaseGrbit.None, OpenDatabaseGrbit.None);
			}
			public void
			Dispose() {
				// Table handles are closed before the database and session they belong to.
				foreach (var table in _tableByName.Values)
					table.DisposeNoThrow();
				_database.DisposeNoThrow();
				_session.DisposeNoThrow();
			}
			public Session		Session		{ get { return _session; } }
			public Database		Database	{ get { return _database; } }
			/// <summary>
			/// Opens each table at most once per connection, so repeated calls share the cursor and
			/// its current index and position.
			/// </summary>
			public Table
			Table(TableName tableName) {
				var table = default(Table);
				if (! _tableByName.TryGetValue(tableName, out table)) {
					table = new Table(_session, _database, Storage.ToString(tableName), OpenTableGrbit.None);
					_tableByName.Add(tableName, table);
				}
				return table;
			}
			private readonly Session	_session;
			private readonly Database	_database;
			private readonly IDictionary<TableName, Table> _tableByName = new Dictionary<TableName, Table>();
		}

		/// <summary>
		/// Lends a pooled connection for one operation; disposing it pushes the connection back to
		/// the pool rather than closing it.
		/// </summary>
		public sealed class ConnectionHolder : IDisposable {
			public ConnectionHolder(Storage storage, Connection connection) {
				_storage	= storage;
				_connection	= connection;
			}
			public void
			Dispose() {
				lock (_storage._connectionPool)
					_storage._connectionPool.Push(_connection);
			}
			public Connection	Connection	{ get { return _connection; } }
			/// <summary>
			/// These conversions let a holder be passed directly wherever the ESENT API takes a
			/// session.
			/// </summary>
			public static implicit operator Session  (ConnectionHolder source) { return source._connection.Session; }
			public static implicit operator JET_SESID(ConnectionHolder source) { return source._connection.Session; }
			public Microsoft.Isam.Esent.Interop.Table
			Table(TableName tableName) { return _connection.Table(tableName); }
			private readonly Storage	_storage;
			private readonly Connection	_connection;
		}
	}
}
