namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// The kind of statement block that holds a node, as IsInsideSpecificBlock tells it.
/// </summary>
public enum BlockOriginType
{
    None,
    Try,
    Catch,
    Finally,
    Lock,
    Using,
    Loop
}
