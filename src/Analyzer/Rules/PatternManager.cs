using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Compares the names passed as arguments of a call with the names of the parameters they go
    /// to, to find two arguments that look swapped: each one is named like the parameter of the
    /// other.
    /// </summary>
    public class PatternManager
    {
        /// <summary>
        /// Which side of a pair the names are read from when they are matched with the other side:
        /// First matches the arguments with the parameters.
        /// </summary>
        public enum MatchSideType
        {
            First,
            Second,
        }

        public class Pair
        {
            public Pair(string first, string second)
            {
                First = first;
                Second = second;
            }

            public string First { get; }
            public string Second { get; }
        }

        /// <summary>
        /// Node is the argument and the parameter at one position; Confused holds the argument and
        /// parameter of each position it is swapped with.
        /// </summary>
        public class ConfusedOrder
        {
            public ConfusedOrder(Pair node, IEnumerable<Pair> confused)
            {
                Node = node;
                Confused = confused;
            }

            public Pair Node { get; }
            public IEnumerable<Pair> Confused { get; }
        }

        private readonly Pair[] _pairs;

        /// <summary>
        /// Both arrays are by parameter position; a null entry takes no part in matching.
        /// </summary>
        public PatternManager(string[] arguments, string[] parameters)
        {
            _pairs = arguments.Zip(parameters, (argument, parameter) => new Pair(argument, parameter)).ToArray();
        }

        /// <summary>
        /// The positions whose argument does not match its own parameter but matches the parameter
        /// of a later position whose argument in turn matches the parameter of the first one. Names
        /// match when they are equal ignoring case, or when one contains the other and they differ
        /// by at most maxLengthDifference characters; a name shorter than minNameLength matches
        /// nothing.
        /// </summary>
        public IEnumerable<ConfusedOrder> ConfusedOrders(int minNameLength, int maxLengthDifference, MatchSideType side)
        {
            bool Matches(Pair pair, Pair other)
            {
                var name = side == MatchSideType.First ? pair.First : pair.Second;
                var otherName = side == MatchSideType.First ? other.Second : other.First;
                return NamesMatch(name, otherName, minNameLength, maxLengthDifference);
            }

            var orders = new List<ConfusedOrder>();
            for (int i = 0; i < _pairs.Length; i++)
            {
                var pair = _pairs[i];
                if (Matches(pair, pair))
                    continue;

                var confused = new List<Pair>();
                for (int j = i + 1; j < _pairs.Length; j++)
                {
                    var other = _pairs[j];
                    if (!Matches(other, other) && Matches(pair, other) && Matches(other, pair))
                        confused.Add(other);
                }

                if (confused.Count != 0)
                    orders.Add(new ConfusedOrder(pair, confused));
            }

            return orders;
        }

        private static bool NamesMatch(string name, string otherName, int minNameLength, int maxLengthDifference)
        {
            if (name == null || otherName == null || name.Length < minNameLength || otherName.Length < minNameLength)
                return false;

            if (string.Equals(name, otherName, StringComparison.OrdinalIgnoreCase))
                return true;

            return Math.Abs(name.Length - otherName.Length) <= maxLengthDifference
                && (name.IndexOf(otherName, StringComparison.OrdinalIgnoreCase) >= 0
                    || otherName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
