using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static partial class SyntaxNodeUtils
{
    /// <summary>
    /// How two nodes are compared: each flag allows one more way for them to count as equal, or
    /// tells the comparison to look past one kind of node.
    /// </summary>
    [Flags]
    public enum NodesComparrisonOptions
    {
        None = 0,
        CompareByValueAlways = 1 << 0,
        IgnoreVolatile = 1 << 1,
        CompareStructConditionalAccessAndMemberAccess = 1 << 2,
        CompareLiteralByValue = 1 << 3,
        CompareByExpressionValue = 1 << 4,
        CompareByValueRest = 1 << 5,
        CompareEnumsByValue = 1 << 6,
        CompareConstByValue = 1 << 7,
        NoCompareObjectCreationExpressions = 1 << 8,
        IgnoreCast = 1 << 9,
        IgnoreArguments = 1 << 10,
        IgnoreCastAs = 1 << 11,
        IgnorePrefix = 1 << 12,
        IgnorePostfix = 1 << 13,
        IgnoreLogicalNot = 1 << 14,
        NoCompareInvocations = 1 << 15,
        IgnoreOverride = 1 << 16,
        CompareStructAssignment = 1 << 17,
        CompareIdentifierForVarDeclarator = 1 << 18,
        IgnoreMethodOwner = 1 << 19,
        CompareStructPrefixOperation = 1 << 20,
        CompareStructPostfixOperation = 1 << 21,
        IgnoreElementAccess = 1 << 22,
        CompareStructCast = 1 << 23,
        NoTransposeBinaryExprOperands = 1 << 24,
        IgnoreCircularShift = 1 << 25,
    }

    /// <summary>
    /// Marks that a node comparison gives to single nodes.
    /// </summary>
    [Flags]
    public enum NodeComparisonAnnotation
    {
        None = 0,
        SkipNodeInConditionalAccessComparrison = 1 << 0,
    }

    /// <summary>
    /// Which member nodes GetMemberNodes collects; with no kind set, all kinds are collected.
    /// </summary>
    [Flags]
    public enum FindMemberOptions
    {
        None = 0,
        Field = 1 << 0,
        Property = 1 << 1,
        Method = 1 << 2,
        Parameter = 1 << 3,
        Local = 1 << 4,
        AllMembers = Field | Property | Method | Parameter | Local,
        Self = 1 << 5,
        AlwaysParseArguments = 1 << 6,
        SkipMemberAccess = 1 << 7,
    }

    /// <summary>
    /// What counts as a use of a variable when the usage of a block is analysed.
    /// </summary>
    [Flags]
    public enum UsageAnalysisOptions
    {
        None = 0,
        ReadValue = 1 << 0,
        WriteValue = 1 << 1,
        ReadWriteValue = ReadValue | WriteValue,
        IncludingLastLine = 1 << 2,
        IsNullImmutableEquivalentFalse = 1 << 3,
        UsageVariableValueInfo = 1 << 4,
    }

    /// <summary>
    /// Which pieces SplitStringByStyle keeps, and which ignored symbols it glues into them.
    /// </summary>
    [Flags]
    public enum SplitStringByStyleOptions
    {
        None = 0,
        OnlyLetters = 1 << 0,
        OnlyNumbers = 1 << 1,
        OnlySpecSymbols = 1 << 2,
        OnlyWords = OnlyLetters | OnlyNumbers,
        AppendIgnoredNumbers = 1 << 3,
        AppendIgnoredLetters = 1 << 4,
        AppendIgnoredSpecSymbols = 1 << 5,
    }
}
