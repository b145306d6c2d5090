/*
 * Persists Paxos promise, accept and learn messages through a Storage object, optionally fronting
 * it with a MemoryCache keyed by table name plus instance number. On construction a new store
 * records an initial promise, while an existing store replays its accept and learn entries into
 * the base class's in-memory bookkeeping. Writes go to storage first and then to the cache. Reads
 * try the cache, fall back to storage and cache any non-null result. Truncate updates the base
 * state under the writer lock, then truncates both tables outside it using a snapshot of the
 * stopped ranges.
 */
using System;
using System.IO;
using System.Reactive.Concurrency;
using System.Runtime.Caching;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.Isam.Esent.Interop;
using SELVARIX.Paxos;
using SELVARIX.Weld.Base;

namespace SELVARIX.Paxos.Esent
{
    public sealed class EsentStorage<Node, Value>
        : StorageBase<Node, Value>, IDisposable
    {
        private readonly Storage _storage;
        /// <summary>
        /// Capped at 10 MB or 1% of physical memory, with the limits checked every second.
        /// </summary>
        private readonly MemoryCache _cache = new MemoryCache(
            typeof(EsentStorage<Node, Value>).Name,
            new NameValueCollection
            {
                { "CacheMemoryLimitMegabytes", "10" },
                { "PhysicalMemoryLimitPercentage", "1" },
                { "PollingInterval", TimeSpan.FromSeconds(1).ToString() }
            }
        );
        /// <summary>
        /// Entries are dropped after one minute without access.
        /// </summary>
        private static readonly CacheItemPolicy _policy = new CacheItemPolicy
        {
            SlidingExpiration = TimeSpan.FromMinutes(1)
        };

        /// <summary>
        /// When false, every read and write goes straight to _storage and _cache is never touched.
        /// </summary>
        public readonly bool ShouldUseCache;

        public EsentStorage(
            string pathStorage, Counters counters,
            Func<System.Runtime.Serialization.IFormatter> MakeFormatter = null,
            IScheduler scheduler = null,
            bool shouldUseCache = true
        )
            : base(scheduler, counters)
        {
            // The diagnostic lambda checks _storage for null because _storage is assigned only
            // inside this scope.
            using (new TimerScope("EsentStorage.EsentStorage",
                () => Tuple.Create(pathStorage, _storage != null ? (object)_storage.WasNew : null,
                    AcceptedInstances, LearnedInstances),
                true, true, TimeSpan.Zero, null, null
            ))
            {
                _storage = new Storage(pathStorage, MakeFormatter);
                ShouldUseCache = shouldUseCache;

                if (_storage.WasNew)
                {
                    // A fresh store gets a prepare with the initial round, so Promised finds a
                    // stored message from the start.
                    this.RecordPromise(new Message.Prepare<Node>(Round<Node>.INITIAL, null));
                }
                else
                {
                    using (new TimerScope("EsentStorage.EsentStorage RecordAccept", pathStorage, true, true, null, null, null))
                    {
                        // Replays through _RecordAccept, which updates only in-memory state and
                        // does not write the message again.
                        foreach (Storage.InstanceStop instance_accept in _storage.InstanceStops(Storage.TableName.Accept))
                        {
                            _RecordAccept(instance_accept.Instance);
                        }
                    }
                    using (new TimerScope("EsentStorage.EsentStorage RecordLearn", pathStorage, true, true, null, null, null))
                    {
                        foreach (Storage.InstanceStop instance_stop in _storage.InstanceStops(Storage.TableName.Learn))
                        {
                            _RecordLearn(instance_stop.Instance, instance_stop.IsStop);
                        }
                        // Called once after all learns are replayed, rather than after each one as
                        // RecordLearn does.
                        _AfterLearn();
                    }
                }
            }
        }

        public void Dispose()
        {
            _storage.DisposeNoThrow();
            _cache.DisposeNoThrow();
        }

        public override void Truncate(int count_truncated)
        {
            Ranges stopped;
            using (_mutex.WriterLock())
            {
                base.Truncate(count_truncated);
                // The order here is important: get snapshot of _stopped _within lock_,
                // and then call Storage.Truncate using the snapshot of _stopped _without lock_
                stopped = _stopped.Clone();
            }
            _storage.Truncate(Storage.TableName.Accept, count_truncated, stopped);
            _storage.Truncate(Storage.TableName.Learn, count_truncated, stopped);
        }

        public void ClearCache()
        {
            if (ShouldUseCache)
            {
                // The keys are copied to an array first, so removing entries does not change the
                // cache while it is being enumerated.
                string[] keys = _cache.Select(kv => kv.Key).ToArray();
                foreach (string key in keys)
                    _cache.Remove(key);
            }
        }

        private static string _MakeKey(Storage.TableName table, int instance)
        {
            // Table text followed by the instance number; the promise row uses instance -1, so its
            // key ends in "-1".
            var key = Storage.ToString(table) + instance;
            return key;
        }
        private void _Record(Storage.TableName table, int instance, Message message, bool isStop)
        {
            var key = _MakeKey(table, instance);
            if (ShouldUseCache)
            {
                var message_cached = (Message)_cache.Get(key);
                // On a cache miss message_cached is null. When IsRedundantLearn judges the cached
                // copy to make this message redundant, neither storage nor cache is written.
                if (!IsRedundantLearn(message_cached, message))
                {
                    _storage.Record(table, instance, message, isStop);
                    // Set runs only after Record returns, so a failed write leaves no message in
                    // the cache that storage lacks.
                    _cache.Set(key, message, _policy);
                }
            }
            else
            {
                _storage.Record(table, instance, message, isStop);
            }
        }

        public override void RecordPromise(Message.Prepare<Node> prepare)
        {
            // There is a single promise row, stored under the fixed instance -1.
            _Record(Storage.TableName.Promise, -1, prepare, false);
        }

        public override void RecordAccept(Message.Propose<Node, Value> propose)
        {
            _Record(Storage.TableName.Accept, propose.instance, propose, propose.proposal is ProposalStop);
            // The message is persisted before the base class updates its in-memory accept state.
            base.RecordAccept(propose);
        }

        public override void RecordLearn(Message.Learn<Node, Value> learn)
        {
            _Record(Storage.TableName.Learn, learn.instance, learn, learn.proposal is ProposalStop);
            base.RecordLearn(learn);
            _AfterLearn();
        }

        private T _Message<T>(Storage.TableName table, int instance)
        {
            // Builds the same key format as _MakeKey, so reads find entries cached by _Record.
            var key = Storage.ToString(table) + instance;

            T message;
            if (ShouldUseCache)
            {
                message = (T)_cache.Get(key);
                // A null means a cache miss. Null results from storage are not cached, so an
                // absent instance is looked up in storage on every call.
                if (message == null)
                {
                    message = _storage.Message<T>(table, instance);
                    if (message != null)
                    {
                        _cache.Set(key, message, _policy);
                    }
                }
            }
            else
            {
                message = _storage.Message<T>(table, instance);
            }
            return message;
        }

        public override Message.Prepare<Node> Promised
        {
            get
            {
                return _Message<Message.Prepare<Node>>(Storage.TableName.Promise, -1);
            }
        }

        public override Message.Propose<Node, Value> Accepted(int instance)
        {
            return _Message<Message.Propose<Node, Value>>(Storage.TableName.Accept, instance);
        }

        public override Message.Learn<Node, Value> Learned(int instance)
        {
            return _Message<Message.Learn<Node, Value>>(Storage.TableName.Learn, instance);
        }
    }
}
