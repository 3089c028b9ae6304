/*
 * Declares P/Invoke bindings into the C library and libSystem for reading memory figures. Total
 * memory comes through sysctl, swap usage through sysctlbyname, page statistics through the Mach
 * host calls, and peak resident size through getrusage. Each struct mirrors a native layout field
 * by field and is filled through ref or out. Their field order and widths therefore must not
 * change. The Mach statistics calls take a host port, which is obtained from mach_host_self.
 */
using System;
using System.Runtime.InteropServices;

namespace BelraVex.ObmeRix.CommonTypes;

internal static class MacOsNativeMethods {
    private const string LibC = "libc";
    /// <summary>
    /// Absolute path to libSystem. The Mach imports omit SetLastError because they report failure
    /// through their kern_return_t result, which is compared against KERN_SUCCESS.
    /// </summary>
    private const string LibSystem = "/usr/lib/libSystem.dylib";

    internal const int CTL_HW = 6;
    internal const int HW_MEMSIZE = 24;
    internal const int HOST_VM_INFO64 = 4;
    internal const int RUSAGE_SELF = 0;

    internal const int KERN_SUCCESS = 0;

    /// <summary>
    /// Writes one 64-bit value into oldValue. oldLength must hold that size, 8, on entry and holds
    /// the number of bytes written on return. Returns 0 on success, or -1 with errno readable
    /// thanks to SetLastError.
    /// </summary>
    [DllImport(LibC, SetLastError = true)]
    internal static extern int sysctl(
        [In] int[] name,
        uint nameLength,
        ref ulong oldValue,
        ref nint oldLength,
        nint newValue,
        nint newLength);

    /// <summary>
    /// The property name is marshalled as a null-terminated ANSI string, and the result is written
    /// straight into the caller's xsw_usage.
    /// </summary>
    [DllImport(LibC, SetLastError = true)]
    internal static extern int sysctlbyname(
        [MarshalAs(UnmanagedType.LPStr)]
        string property,
        ref xsw_usage swapUsage,
        ref nint oldLength,
        nint newValue,
        nint newLength);

    [DllImport(LibSystem)]
    internal static extern nint mach_host_self();

    /// <summary>
    /// count is in/out and measured in 32-bit words of vm_statistics64. The flavor, such as
    /// HOST_VM_INFO64, selects which statistics are written.
    /// </summary>
    [DllImport(LibSystem)]
    internal static extern int host_statistics64(
        nint host,
        int flavor,
        ref vm_statistics64 statistics,
        ref uint count);

    /// <summary>
    /// The counts in vm_statistics64 are in pages. Multiplying a count by this size gives bytes,
    /// for example 100000 free pages × 16384 = 1,638,400,000 bytes.
    /// </summary>
    [DllImport(LibSystem)]
    internal static extern int host_page_size(
        nint host,
        out ulong pageSize);

    [DllImport(LibC, SetLastError = true)]
    internal static extern int getrusage(int who, out rusage usage);

    /// <summary>
    /// On this platform ru_maxrss is reported in bytes, whereas on Linux it is reported in
    /// kilobytes.
    /// </summary>
    internal struct rusage {
        internal timeval ru_utime;
        internal timeval ru_stime;
        internal ulong ru_maxrss;
        internal ulong ru_ixrss;
        internal ulong ru_idrss;
        internal ulong ru_isrss;
        internal ulong ru_minflt;
        internal ulong ru_majflt;
        internal ulong ru_nswap;
        internal ulong ru_inblock;
        internal ulong ru_oublock;
        internal ulong ru_msgsnd;
        internal ulong ru_msgrcv;
        internal ulong ru_nsignals;
        internal ulong ru_nvcsw;
        internal ulong ru_nivcsw;
    }

    internal struct timeval {
        internal nint tv_sec;
        internal nint tv_usec;
    }

    internal struct vm_statistics64 {
        internal uint free_count;
        internal uint active_count;
        internal uint inactive_count;
        internal uint wire_count;
        internal ulong zero_fill_count;
        internal ulong reactivations;
        internal ulong pageins;
        internal ulong pageouts;
        internal ulong faults;
        internal ulong cow_faults;
        internal ulong lookups;
        internal ulong hits;
        internal ulong purges;
        internal uint purgeable_count;
        internal uint speculative_count;
        internal ulong decompressions;
        internal ulong compressions;
        internal ulong swapins;
        internal ulong swapouts;
        internal uint compressor_page_count;
        internal uint throttled_count;
        internal uint external_page_count;
        internal uint internal_page_count;
        internal ulong total_uncompressed_pages_in_compressor;
    }

    internal struct xsw_usage {
        internal ulong xsu_total;
        internal ulong xsu_avail;
        internal ulong xsu_used;
        internal uint xsu_pagesize;
        internal byte xsu_encrypted;
    }
}
