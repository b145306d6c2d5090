using System;
using SELVARIX.Weld.Base;

namespace SELVARIX.Paxos
{
    /// <summary>
    /// A ballot: a number, and the node that started it.
    /// </summary>
    [Serializable]
    public sealed class Round<Node>
    {
        /// <summary>
        /// Starting ballot: number 0 with default(Node), which is null when Node is a reference
        /// type.
        /// </summary>
        public static readonly Round<Node> INITIAL = new Round<Node>(0, default(Node));

        public readonly int number;
        public readonly Node node;

        public Round(int number, Node node)
        {
            this.number = number;
            this.node = node;
        }

        public override string ToString()
        {
            return string.Format("Round({0}, {1})", number, node);
        }
    }

    /// <summary>
    /// The proposal value that stops the sequence of instances.
    /// </summary>
    [Serializable]
    public sealed class ProposalStop
    {
        /// <summary>
        /// Every ProposalStop equals every other, so a stop value still compares equal after
        /// serialization creates a new instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is ProposalStop;
        }

        public override int GetHashCode()
        {
            // Hashing by the type keeps equal instances hashing alike.
            return typeof(ProposalStop).GetHashCode();
        }

        public override string ToString()
        {
            return "ProposalStop";
        }
    }

    [Serializable]
    public abstract class Message
    {
        [Serializable]
        public sealed class Prepare<Node> : Message
        {
            public readonly Round<Node> round;
            /// <summary>
            /// One Prepare covers a whole set of instances, not a single instance.
            /// </summary>
            public readonly Ranges instances;

            public Prepare(Round<Node> round, Ranges instances)
            {
                this.round = round;
                this.instances = instances;
            }

            public override string ToString()
            {
                return string.Format("Prepare({0}, {1})", round, instances);
            }
        }

        [Serializable]
        public sealed class Propose<Node, Value> : Message
        {
            public readonly Round<Node> round;
            public readonly int instance;
            public readonly Value proposal;

            public Propose(Round<Node> round, int instance, Value proposal)
            {
                this.round = round;
                this.instance = instance;
                this.proposal = proposal;
            }

            public override string ToString()
            {
                return string.Format("Propose({0}, {1}, {2})", round, instance, proposal);
            }
        }

        [Serializable]
        public sealed class Learn<Node, Value> : Message
        {
            /// <summary>
            /// Unlike Propose, Learn carries no round, only the instance and its value.
            /// </summary>
            public readonly int instance;
            public readonly Value proposal;

            public Learn(int instance, Value proposal)
            {
                this.instance = instance;
                this.proposal = proposal;
            }

            public override string ToString()
            {
                return string.Format("Learn({0}, {1})", instance, proposal);
            }
        }
    }
}
