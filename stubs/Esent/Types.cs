// Stand-in for ManagedEsent (Microsoft.Isam.Esent.Interop) and the Windows ESENT engine, which are not to be had here:
// the handles, grbits, exceptions and disposable wrappers that SELVARIX.Paxos.Esent calls. The work is done in Api.cs.
using System;
using System.Collections.Generic;

namespace Microsoft.Isam.Esent.Interop
{
	public enum CreateDatabaseGrbit { None = 0 }
	public enum AttachDatabaseGrbit { None = 0 }
	public enum OpenDatabaseGrbit { None = 0 }
	public enum CloseDatabaseGrbit { None = 0 }
	public enum OpenTableGrbit { None = 0 }
	public enum CommitTransactionGrbit { None = 0, LazyFlush = 1, WaitLastLevel0Commit = 2 }
	public enum CreateIndexGrbit { None = 0, IndexPrimary = 2 }
	public enum MakeKeyGrbit { None = 0, NewKey = 1 }
	public enum SeekGrbit { SeekEQ = 1 }
	public enum SetIndexRangeGrbit { RangeUpperLimit = 4 }
	public enum TermGrbit { None = 0, Dirty = 2 }
	public enum JET_prep { Insert = 0, Replace = 2 }
	public enum JET_coltyp { Bit = 1, Long = 4, LongBinary = 11 }

	public sealed class JET_COLUMNDEF
	{
		public JET_coltyp coltyp;
	}

	public struct JET_COLUMNID
	{
		internal int Id;
	}

	public struct JET_SESID
	{
		internal Session.State State;
	}

	public struct JET_DBID
	{
		internal Api.DatabaseFile File;

		public override string ToString()
		{
			return File == null ? "JET_DBID(none)" : "JET_DBID(" + File.Path + ")";
		}
	}

	public struct JET_TABLEID
	{
		internal Api.Cursor Cursor;

		public static bool operator ==(JET_TABLEID lhs, JET_TABLEID rhs) { return lhs.Cursor == rhs.Cursor; }
		public static bool operator !=(JET_TABLEID lhs, JET_TABLEID rhs) { return lhs.Cursor != rhs.Cursor; }
		public override bool Equals(object obj) { return obj is JET_TABLEID && this == (JET_TABLEID)obj; }
		public override int GetHashCode() { return Cursor == null ? 0 : Cursor.GetHashCode(); }
	}

	public class EsentException : Exception
	{
		public EsentException(string message) : base(message) { }
	}

	public sealed class EsentKeyDuplicateException : EsentException
	{
		public EsentKeyDuplicateException() : base("Illegal duplicate key") { }
	}

	public sealed class EsentWriteConflictException : EsentException
	{
		public EsentWriteConflictException() : base("Write lock failed due to outstanding write lock") { }
	}

	public sealed class EsentVersionStoreOutOfMemoryException : EsentException
	{
		public EsentVersionStoreOutOfMemoryException() : base("Version store out of memory") { }
	}

	public sealed class InstanceParameters
	{
		public bool CircularLog { get; set; }
		public string LogFileDirectory { get; set; }
		public string SystemDirectory { get; set; }
		public string TempDirectory { get; set; }
		public string BaseName { get; set; }
	}

	// An instance keeps the databases its sessions attached, each loaded once from its file.
	public sealed class Instance : IDisposable
	{
		internal readonly Dictionary<string, Api.DatabaseFile> Databases = new Dictionary<string, Api.DatabaseFile>();
		readonly InstanceParameters _parameters = new InstanceParameters();

		/// <summary>
		/// The name and termination grbit are ignored, and the parameters set on this instance are
		/// never read.
		/// </summary>
		public Instance(string name, string displayName, TermGrbit termGrbit)
		{
		}

		public InstanceParameters Parameters { get { return _parameters; } }

		/// <summary>
		/// Does nothing in this stub; ManagedEsent's Init starts the ESENT engine.
		/// </summary>
		public void Init()
		{
		}

		public void Dispose()
		{
			lock (Databases)
				Databases.Clear();
		}
	}

	public sealed class Session : IDisposable
	{
		// a session's open transactions: for each level, how to undo its changes
		internal sealed class State
		{
			public readonly Instance Instance;
			public readonly Stack<List<Action>> Undo = new Stack<List<Action>>();
			public State(Instance instance) { Instance = instance; }
		}

		readonly State _state;

		public Session(Instance instance)
		{
			_state = new State(instance);
		}

		public void Dispose()
		{
			while (_state.Undo.Count > 0)
				Api.Rollback(_state);
		}

		public static implicit operator JET_SESID(Session session)
		{
			return new JET_SESID { State = session._state };
		}
	}

	public sealed class Transaction : IDisposable
	{
		readonly Session.State _session;
		bool _open = true;

		public Transaction(JET_SESID sesid)
		{
			_session = sesid.State;
			_session.Undo.Push(new List<Action>());
		}

		/// <summary>
		/// The commit grbit is ignored: a commit at the outermost level writes every database file
		/// at once, whether or not LazyFlush is set.
		/// </summary>
		public void Commit(CommitTransactionGrbit grbit)
		{
			Api.Commit(_session);
			_open = false;
		}

		public void Dispose()
		{
			if (_open)
				Api.Rollback(_session);
			_open = false;
		}
	}

	public sealed class Table : IDisposable
	{
		readonly JET_SESID _sesid;
		readonly JET_TABLEID _tableid;

		public Table(JET_SESID sesid, JET_DBID dbid, string name, OpenTableGrbit grbit)
		{
			_sesid = sesid;
			_tableid = Api.OpenTable(sesid, dbid, name);
		}

		public void Dispose()
		{
			Api.JetCloseTable(_sesid, _tableid);
		}

		public static implicit operator JET_TABLEID(Table table)
		{
			return table._tableid;
		}
	}

	// Prepares an insert or a replace of the current row; disposed without Save, it changes nothing.
	public sealed class Update : IDisposable
	{
		readonly JET_SESID _sesid;
		readonly JET_TABLEID _tableid;

		public Update(JET_SESID sesid, JET_TABLEID tableid, JET_prep prep)
		{
			_sesid = sesid;
			_tableid = tableid;
			Api.PrepareUpdate(tableid, prep);
		}

		public void Save()
		{
			Api.Save(_sesid, _tableid);
		}

		public void Dispose()
		{
			_tableid.Cursor.Pending = null;
		}
	}
}

namespace Microsoft.Isam.Esent.Interop.Windows7
{
	public static class Windows7Grbits
	{
		public static readonly TermGrbit Dirty = TermGrbit.Dirty;
	}
}
