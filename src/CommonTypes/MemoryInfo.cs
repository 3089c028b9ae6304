/*
 * Reads memory figures of the machine and of this process through one provider picked for the
 * operating system. Every public getter runs its provider call inside Safe, which turns a missing
 * native library or entry point, or the InvalidOperationException a provider throws after a failed
 * system call, into 0. Linux uses sysconf, sysinfo and getrusage, and macOS uses sysctl, the Mach
 * host calls and getrusage. Any other system, Windows included, gets what the runtime and the
 * garbage collector report.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BelraVex.ObmeRix.CommonTypes;

/// <summary>
/// Memory figures of the machine and of this process, in bytes. Total RAM is the physical memory
/// plus the swap (virtual memory) size. A figure the system does not give is 0.
/// </summary>
public static class MemoryInfo
{
    /// <summary>
    /// Picked once, when the class is first used; Linux is tested before macOS, and every other
    /// system gets the runtime provider.
    /// </summary>
    private static readonly IMemoryInfoProvider _provider =
        EnvironmentUtils.IsLinux ? new LinuxMemoryInfoProvider()
        : EnvironmentUtils.IsOSX ? new MacOsMemoryInfoProvider()
        : new RuntimeMemoryInfoProvider();

    /// <summary>
    /// Both figures run inside one Safe call, so if either throws a caught exception the whole
    /// total is 0; 16 GiB of RAM and 2 GiB of swap give 18 GiB.
    /// </summary>
    public static ulong GetTotalRAM() => Safe(() => _provider.GetPhysicalRAM() + _provider.GetVirtualMemorySize());
    public static ulong GetPhysicalRAM() => Safe(_provider.GetPhysicalRAM);
    public static ulong GetAvailableRAM() => Safe(_provider.GetAvailableRAM);
    public static ulong GetPeakRAMConsumption() => Safe(_provider.GetPeakRAMConsumption);

    /// <summary>
    /// Only these three exception types become 0; any other exception reaches the caller.
    /// </summary>
    private static ulong Safe(Func<ulong> figure)
    {
        try
        {
            return figure();
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            return 0;
        }
    }

    private sealed class LinuxMemoryInfoProvider : IMemoryInfoProvider
    {
        private static LinuxNativeMethods.sysinfoData SysInfo()
        {
            // sysinfo returns 0 on success; anything else becomes the exception that Safe turns
            // into 0.
            if (LinuxNativeMethods.sysinfo(out var information) != 0)
                throw new InvalidOperationException("sysinfo failed");
            return information;
        }

        /// <summary>
        /// Page count times page size, e.g. 4,194,304 pages of 4096 bytes give 16 GiB.
        /// </summary>
        public ulong GetPhysicalRAM() =>
            (ulong)LinuxNativeMethods.sysconf(LinuxNativeMethods._SC_PHYS_PAGES) * (ulong)LinuxNativeMethods.sysconf(LinuxNativeMethods._SC_PAGESIZE);

        public ulong GetVirtualMemorySize()
        {
            var information = SysInfo();
            // sysinfo counts memory in blocks of mem_unit bytes, so each field is scaled by it.
            return information.totalswap * information.mem_unit;
        }

        public ulong GetAvailableRAM()
        {
            var information = SysInfo();
            return information.freeram * information.mem_unit;
        }

        public ulong GetPeakRAMConsumption()
        {
            if (LinuxNativeMethods.getrusage(LinuxNativeMethods.RUSAGE_SELF, out var usage) != 0)
                throw new InvalidOperationException("getrusage failed");
            // Linux reports ru_maxrss in kilobytes, so 51,200 becomes 52,428,800 bytes.
            return (ulong)usage.ru_maxrss * 1024;
        }
    }

    private sealed class MacOsMemoryInfoProvider : IMemoryInfoProvider
    {
        public ulong GetPhysicalRAM()
        {
            ulong memSize = 0;
            // length goes in and out as the size of the buffer for the 64-bit hw.memsize value;
            // the 2 is the number of entries in the name array.
            nint length = sizeof(ulong);
            if (MacOsNativeMethods.sysctl(new[] { MacOsNativeMethods.CTL_HW, MacOsNativeMethods.HW_MEMSIZE }, 2, ref memSize, ref length, 0, 0) != 0)
                throw new InvalidOperationException("sysctl failed");
            return memSize;
        }

        public ulong GetVirtualMemorySize()
        {
            var swapUsage = new MacOsNativeMethods.xsw_usage();
            nint length = Marshal.SizeOf<MacOsNativeMethods.xsw_usage>();
            if (MacOsNativeMethods.sysctlbyname("vm.swapusage", ref swapUsage, ref length, 0, 0) != 0)
                throw new InvalidOperationException("sysctlbyname failed");
            return swapUsage.xsu_total;
        }

        public ulong GetAvailableRAM()
        {
            var host = MacOsNativeMethods.mach_host_self();
            var statistics = new MacOsNativeMethods.vm_statistics64();
            // host_statistics64 takes the size of the structure counted in 32-bit integers, not in
            // bytes.
            var count = (uint)(Marshal.SizeOf<MacOsNativeMethods.vm_statistics64>() / sizeof(int));
            if (MacOsNativeMethods.host_statistics64(host, MacOsNativeMethods.HOST_VM_INFO64, ref statistics, ref count) != MacOsNativeMethods.KERN_SUCCESS
                || MacOsNativeMethods.host_page_size(host, out var pageSize) != MacOsNativeMethods.KERN_SUCCESS)
                throw new InvalidOperationException("host_statistics64 failed");
            // Free pages times the host page size, e.g. 100,000 pages of 16,384 bytes give
            // 1,638,400,000 bytes.
            return statistics.free_count * pageSize;
        }

        public ulong GetPeakRAMConsumption()
        {
            if (MacOsNativeMethods.getrusage(MacOsNativeMethods.RUSAGE_SELF, out var usage) != 0)
                throw new InvalidOperationException("getrusage failed");
            // macOS reports ru_maxrss in bytes, so no scaling is needed here.
            return usage.ru_maxrss;
        }
    }

    /// <summary>
    /// Other systems: the figures the runtime knows.
    /// </summary>
    private sealed class RuntimeMemoryInfoProvider : IMemoryInfoProvider
    {
        public ulong GetPhysicalRAM() => (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        public ulong GetVirtualMemorySize() => 0;
        public ulong GetAvailableRAM()
        {
            var info = GC.GetGCMemoryInfo();
            // Math.Max keeps a negative difference from wrapping around in the cast to ulong.
            return (ulong)Math.Max(0, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
        }
        public ulong GetPeakRAMConsumption() => (ulong)Process.GetCurrentProcess().PeakWorkingSet64;
    }
}
