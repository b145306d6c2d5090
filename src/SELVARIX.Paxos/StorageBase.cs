using System;
using System.Reactive.Concurrency;
using System.Threading;
using SELVARIX.Weld.Base;

namespace SELVARIX.Paxos
{
    /// <summary>
    /// Acceptor and learner storage: keeps in memory which instances were accepted, learned and stopped.
    /// </summary>
    public abstract class StorageBase<Node, Value>
    {
        /// <summary>
        /// One lock guards all three range sets; readers get clones, so they never see a set while
        /// it is being changed.
        /// </summary>
        protected readonly ReaderWriterLockSlim _mutex = new ReaderWriterLockSlim();
        protected readonly Ranges _accepted = new Ranges();
        protected readonly Ranges _learned = new Ranges();
        /// <summary>
        /// Instances whose learned value was a ProposalStop; Truncate never forgets these.
        /// </summary>
        protected readonly Ranges _stopped = new Ranges();

        private readonly IScheduler _scheduler;
        private readonly Counters _counters;

        protected StorageBase(IScheduler scheduler, Counters counters)
        {
            // A null scheduler falls back to Scheduler.Default.
            _scheduler = scheduler ?? Scheduler.Default;
            _counters = counters;
        }

        protected void _RecordAccept(int instance)
        {
            using (_mutex.WriterLock())
                _accepted.Add(instance);
        }

        protected void _RecordLearn(int instance, bool isStop)
        {
            using (_mutex.WriterLock())
            {
                _learned.Add(instance);
                if (isStop)
                    _stopped.Add(instance);
            }
        }

        protected void _AfterLearn()
        {
            // Without counters no work is scheduled at all.
            if (_counters == null)
                return;
            // The counter update is deferred to the scheduler and reads both counts under the
            // reader lock, so they come from one consistent state.
            _scheduler.Schedule(() =>
            {
                using (_mutex.ReaderLock())
                {
                    PerformanceCounters.TrySetRawValue(_counters.AcceptedInstances, _accepted.Count);
                    PerformanceCounters.TrySetRawValue(_counters.LearnedInstances, _learned.Count);
                }
            });
        }

        public Ranges AcceptedInstances
        {
            // A clone lets callers enumerate without holding the lock.
            get { using (_mutex.ReaderLock()) return _accepted.Clone(); }
        }

        public Ranges LearnedInstances
        {
            get { using (_mutex.ReaderLock()) return _learned.Clone(); }
        }

        public bool IsRedundantLearn(Message cached, Message message)
        {
            var lhs = cached as Message.Learn<Node, Value>;
            var rhs = message as Message.Learn<Node, Value>;
            // Only two Learn messages for the same instance with equal proposals are redundant;
            // any other pair, including nulls, is not.
            return lhs != null && rhs != null && lhs.instance == rhs.instance && Equals(lhs.proposal, rhs.proposal);
        }

        /// <summary>
        /// Forgets the instances below count, except the stopped ones; the caller holds the writer lock.
        /// </summary>
        public virtual void Truncate(int count)
        {
            // Zero or a negative count forgets nothing.
            if (count <= 0)
                return;
            // Stopped instances are subtracted first, so they survive in both accepted and
            // learned.
            var truncated = Ranges.Except(new Ranges(0, count), _stopped);
            _accepted.ExceptWith(truncated);
            _learned.ExceptWith(truncated);
        }

        public virtual void RecordAccept(Message.Propose<Node, Value> propose)
        {
            _RecordAccept(propose.instance);
        }

        public virtual void RecordLearn(Message.Learn<Node, Value> learn)
        {
            // The stop flag comes only from the proposal's type.
            _RecordLearn(learn.instance, learn.proposal is ProposalStop);
        }

        public abstract void RecordPromise(Message.Prepare<Node> prepare);

        public abstract Message.Prepare<Node> Promised { get; }

        public abstract Message.Propose<Node, Value> Accepted(int instance);

        public abstract Message.Learn<Node, Value> Learned(int instance);
    }
}
