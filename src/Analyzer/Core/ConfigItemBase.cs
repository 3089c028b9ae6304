namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// One setting read from a line of a rules config file. Dump writes the item back as the line
    /// it was read from.
    /// </summary>
    public abstract class ConfigItemBase
    {
        public abstract ConfigItemType TypeItem { get; }

        public string RuleCode { get; protected set; }

        /// <summary>
        /// Merges another item of the same kind and code into this one. Returns true when the
        /// other item was taken in, so it need not be kept on its own.
        /// </summary>
        public abstract bool AddItemConfigHelper(ref ConfigItemBase? otherItem);

        public abstract string Dump();

        public override bool Equals(object? obj)
        {
            return obj is ConfigItemBase other
                   && other.GetType() == GetType()
                   && other.RuleCode == RuleCode;
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode() ^ (RuleCode?.GetHashCode() ?? 0);
        }

        /// <summary>
        /// A shallow copy, so that resolving paths or placeholders in one merged config leaves the
        /// items of the configs it was built from unchanged.
        /// </summary>
        internal ConfigItemBase Clone() => (ConfigItemBase)MemberwiseClone();
    }
}
