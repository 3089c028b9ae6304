/*
 * Exposes a read-only flag that tells whether the implementing object is currently blocked.
 */
namespace BelraVex.ObmeRix.CommonTypes;

public interface IBlockable {
    bool IsBlocked { get; }
}
