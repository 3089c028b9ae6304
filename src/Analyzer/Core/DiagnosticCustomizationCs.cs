namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// A per-rule tweak read from a rules config, for example the members whose return value rule
    /// 3198 may ignore.
    /// </summary>
    public class DiagnosticCustomizationCs
    {
        public string RuleCode { get; }
        public string TypeOfCustomization { get; }
        public string AdditionalInformation { get; }

        public DiagnosticCustomizationCs(string ruleCode, string typeOfCustomization, string additionalInformation)
        {
            RuleCode = ruleCode;
            TypeOfCustomization = typeOfCustomization;
            AdditionalInformation = additionalInformation;
        }
    }
}
