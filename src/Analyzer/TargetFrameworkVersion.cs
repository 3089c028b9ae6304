/*
 * Wraps System.Version for target framework versions. It turns moniker digits into dotted form and
 * supplies null-aware equality and ordering operators, which the resolver uses to filter and sort
 * candidates.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using Microsoft.Build.Evaluation;

namespace BelraVex.ObmeRix.Analyzer
{
    internal class TargetFrameworkVersion
        : IEquatable<TargetFrameworkVersion>, IComparable<TargetFrameworkVersion>
    {
        private readonly Version _version;

        internal static TargetFrameworkVersion Default { get; } =
            new TargetFrameworkVersion(null);

        internal int Major => _version.Major;
        internal int Minor => _version.Minor;

        /// <summary>
        /// A null version becomes new Version(), that is 0.0, so Major, Minor and the comparisons
        /// never meet a null version.
        /// </summary>
        protected
        TargetFrameworkVersion(Version version) =>
            _version = version ?? new Version();

        internal static
        TargetFrameworkVersion Parse(TargetFrameworkType tfType, string versionStr)
        {
            Version version = null;

            if(!string.IsNullOrWhiteSpace(versionStr) && tfType != TargetFrameworkType.Unknown)
            {
                // Legacy .NET Framework digits are split into one part each, so "48" becomes "4.8"
                // and "472" becomes "4.7.2". "4.8" from a "v4.8" moniker does not match and stays
                // as it is. A single NET digit such as "5" becomes "5.0", which Version.TryParse
                // needs.
                if(tfType == TargetFrameworkType.NETFramework && Regex.IsMatch(versionStr, "^((\\d){2,3})"))
                    versionStr = string.Join(".", versionStr.ToCharArray());
                else if(tfType == TargetFrameworkType.NET && Regex.IsMatch(versionStr, "^\\d$"))
                    versionStr = versionStr + ".0";

                // If parsing fails, version stays null and the constructor turns it into 0.0.
                Version.TryParse(versionStr, out version);
            }

            return new TargetFrameworkVersion(version);
        }

        /// <summary>
        /// Converts the version to its equivalent string representation.
        /// Unlike the 'ToString()' method, in contrast, the full version string will be returned.
        /// </summary>
        /// <returns>The string representation of the version</returns>
        public string GetFullVersionString() => _version.ToString();

        public override int GetHashCode() => _version.GetHashCode();

        public override
        bool Equals(object obj) => Equals(obj as TargetFrameworkVersion);

        public
        bool Equals(TargetFrameworkVersion other)
        {
            if(other is null)
                return false;
            if(ReferenceEquals(this, other))
                return true;

            return _version.Equals(other._version);
        }

        public
        int CompareTo(TargetFrameworkVersion other)
        {
            // Any instance sorts above null.
            if(other is null)
                return 1;

            return _version.CompareTo(other._version);
        }

        public static
        bool operator ==(TargetFrameworkVersion lhs, TargetFrameworkVersion rhs)
        {
            if(!(lhs is null))
                return lhs.Equals(rhs);

            return rhs is null;
        }

        /// <summary>
        /// Null is treated as below every non-null value and equal to null, so null &lt; null is
        /// false while null &lt;= anything is true.
        /// </summary>
        public static
        bool operator <(TargetFrameworkVersion lhs, TargetFrameworkVersion rhs)
        {
            if(!(lhs is null))
                return lhs.CompareTo(rhs) < 0;

            // null & nonnull
            return !(rhs is null);
        }

        public static
        bool operator <=(TargetFrameworkVersion lhs, TargetFrameworkVersion rhs)
        {
            if(lhs is null)
                return true;

            return lhs.CompareTo(rhs) <= 0;
        }


        public static
        bool operator !=(TargetFrameworkVersion lhs, TargetFrameworkVersion rhs) =>
            !(lhs == rhs);

        /// <summary>
        /// The greater-than operators reuse the lesser ones with swapped operands, so they share
        /// their null handling.
        /// </summary>
        public static
        bool operator >(TargetFrameworkVersion lhs, TargetFrameworkVersion rhs) =>
            rhs < lhs;

        public static
        bool operator >=(TargetFrameworkVersion lhs, TargetFrameworkVersion rhs) =>
            rhs <= lhs;
    }
}
