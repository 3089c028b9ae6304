/*
 * Exposes a read-only unsigned weight, so an implementer can never report a negative value.
 */
namespace BelraVex.ObmeRix.CommonTypes;

public interface IWeighted {
    uint Weight { get; }
}
