/*
 * Wraps another trace listener so that each distinct trace goes through once, and repeats are
 * counted and later reported as one summary line. Every trace call clears a per-thread buffer and
 * lets the base class format the event into it through Write and WriteLine. FlushBuffer then keys
 * the captured text and event type into a shared concurrent count table. The first sighting of a
 * key is forwarded to the inner listener and starts a timer, and later sightings only raise the
 * count. When the timer ends, or when Flush runs, the entry is removed and any counted repeats are
 * written as a single prefixed event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base {
  /// <summary>
  /// Trace listener that de-duplicates message flooding.
  /// </summary>
  public sealed class DeDuplicatingTraceListener : TraceListener {

    /// <summary>
    /// Convenience function to replace an existing <see cref="TraceListener"/>
    /// wholesale with a new one wrapping it.
    /// </summary>
    /// <param name="type">
    /// Type of <see cref="TraceListener"/> being wrapped.
    /// </param>
    /// <param name="delay">
    /// <see cref="TimeSpan"/> to elapse before flushing accumulated
    /// duplicate messages.
    /// </param>
    public static void Augment(Type type, TimeSpan delay) {
      for (var index = 0; index < Trace.Listeners.Count; ++index) {
        var listener = Trace.Listeners[index];
        // IsAssignableFrom also matches subclasses of the given type, so each listener deriving
        // from it is replaced at the same index.
        var isChosenType = type.IsAssignableFrom(listener.GetType());
        if (isChosenType) {
          Trace.Listeners[index] = new DeDuplicatingTraceListener(delay, listener);
        }
      }
    }

    /// <summary>
    /// Removing the base class name from this class name gives the source label attached to summary
    /// events.
    /// </summary>
    public static readonly string Source = typeof(DeDuplicatingTraceListener).Name.Replace(typeof(TraceListener).Name, string.Empty);

    /// <summary>
    /// Key into count collection.
    /// </summary>
    public struct Key {
      public readonly string Message;
      public readonly TraceEventType EventType;
      public Key(string message, TraceEventType eventType) {
        Message = message;
        EventType = eventType;
      }
    }

    /// <summary>
    /// Comparer for <see cref="Key"/>.
    /// </summary>
    private sealed class Comparer : IEqualityComparer<Key> {
      public bool Equals(Key lhs, Key rhs) {
        return Object.Equals(lhs.Message, rhs.Message)
          && lhs.EventType == rhs.EventType;
      }
      /// <summary>
      /// Hashing only the message stays consistent with Equals, because equal keys have equal
      /// messages; the same text under different event types shares a hash but remains a separate
      /// key.
      /// </summary>
      public int GetHashCode(Key key) {
        return key.Message.GetHashCode();
      }
    }

    /// <summary>
    /// Value stored on a key's first sighting, so a stored count is the number of repeats beyond
    /// the one that was forwarded.
    /// </summary>
    public const int InitialCount = 0;
    private readonly TimeSpan _delay;
    private readonly CancellationTokenSource _cancelToken = new CancellationTokenSource();
    /// <summary>
    /// One buffer per thread keeps the text of traces running at the same time on different threads
    /// from mixing.
    /// </summary>
    private readonly ThreadLocal<StringBuilder> _buffer = new ThreadLocal<StringBuilder>(() => new StringBuilder(), trackAllValues: false);
    private readonly ConcurrentDictionary<Key, int> _countByMessage = new ConcurrentDictionary<Key, int>(new Comparer());
    private readonly TraceListener _inner;

    public DeDuplicatingTraceListener(TimeSpan delay, TraceListener inner) {
      _delay = delay;
      _inner = inner;
    }
    protected override void Dispose(bool disposing) {
      base.Dispose(disposing);
      if (disposing) {
        // Cancelling the shared token cancels the delay of every pending timer.
        try { _cancelToken.Cancel(); } catch (Exception ex) { ex.Swallow(); }
        _cancelToken.DisposeNoThrow();
        _inner.DisposeNoThrow();
      }
    }
    public override void Close() {
      base.Close();
      _inner.Close();
    }
    /// <summary>
    /// Thread safety is reported as the inner listener's, since output is only ever written by the
    /// inner listener.
    /// </summary>
    public override bool IsThreadSafe {
      get { return _inner.IsThreadSafe; }
    }
    public override string Name {
      get { return _inner.Name; }
      set { _inner.Name = value; }
    }
    public override void Fail(string message) {
      // The base Fail writes its text into the buffer through WriteLine, and failures are keyed as
      // Critical.
      ClearBuffer();
      base.Fail(message, null);
      if (FlushBuffer(TraceEventType.Critical)) {
        _inner.Fail(message);
      }
    }
    public override void Fail(string message, string detailMessage) {
      ClearBuffer();
      base.Fail(message, detailMessage);
      if (FlushBuffer(TraceEventType.Critical)) {
        _inner.Fail(message, detailMessage);
      }
    }
    public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data) {
      // Clearing first matters because the buffer persists across calls on this thread, and
      // leftover text would change the key.
      ClearBuffer();
      // The base call writes nothing out; it only formats the header and message into the buffer.
      base.TraceData(eventCache, source, eventType, id, data);
      // Only the first sighting in a delay window reaches the inner listener, with its original
      // arguments.
      if (FlushBuffer(eventType)) {
        _inner.TraceData(eventCache, source, eventType, id, data);
      }
    }
    public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data) {
      ClearBuffer();
      base.TraceData(eventCache, source, eventType, id, data);
      if (FlushBuffer(eventType)) {
        _inner.TraceData(eventCache, source, eventType, id, data);
      }
    }
    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id) {
      ClearBuffer();
      base.TraceEvent(eventCache, source, eventType, id);
      if (FlushBuffer(eventType)) {
        _inner.TraceEvent(eventCache, source, eventType, id);
      }
    }
    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args) {
      ClearBuffer();
      base.TraceEvent(eventCache, source, eventType, id, format, args);
      if (FlushBuffer(eventType)) {
        _inner.TraceEvent(eventCache, source, eventType, id, format, args);
      }
    }
    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message) {
      ClearBuffer();
      base.TraceEvent(eventCache, source, eventType, id, message);
      if (FlushBuffer(eventType)) {
        _inner.TraceEvent(eventCache, source, eventType, id, message);
      }
    }
    public override void TraceTransfer(TraceEventCache eventCache, string source, int id, string message, Guid relatedActivityId) {
      ClearBuffer();
      base.TraceTransfer(eventCache, source, id, message, relatedActivityId);
      if (FlushBuffer(TraceEventType.Transfer)) {
        _inner.TraceTransfer(eventCache, source, id, message, relatedActivityId);
      }
    }
    public override void Write(string message) {
      _buffer.Value.Append(message);
    }
    public override void WriteLine(string message) {
      _buffer.Value.AppendLine(message);
    }
    public void ClearBuffer() {
      _buffer.Value.Clear();
    }
    public bool FlushBuffer(TraceEventType eventType) {
      var message = _buffer.Value.ToString();
      var key = new Key(message, eventType);
      // A new key is stored as 0 and an existing key is raised by one, so three identical traces
      // in one window leave the count at 0, then 1, then 2.
      var count = _countByMessage.AddOrUpdate(key, InitialCount, (_, c) => c + 1);
      var first = count == InitialCount;
      if (first) {
        // Only the first sighting schedules removal. After the delay, a count of 2 yields one
        // summary "x2: ..." for the two repeats, and a later identical trace starts a new window.
        Task.Delay(_delay, _cancelToken.Token).ContinueWith(_ => {
          int counter;
          if (_countByMessage.TryRemove(key, out counter)) {
            if (!(counter == 0)) {
              // overwrites when trace occurred before flush interval ended
              WriteNow(counter, key);
            }
          }
        });
      }
      return first;
    }
    public override void Flush() {
      base.Flush();
      // Drains the table at once; a timer that fires afterwards finds its key gone and writes
      // nothing, unless the key was added again in between.
      foreach (var key in _countByMessage.Keys) {
        int count;
        if (_countByMessage.TryRemove(key, out count)) {
          if (count > 0) {
            WriteNow(count, key);
          }
        }
      }
      // The inner listener is flushed after the summaries so that they are included.
      _inner.Flush();
    }
    public void WriteNow(int count, Key key) {
      var eventCache = new TraceEventCache();
      // The count is the number of suppressed repeats, not total occurrences, and the message
      // already holds the header the base class wrote when the text was captured.
      var updatedMessage = string.Format("x{0}: {1}", count, key.Message);
      // Summaries use id 0 and a fresh event cache, because the original call's cache and id are
      // not kept.
      _inner.TraceEvent(eventCache, Source, key.EventType, 0, updatedMessage);
    }
  }
}
