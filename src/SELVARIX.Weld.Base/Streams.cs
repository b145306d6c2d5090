/*
 * Adapts Stream reads, writes and copies to Task-based calls, with a synchronous shortcut for
 * in-memory streams. ReadAsync and WriteAsync wrap the Begin/End pairs, but for MemoryStream and
 * UnmanagedMemoryStream they do the work at once and hand back a finished task. The private
 * iterator methods yield one task per step and are passed to Task.Factory.Iterate or
 * Concurrency.Iterate to run. The framed helpers build on ReadBufferAsync and CopyStreamAsync,
 * which in turn use ReadAsync and WriteAsync. A frame is an 8-byte BitConverter length followed by
 * that many payload bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base
{
  public static class Streams
  {
    #region Streams
    /// <summary>
    /// True only for FileStream instances, including its subclasses.
    /// </summary>
    public static bool AreExtensionsSynchronous (Stream stream)
    {
      return stream is FileStream;
    }

    public static bool CanReportLength (Stream stream)
    {
      return stream is MemoryStream
          || stream is FileStream
          || stream is UnmanagedMemoryStream;
    }

    /// <summary>
    /// False only for the two in-memory stream types, and ReadAsync and WriteAsync use it to choose
    /// between doing the work at once and the Begin/End pairs.
    /// </summary>
    public static bool HaveAsynchronousIO (Stream stream)
    {
      return !(stream is MemoryStream)
          && !(stream is UnmanagedMemoryStream);
    }

    public static Task<int> ReadAsync (this Stream stream, byte [] buffer, int offset, int count)
    {
      // In-memory streams are read on the calling thread, so the returned task is already
      // complete.
      if (!HaveAsynchronousIO(stream))
      {
        return Task.Factory.FromResult(stream.Read(buffer, offset, count));
      }
      return Task<int>.Factory.FromAsync(
        stream.BeginRead, stream.EndRead, buffer,
        offset, count, null);
    }

    public static Task WriteAsync (this Stream stream, byte [] buffer, int offset, int count)
    {
      if (!HaveAsynchronousIO(stream))
      {
        stream.Write(buffer, offset, count);
        return Concurrency.MakeCompletedTask();
      }
      return Task.Factory.FromAsync(
        stream.BeginWrite, stream.EndWrite, buffer,
        offset, count, null);
    }

    /// <summary>
    /// Keeps reading until exactly byte_count bytes fill buffer from byte_index, because a single
    /// read may return fewer. A read of zero or less means the stream ended early: with byte_count
    /// 8 and reads of 5 and then 0, it throws with "5 of 8 expected". A byte_count of 0 reads
    /// nothing.
    /// </summary>
    private static IEnumerable<Task> _ReadBufferAsync (Stream stream, byte [] buffer, int byte_index, int byte_count)
    {
      var byte_expected = byte_count;
      var byte_read = 0;
      while (byte_count > 0)
      {
        using (var read_task = stream.ReadAsync(buffer, byte_index, byte_count))
        {
          yield return read_task;

          var read = read_task.Result;
          if (read <= 0)
          {
            throw new IOException(string.Format(
              "buffer underflow: {0} of {1} expected.", byte_read, byte_expected));
          }
          byte_read += read;
          byte_index += read;
          byte_count -= read;
        }
      }
    }

    public static Task ReadBufferAsync (Stream stream, byte [] buffer, int byte_index, int byte_count)
    {
      return Task.Factory.Iterate(_ReadBufferAsync(stream, buffer, byte_index, byte_count));
    }

    public static Task<byte []> ReadFramedBufferAsync (this Stream stream)
    {
      return Concurrency.Iterate<byte []>(tcs => _ReadFramedBufferAsync(tcs, stream), null);
    }

    public static IEnumerable<Task> _ReadFramedBufferAsync (TaskCompletionSource<byte []> tcs, Stream stream)
    {
      // The length prefix comes first, and BitConverter uses this machine's byte order, which
      // matches _WriteFramedBufferAsync.
      var length_buffer = new byte [8];
      using (var length_task = Streams.ReadBufferAsync(stream, length_buffer, 0, length_buffer.Length))
      {
        yield return length_task;
        // Wait rethrows a failed read, so the iterator stops before it uses the buffer.
        length_task.Wait();
      }

      var byte_count = BitConverter.ToInt64(length_buffer, 0);
      // The checked cast throws OverflowException for lengths above int.MaxValue, and a negative
      // length fails when the array is allocated. A zero length gives an empty array.
      var buffer = new byte [checked((int) byte_count)];
      using (var buffer_task = Streams.ReadBufferAsync(stream, buffer, 0, buffer.Length))
      {
        yield return buffer_task;
        buffer_task.Wait();
      }
      // The result is set only after both reads have succeeded.
      tcs.SetResult(buffer);
    }

    /// <summary>
    /// Writes the source's total Length as the prefix and then copies from the source's current
    /// position, so the prefix matches the payload only when the source starts at position 0.
    /// </summary>
    public static IEnumerable<Task> _WriteFramedBufferAsync (Stream source, Stream target)
    {
      using (new TimerScope("Streams.WriteFramedBufferAsync", source.Length, false, true, null, null, null))
      {
        var length_buffer = BitConverter.GetBytes(source.Length);
        using (var length_task = target.WriteAsync(length_buffer, 0, length_buffer.Length))
        {
          yield return length_task;
          length_task.Wait();
        }
        using (var copy_task = Streams.CopyStreamAsync(source, target))
        {
          yield return copy_task;
          copy_task.Wait();
        }
      }
    }

    public static Task WriteFramedBufferAsync (this Stream source, Stream target)
    {
      return Task.Factory.Iterate(_WriteFramedBufferAsync(source, target));
    }

    /// <summary>
    /// Picks one of three copy paths and never copies more than byte_maximum bytes.
    /// </summary>
    private static IEnumerable<Task> _CopyStream (Stream source, Stream target, CancellationToken cancelToken, long byte_maximum)
    {
      var memory_source = source as MemoryStream;
      var memory_target = target as MemoryStream;

      ArraySegment<byte> segment_source;
      // Fast path: when the source MemoryStream exposes its buffer, the bytes from its position
      // onward, capped at byte_maximum, go to the target in a single write.
      if (memory_source != null && memory_source.TryGetBuffer(out segment_source))
      {
        var buffer_source = segment_source.Array;
        var index_source = checked(segment_source.Offset + (int) memory_source.Position);
        var length_source = checked((int) Math.Min(
          byte_maximum, memory_source.Length - memory_source.Position));

        yield return target.WriteAsync(buffer_source, index_source, length_source);
        yield break;
      }

      // Second path: the source length is known and the target is a MemoryStream, so the target is
      // grown to fit and the source reads straight into the target's own array. Example: a source
      // at position 40 of 100 leaves 60 bytes, and a target at position 10 of length 10 has margin
      // 0. The target is therefore extended to 70, and 60 bytes are read into offsets 10 onward.
      if (CanReportLength(source) && memory_target != null)
      {
        var read = source.Position;
        var leftover = Math.Min(byte_maximum, source.Length - read);
        var write = target.Position;

        var margin = target.Length - write;
        if (leftover > margin)
        {
          memory_target.SetLength(memory_target.Length + leftover - margin);
        }
        margin = leftover;

        // GetBuffer is called after SetLength, so it returns the grown array.
        var buffer = memory_target.GetBuffer();
        do
        {
          cancelToken.ThrowIfCancellationRequested();
          using (var read_task = source.ReadAsync(buffer, checked((int) write), checked((int) margin)))
          {
            yield return read_task;

            var count_read = read_task.Result;
            write += count_read;
            margin -= count_read;
          }
        }
        while (margin != 0);
        // Moves the target position past the copied bytes, as a normal write would.
        memory_target.Position = write;
        yield break;
      }

      // Fallback path: two buffers take turns, so the next read fills one buffer while the
      // previous write still uses the other.
      var buffers = new byte [] [] { new byte [8192], new byte [8192] };
      var buffer_index = 0;

      Task write_task = null;
      var byte_total = 0;
      while (true)
      {
        cancelToken.ThrowIfCancellationRequested();

        // one byte more than the maximum, to tell a source that holds too many bytes
        var buffer_count = checked((int) Math.Min(buffers [buffer_index].Length - 1,
                                                  byte_maximum - byte_total) + 1);
        var read_task = source.ReadAsync(buffers [buffer_index], 0, buffer_count);

        if (write_task == null)
        {
          yield return read_task;
          read_task.Wait();
        }
        else
        {
          // The read and the pending write are both awaited before the loop goes on, so no buffer
          // is reused while its write runs, and when the source ends the last write has already
          // finished.
          var tasks = new Task [] { read_task, write_task };

          yield return Task.Factory.WhenAll(tasks);
          Task.WaitAll(tasks);
        }

        var read = read_task.Result;
        if (read <= 0)
        {
          break;
        }

        byte_total += read;
        write_task = target.WriteAsync(buffers [buffer_index], 0, read);
        // The write of this chunk has already started when the limit check throws.
        if (byte_total > byte_maximum)
        {
          var message = string.Format("too many bytes read: {0} > {1}",
            byte_total, byte_maximum);
          throw new System.Exception(message);
        }
        buffer_index ^= 1;
      }
    }

    /// <summary>
    /// A null token becomes CancellationToken.None, and a negative byte_maximum means no limit.
    /// Cancellation is checked between reads only in the second and third copy paths.
    /// </summary>
    public static Task CopyStreamAsync (this Stream source, Stream target, CancellationToken? cancelToken = null, long byte_maximum = -1)
    {
      if (cancelToken == null)
      {
        cancelToken = CancellationToken.None;
      }
      if (byte_maximum < 0)
      {
        byte_maximum = long.MaxValue;
      }

      return Task.Factory.Iterate(_CopyStream(source, target, cancelToken.Value, byte_maximum));
    }

    /// <summary>
    /// MemoryStream.Position = 0
    /// </summary>
    public static Task<MemoryStream> CopyToMemoryStreamAsync (this Stream source)
    {
      var buffer = new MemoryStream();
      return source.CopyStreamToStreamAsync(buffer).ContinueWith(
        task =>
        {
          // Wait rethrows a copy failure, so the returned task faults instead of yielding a
          // partial stream. The rewind lets callers read from the start.
          task.Wait();
          buffer.Seek(0, SeekOrigin.Begin);
          return buffer;
        }, TaskContinuationOptions.ExecuteSynchronously);
    }
    #endregion
  }
}
