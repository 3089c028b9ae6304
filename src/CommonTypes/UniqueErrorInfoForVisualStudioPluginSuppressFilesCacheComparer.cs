using System.Collections.Generic;

namespace BelraVex.ObmeRix.CommonTypes
{
    /// <summary>
    /// Implementation of the EqualityComparer for ErrorInfo.
    /// Purpose: optimization for bulk insertions and mass comparisons with caching of DB query results.
    /// </summary>
    public class UniqueErrorInfoForVisualStudioPluginSuppressFilesCacheComparer : EqualityComparer<ErrorInfo>
    {
        /// <summary>
        /// See compared fields in the body of the overloaded method.
        /// </summary>
        public override bool Equals(ErrorInfo left, ErrorInfo right)
        {
            var leftKeys = DataTableUtils.GetPrimaryKey(left);
            var rightKeys = DataTableUtils.GetPrimaryKey(right);

            // Cheap field checks come first, and the key lengths must match before the loop so
            // that rightKeys[i] is always in range.
            if (left.CodeCurrent != right.CodeCurrent
                || left.CodeNext != right.CodeNext
                || left.CodePrev != right.CodePrev
                || leftKeys.Length != rightKeys.Length)
            {
                return false;
            }

            // Every key element must be equal in the same position. The loop does not stop early,
            // so all elements are compared even after a mismatch.
            var result = true;
            for (var i = 0; i < leftKeys.Length; i++)
            {
                result &= leftKeys[i].Equals(rightKeys[i]);
            }

            return result;
        }

        /// <summary>
        /// See xor expression for GetHashCode() for fields
        /// which participate in the comparison.
        /// </summary>
        public override int GetHashCode(ErrorInfo obj)
        {
            // XORs the fields into one value, so field order does not change the hash.
            return obj.Level.GetHashCode()
                   ^ obj.AnalyzerType.GetHashCode()
                   ^ obj.CweId.GetHashCode()
                   ^ obj.LineNumber
                   ^ obj.CodeCurrent.GetHashCode()
                   ^ obj.CodeNext.GetHashCode()
                   ^ obj.CodePrev.GetHashCode()
                   ^ obj.ErrorCode.GetHashCode()
                   ^ obj.SastId.GetHashCode()
                   ^ obj.Message.GetHashCode()
                   ^ obj.FileName.GetHashCode();
        }
    }
}
