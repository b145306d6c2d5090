/*
 * Wraps the ESENT database handle of one session: one constructor creates a new database file, the
 * other attaches an existing file and then opens it. Dispose closes the handle, and the implicit
 * conversion lets a Database be passed wherever a JET_DBID is expected.
 */
using System;
using Microsoft.Isam.Esent.Interop;

namespace SELVARIX.Paxos.Esent
{
    public sealed class Database : IDisposable
    {
        public readonly JET_SESID sesid;
        public readonly JET_DBID dbid;

        public Database(JET_SESID sesid, string database, string connect, CreateDatabaseGrbit options)
        {
            this.sesid = sesid;
            Api.JetCreateDatabase(sesid, database, connect, out dbid, options);
        }

        public Database(JET_SESID sesid, string database, string connect, AttachDatabaseGrbit optionsAttach, OpenDatabaseGrbit optionsOpen)
        {
            this.sesid = sesid;
            // Attaching must come before opening, because ESENT opens only databases already
            // attached to the instance.
            Api.JetAttachDatabase(sesid, database, optionsAttach);
            Api.JetOpenDatabase(sesid, database, connect, out dbid, optionsOpen);
        }

        public void Dispose()
        {
            // Only closes the handle; the database stays attached.
            Api.JetCloseDatabase(sesid, dbid, CloseDatabaseGrbit.None);
        }

        public override string ToString()
        {
            return dbid.ToString();
        }

        static public implicit operator JET_DBID(Database source)
        {
            return source.dbid;
        }
    }
}
