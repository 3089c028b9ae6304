/*
 * Kinds of configuration entry, numbered explicitly from 0x1 to 0x24 with no gaps. There is no
 * zero member, so default(ConfigItemType) is 0 and matches no named value.
 */
using System.Collections.Immutable;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// This is not a flags enum: each entry has one type. Because the values are explicit,
    /// reordering the members does not change their numbers.
    /// </summary>
    public enum ConfigItemType
    {
        RuleActivationState = 0x1,
        FilterLine = 0x2,
        Rename = 0x3,
        AddText = 0x4,
        Config = 0x5,
        LanguageActivationState = 0x6,
        ExcludePath = 0x7,
        ExcludeProject = 0x8,
        RedefineLevel = 0x9,
        GroupActivationState = 0xA,
        RuleActivationStateByParameters = 0xB,
        IgnoreGlobalPvsConfig = 0xC,
        AnalysisTimeout = 0xD,
        DisableSuppressFileSync = 0xE,
        EnforceSuppressFileSync = 0xF,
        UseVersion = 0x10,
        Prirority = 0x11,
        ExecuteCustomBuildCommands = 0x12,
        IgnoreApplicationSettings = 0x13,
        SolutionDirAsSourceTreeRoot = 0x14,
        SolutionDirAsDepCacheSourceTreeRoot = 0x15,
        DisableSuppressFileSorting = 0x16,
        GroupActivationStateByLevel = 0x17,
        SuppressedParsingError = 0x18,
        EnableFalseAlarmsWithHash = 0x19,
        HashOnly = 0x1A,
        DiagnosticSuppressionByMemberName = 0x1B,
        UserAnnotationsCS = 0x1C,
        CacheStateKeepMode = 0x1D,
        DependencyCachesRoot = 0x1E,
        DependencyCachesSourceRoot = 0x1F,
        SecurityRelatedIssues = 0x20,
        DisableAnalysisAfterBuild = 0x21,
        IncludeAlias = 0x22,
        ResolveRelativePaths = 0x23,
        /// <summary>
        /// AnalysisThreads holds the highest value, 0x24; the next unused number is 0x25.
        /// </summary>
        AnalysisThreads = 0x24,
    }
}
