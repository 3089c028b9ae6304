/*
 * Holds the numeric //CONFIG_PRIORITY:: value of a config. The pattern captures unsigned digits in
 * the "priority" group. The constructor stores the number and builds a RuleCode that includes it.
 * Equality compares only the number.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class PrirorityItem : ConfigItemBase
    {
        /// <summary>
        /// Only digits are accepted, so a sign or a decimal point prevents a match.
        /// </summary>
        public static readonly string PrirorityPattern = @".*//CONFIG_PRIORITY::\s*\b(?<priority>\d+)\s*$";
        public const string PriorityName = "priority";

        public override ConfigItemType TypeItem => ConfigItemType.Prirority;

        /// <summary>
        /// The uint.MaxValue initializer is always replaced by the constructor, the only place that
        /// sets this property.
        /// </summary>
        public uint Prirority { get; } = uint.MaxValue;

        public PrirorityItem(uint priority)
        {
            // Unlike the pattern-based codes of the other items, this RuleCode carries the value,
            // so two priorities give different codes.
            RuleCode = $"CONFIG_PRIORITY::{priority}";
            Prirority = priority;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as PrirorityItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return Prirority == otherItem.Prirority;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            return $"//CONFIG_PRIORITY::{Prirority}";
        }
    }
}
