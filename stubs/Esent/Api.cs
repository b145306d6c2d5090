// Stand-in for ManagedEsent's Api and the ESENT engine: a small table store with rows kept in primary-key order
// (one Int32 key column), cursors, nested transactions that undo what they did unless committed, and the whole
// database written to its file at each outermost commit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Microsoft.Isam.Esent.Interop
{
	public static class Api
	{
		[Serializable]
		internal sealed class TableData
		{
			public readonly List<string> Columns = new List<string>();
			public string KeyColumn;
			public readonly SortedDictionary<int, object[]> Rows = new SortedDictionary<int, object[]>();
		}

		internal sealed class DatabaseFile
		{
			public readonly string Path;
			public readonly Dictionary<string, TableData> Tables;
			public bool Dirty;

			public DatabaseFile(string path, Dictionary<string, TableData> tables)
			{
				Path = path;
				Tables = tables;
			}

			public static DatabaseFile Load(string path)
			{
				using (var stream = File.OpenRead(path))
					return new DatabaseFile(path, (Dictionary<string, TableData>)new BinaryFormatter().Deserialize(stream));
			}

			public void Save()
			{
				lock (this)
				{
					if (!Dirty)
						return;
					using (var memory = new MemoryStream())
					{
						new BinaryFormatter().Serialize(memory, Tables);
						File.WriteAllBytes(Path, memory.ToArray());
					}
					Dirty = false;
				}
			}
		}

		internal sealed class Cursor
		{
			public DatabaseFile File;
			public TableData Table;
			public int? Current;
			public int? Key;
			public int? Limit;
			public JET_prep Prep;
			public object[] Pending;

			public object[] Row
			{
				get
				{
					object[] row;
					if (Current == null || !Table.Rows.TryGetValue(Current.Value, out row))
						throw new EsentException("JET_errNoCurrentRecord");
					return row;
				}
			}
		}

		/// <summary>
		/// A change is visible to every session at once, so there is no snapshot isolation between
		/// sessions and no write conflicts; ESENT isolates open transactions and can raise a write
		/// conflict.
		/// </summary>
		static void Log(JET_SESID sesid, DatabaseFile file, Action undo)
		{
			file.Dirty = true;
			if (sesid.State.Undo.Count > 0)
				sesid.State.Undo.Peek().Add(() => { lock (file) { undo(); file.Dirty = true; } });
			else
				file.Save();
		}

		internal static void Commit(Session.State session)
		{
			var undo = session.Undo.Pop();
			if (session.Undo.Count > 0)
				session.Undo.Peek().AddRange(undo);
			else
				SaveAll(session);
		}

		static void SaveAll(Session.State session)
		{
			List<DatabaseFile> files;
			lock (session.Instance.Databases)
				files = session.Instance.Databases.Values.ToList();
			foreach (var file in files)
				file.Save();
		}

		internal static void Rollback(Session.State session)
		{
			var undo = session.Undo.Pop();
			for (var index = undo.Count - 1; index >= 0; --index)
				undo[index]();
			if (session.Undo.Count == 0)
				SaveAll(session);
		}

		public static void JetCreateDatabase(JET_SESID sesid, string database, string connect, out JET_DBID dbid, CreateDatabaseGrbit grbit)
		{
			var path = Path.GetFullPath(database);
			if (File.Exists(path))
				throw new EsentException("JET_errDatabaseDuplicate: " + path);
			var file = new DatabaseFile(path, new Dictionary<string, TableData>()) { Dirty = true };
			file.Save();
			lock (sesid.State.Instance.Databases)
				sesid.State.Instance.Databases[path] = file;
			dbid = new JET_DBID { File = file };
		}

		public static void JetAttachDatabase(JET_SESID sesid, string database, AttachDatabaseGrbit grbit)
		{
			var path = Path.GetFullPath(database);
			lock (sesid.State.Instance.Databases)
				if (!sesid.State.Instance.Databases.ContainsKey(path))
				{
					if (!File.Exists(path))
						throw new EsentException("JET_errFileNotFound: " + path);
					sesid.State.Instance.Databases[path] = DatabaseFile.Load(path);
				}
		}

		public static void JetOpenDatabase(JET_SESID sesid, string database, string connect, out JET_DBID dbid, OpenDatabaseGrbit grbit)
		{
			DatabaseFile file;
			lock (sesid.State.Instance.Databases)
				if (!sesid.State.Instance.Databases.TryGetValue(Path.GetFullPath(database), out file))
					throw new EsentException("JET_errDatabaseNotFound: " + database);
			dbid = new JET_DBID { File = file };
		}

		/// <summary>
		/// Does nothing in this stub; ESENT releases the database handle here.
		/// </summary>
		public static void JetCloseDatabase(JET_SESID sesid, JET_DBID dbid, CloseDatabaseGrbit grbit)
		{
		}

		public static void JetCreateTable(JET_SESID sesid, JET_DBID dbid, string table, int pages, int density, out JET_TABLEID tableid)
		{
			lock (dbid.File)
			{
				if (dbid.File.Tables.ContainsKey(table))
					throw new EsentException("JET_errTableDuplicate: " + table);
				dbid.File.Tables.Add(table, new TableData());
				Log(sesid, dbid.File, () => dbid.File.Tables.Remove(table));
			}
			tableid = OpenTable(sesid, dbid, table);
		}

		internal static JET_TABLEID OpenTable(JET_SESID sesid, JET_DBID dbid, string table)
		{
			TableData data;
			lock (dbid.File)
				if (!dbid.File.Tables.TryGetValue(table, out data))
					throw new EsentException("JET_errObjectNotFound: " + table);
			return new JET_TABLEID { Cursor = new Cursor { File = dbid.File, Table = data } };
		}

		/// <summary>
		/// The column definition and default value are ignored; only the name is kept, and its
		/// position becomes the column id. ESENT records the column type and applies the default.
		/// </summary>
		public static void JetAddColumn(JET_SESID sesid, JET_TABLEID tableid, string column, JET_COLUMNDEF columndef, byte[] defaultValue, int defaultValueSize, out JET_COLUMNID columnid)
		{
			var cursor = tableid.Cursor;
			lock (cursor.File)
			{
				cursor.Table.Columns.Add(column);
				columnid = new JET_COLUMNID { Id = cursor.Table.Columns.Count - 1 };
				cursor.File.Dirty = true;
			}
		}

		// the key description names one column: "+Column\0\0"
		public static void JetCreateIndex(JET_SESID sesid, JET_TABLEID tableid, string indexName, CreateIndexGrbit grbit, string keyDescription, int keyDescriptionLength, int density)
		{
			var cursor = tableid.Cursor;
			lock (cursor.File)
			{
				cursor.Table.KeyColumn = keyDescription.Substring(0, keyDescriptionLength).Trim('+', '-', '\0');
				cursor.File.Dirty = true;
			}
		}

		/// <summary>
		/// Does nothing in this stub; ESENT closes the cursor here.
		/// </summary>
		public static void JetCloseTable(JET_SESID sesid, JET_TABLEID tableid)
		{
		}

		public static IDictionary<string, JET_COLUMNID> GetColumnDictionary(JET_SESID sesid, JET_TABLEID tableid)
		{
			var columns = tableid.Cursor.Table.Columns;
			lock (tableid.Cursor.File)
				return Enumerable.Range(0, columns.Count).ToDictionary(id => columns[id], id => new JET_COLUMNID { Id = id }, StringComparer.OrdinalIgnoreCase);
		}

		static object Retrieve(JET_TABLEID tableid, JET_COLUMNID columnid)
		{
			lock (tableid.Cursor.File)
				return tableid.Cursor.Row[columnid.Id];
		}

		public static byte[] RetrieveColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid)
		{
			return (byte[])Retrieve(tableid, columnid);
		}

		public static int? RetrieveColumnAsInt32(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid)
		{
			return (int?)Retrieve(tableid, columnid);
		}

		public static bool? RetrieveColumnAsBoolean(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid)
		{
			return (bool?)Retrieve(tableid, columnid);
		}

		public static bool TryMoveFirst(JET_SESID sesid, JET_TABLEID tableid)
		{
			var cursor = tableid.Cursor;
			lock (cursor.File)
			{
				cursor.Limit = null;
				cursor.Current = cursor.Table.Rows.Count > 0 ? cursor.Table.Rows.Keys.First() : (int?)null;
				return cursor.Current != null;
			}
		}

		// the row after the current one (or after where a deleted current row stood), within the index range
		public static bool TryMoveNext(JET_SESID sesid, JET_TABLEID tableid)
		{
			var cursor = tableid.Cursor;
			lock (cursor.File)
			{
				if (cursor.Current == null)
					return false;
				var next = cursor.Table.Rows.Keys.Where(key => key > cursor.Current.Value).Cast<int?>().FirstOrDefault();
				if (next == null || (cursor.Limit != null && next.Value >= cursor.Limit.Value))
				{
					cursor.Limit = null;
					return false;
				}
				cursor.Current = next;
				return true;
			}
		}

		/// <summary>
		/// The index name is ignored and only the range is cleared, because a table here has just
		/// its primary key; ESENT switches the cursor to the named index.
		/// </summary>
		public static void JetSetCurrentIndex(JET_SESID sesid, JET_TABLEID tableid, string index)
		{
			tableid.Cursor.Limit = null;
		}

		/// <summary>
		/// Takes a single Int32 and ignores the grbit, so the key always replaces the last one;
		/// ESENT builds a key from one or more columns in turn.
		/// </summary>
		public static void MakeKey(JET_SESID sesid, JET_TABLEID tableid, int data, MakeKeyGrbit grbit)
		{
			tableid.Cursor.Key = data;
		}

		/// <summary>
		/// The grbit is ignored and only an exact match succeeds; ESENT also supports seeks such as
		/// greater-or-equal.
		/// </summary>
		public static bool TrySeek(JET_SESID sesid, JET_TABLEID tableid, SeekGrbit grbit)
		{
			var cursor = tableid.Cursor;
			lock (cursor.File)
			{
				if (cursor.Key == null || !cursor.Table.Rows.ContainsKey(cursor.Key.Value))
					return false;
				cursor.Current = cursor.Key;
				return true;
			}
		}

		// later moves stop before the key made last; false when the current row is not below it
		public static bool TrySetIndexRange(JET_SESID sesid, JET_TABLEID tableid, SetIndexRangeGrbit grbit)
		{
			var cursor = tableid.Cursor;
			lock (cursor.File)
			{
				cursor.Limit = cursor.Key;
				var inRange = cursor.Current != null && cursor.Table.Rows.ContainsKey(cursor.Current.Value) && cursor.Current.Value < cursor.Limit.Value;
				if (!inRange)
					cursor.Limit = null;
				return inRange;
			}
		}

		public static void JetDelete(JET_SESID sesid, JET_TABLEID tableid)
		{
			var cursor = tableid.Cursor;
			lock (cursor.File)
			{
				var row = cursor.Row;
				var key = cursor.Current.Value;
				cursor.Table.Rows.Remove(key);
				Log(sesid, cursor.File, () => cursor.Table.Rows[key] = row);
			}
		}

		static void Set(JET_TABLEID tableid, JET_COLUMNID columnid, object value)
		{
			if (tableid.Cursor.Pending == null)
				throw new EsentException("JET_errUpdateNotPrepared");
			tableid.Cursor.Pending[columnid.Id] = value;
		}

		public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, byte[] data)
		{
			Set(tableid, columnid, data);
		}

		public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, bool data)
		{
			Set(tableid, columnid, data);
		}

		public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, int data)
		{
			Set(tableid, columnid, data);
		}

		internal static void PrepareUpdate(JET_TABLEID tableid, JET_prep prep)
		{
			var cursor = tableid.Cursor;
			lock (cursor.File)
				cursor.Pending = prep == JET_prep.Insert ? new object[cursor.Table.Columns.Count] : (object[])cursor.Row.Clone();
			cursor.Prep = prep;
		}

		internal static void Save(JET_SESID sesid, JET_TABLEID tableid)
		{
			var cursor = tableid.Cursor;
			var row = cursor.Pending;
			if (row == null)
				throw new EsentException("JET_errUpdateNotPrepared");
			lock (cursor.File)
			{
				var key = (int)row[cursor.Table.Columns.IndexOf(cursor.Table.KeyColumn)];
				object[] old;
				var exists = cursor.Table.Rows.TryGetValue(key, out old);
				if (cursor.Prep == JET_prep.Insert && exists)
					throw new EsentKeyDuplicateException();
				if (cursor.Prep == JET_prep.Replace && key != cursor.Current)
					throw new EsentException("JET_errRecordPrimaryChanged");
				cursor.Table.Rows[key] = row;
				cursor.Pending = null;
				Log(sesid, cursor.File, () => { if (exists) cursor.Table.Rows[key] = old; else cursor.Table.Rows.Remove(key); });
			}
		}
	}
}
