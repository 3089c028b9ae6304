/*
 * Supplies host memory figures as unsigned 64-bit values: physical, virtual, available and peak
 * consumption.
 */
namespace BelraVex.ObmeRix.CommonTypes;

internal interface IMemoryInfoProvider {
    ulong GetPhysicalRAM();
    ulong GetVirtualMemorySize();
    ulong GetAvailableRAM();
    ulong GetPeakRAMConsumption();
}
