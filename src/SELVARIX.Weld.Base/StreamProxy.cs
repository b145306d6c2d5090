/*
 * Exposes a .NET Stream through the COM IStream interface by forwarding reads, writes, seeks, size
 * changes and flushes to the wrapped stream. Counts and positions are written back through
 * caller-supplied pointers only when those pointers are non-null. Locking and revert are not
 * supported.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SELVARIX.Weld.Base
{
    public sealed class StreamProxy : IStream
    {
        private const int STGM_READ = 0;
        private const int STGM_READWRITE = 2;
        private const int STGTY_STREAM = 2;

        private readonly Stream _stream;

        public StreamProxy(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// The clone wraps the same stream, so it shares one position with this proxy rather than
        /// having its own seek pointer.
        /// </summary>
        public StreamProxy Clone()
        {
            return new StreamProxy(_stream);
        }

        void IStream.Clone(out IStream ppstm)
        {
            ppstm = this.Clone();
        }

        void IStream.Commit(int grfCommitFlags)
        {
            _stream.Flush();
        }

        void IStream.CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            // Copies in chunks of at most 81920 bytes until cb bytes have moved or the source
            // ends. For example, cb = 100000 gives reads of 81920 and then 18080, while cb = 0
            // copies nothing and reports 0. The same total is reported as both read and written,
            // because the target's own written count is never requested.
            var buffer = new byte[Math.Min(cb, 81920)];

            long total = 0;
            int read;
            while (total < cb && (read = _stream.Read(buffer, 0, (int)Math.Min(buffer.Length, cb - total))) > 0)
            {
                pstm.Write(buffer, read, IntPtr.Zero);
                total += read;
            }
            WriteInt64(pcbRead, total);
            WriteInt64(pcbWritten, total);
        }

        void IStream.LockRegion(Int64 libOffset, Int64 cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        void IStream.Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            WriteInt64(pcbRead, _stream.Read(pv, 0, cb));
        }

        void IStream.Revert()
        {
            throw new NotSupportedException();
        }

        void IStream.Seek(Int64 dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            SeekOrigin origin;
            // COM origin values 0 and 1 map to Begin and Current, and every other value is treated
            // as End.
            switch (dwOrigin)
            {
                case 0:
                    origin = SeekOrigin.Begin;
                    break;
                case 1:
                    origin = SeekOrigin.Current;
                    break;
                default:
                    origin = SeekOrigin.End;
                    break;
            }

            WriteInt64(plibNewPosition, _stream.Seek(dlibMove, origin));
        }

        void IStream.SetSize(Int64 libNewSize)
        {
            _stream.SetLength(libNewSize);
        }

        void IStream.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            // Only size, access mode and type are filled in; grfStatFlag is ignored and no name is
            // set.
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG
            {
                cbSize = _stream.Length,
                grfMode = _stream.CanWrite ? STGM_READWRITE : STGM_READ,
                type = STGTY_STREAM,
            };
        }

        void IStream.UnlockRegion(Int64 libOffset, Int64 cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        void IStream.Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            _stream.Write(pv, 0, cb);
            // Stream.Write either writes all cb bytes or throws, so cb is reported as written.
            WriteInt64(pcbWritten, cb);
        }

        private static void WriteInt64(IntPtr ptr, Int64 val)
        {
            if (ptr != IntPtr.Zero)
                Marshal.WriteInt64(ptr, val);
        }
    }
}
