using System.Xml.Serialization;

namespace EvbenorReportsLibrary.AnalyzerReport.Enums
{
	/// <summary>
	/// The rule group of a warning. The groups that AnalyzerTypeUtils gives for a code carry the group
	/// names of AnalyzerMode; every other member is a name that a rule or the core gives itself. Each
	/// member has its own value and XmlEnum name: the suppression group filter keys on those names.
	/// </summary>
	public enum AnalyzerType
	{
		Unknown = 0,
		[XmlEnum("64")] Viva64 = 1,
		[XmlEnum("OP")] Optimization = 2,
		[XmlEnum("CS")] CustomerSpecific = 3,
		[XmlEnum("GA")] General = 4,
		[XmlEnum("MISRA")] MISRA = 5,
		[XmlEnum("AUTOSAR")] AUTOSAR = 6,
		[XmlEnum("OWASP")] OWASP = 7,
		[XmlEnum("MSBuild")] MSBuild = 8,
		[XmlEnum("MSBuildGA")] MSBuildGA = 9,
		[XmlEnum("MSBuildOP")] MSBuildOP = 10,
		[XmlEnum("MSBuildViva64")] MSBuildViva64 = 11,
		[XmlEnum("MSBuildCS")] MSBuildCS = 12,
		[XmlEnum("MSBuildMisra")] MSBuildMisra = 13,
		[XmlEnum("MSBuildAutosar")] MSBuildAutosar = 14,
		[XmlEnum("MSBuildOWASP")] MSBuildOWASP = 15,
		[XmlEnum("MisraAutosar")] MisraAutosar = 16,
		[XmlEnum("GA_Rule")] GA = 17,
		[XmlEnum("OP_Rule")] OP = 18,
		[XmlEnum("CS_Rule")] CS = 19,
		[XmlEnum("CSharp")] CSharp = 20,
		[XmlEnum("Cs")] Cs = 21,
		[XmlEnum("Csharp")] Csharp = 22,
		[XmlEnum("C_Sharp")] C_Sharp = 23,
		[XmlEnum("CSharpMD")] CSharpMD = 24,
		[XmlEnum("CSharpSecurity")] CSharpSecurity = 25,
		[XmlEnum("CSharpStandard")] CSharpStandard = 26,
		[XmlEnum("CSharpUnity")] CSharpUnity = 27,
		[XmlEnum("SemanticCSharp")] SemanticCSharp = 28,
		[XmlEnum("AdditionalRules")] AdditionalRules = 29,
		[XmlEnum("Base")] Base = 30,
		[XmlEnum("CPP")] CPP = 31,
		[XmlEnum("Common")] Common = 32,
		[XmlEnum("Dataflow")] Dataflow = 33,
		[XmlEnum("DevHub")] DevHub = 34,
		[XmlEnum("EVBENOR_CS_GENERAL")] EVBENOR_CS_GENERAL = 35,
		[XmlEnum("Evbenor")] Evbenor = 36,
		[XmlEnum("NUnityCS")] NUnityCS = 37,
		[XmlEnum("ObmeRixSAST")] ObmeRixSAST = 38,
		[XmlEnum("PLSTinnerCS")] PLSTinnerCS = 39,
		[XmlEnum("SecuirtyObmeRix")] SecuirtyObmeRix = 40,
		[XmlEnum("Security")] Security = 41,
		[XmlEnum("SourceCodeAnalyzer")] SourceCodeAnalyzer = 42,
		[XmlEnum("StaticAnalysis")] StaticAnalysis = 43,
		[XmlEnum("Taint")] Taint = 44,
		[XmlEnum("Unity")] Unity = 45,
		[XmlEnum("UnusedValue")] UnusedValue = 46,
		[XmlEnum("UserDefined")] UserDefined = 47,
		[XmlEnum("VUDiscover")] VUDiscover = 48,
	}
}
