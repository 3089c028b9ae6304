/*
 * Answers whether the configured diagnostic customizations change a rule's behaviour, by matching
 * entries on rule code, customization type and extra information.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class RulesTweaker
    {
        private List<DiagnosticCustomizationCs> _diagnosticCustomizationCs;
        public RulesTweaker(List<DiagnosticCustomizationCs> diagnosticCustomizationCs)
        {
            _diagnosticCustomizationCs = diagnosticCustomizationCs;
        }

        /// <summary>
        /// All three strings must match exactly with case-sensitive ordinal comparison. An empty
        /// list matches nothing.
        /// </summary>
        private bool ContainsCustomization(string ruleCode, string typeOfCustomization, string additionalDirectiveInformation)
            => _diagnosticCustomizationCs.Any(diagnosticCustomizationItem
                => diagnosticCustomizationItem.RuleCode == ruleCode
                && diagnosticCustomizationItem.TypeOfCustomization == typeOfCustomization
                && diagnosticCustomizationItem.AdditionalInformation == additionalDirectiveInformation);

        /// <summary>
        /// True when rule 3198 has an IGNORE_RETURN_VALUE entry naming this member.
        /// </summary>
        public bool V3198_IsIgnoreReturnValue(string memberName)
        {
            return ContainsCustomization("3198", "IGNORE_RETURN_VALUE", memberName);
        }
    }
}
