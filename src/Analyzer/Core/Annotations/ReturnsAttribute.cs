/*
 * Named return-value annotations, numbered sequentially rather than as bits.
 */
namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    public enum ReturnsAttribute
    {
        AlwaysTaint,
        NotApplyToChildClass,
        TransferAnnotationsFromCaller,
        NotNull,
        FilePath,
        SensitiveData
    }
}
