using System;
using System.Runtime.InteropServices;

namespace BelraVex.ObmeRix.CommonTypes;

/// <summary>
/// P/Invoke bindings to libc for memory queries on Linux.
/// </summary>
internal static class LinuxNativeMethods {
    private const string LibC = "libc";

    /// <summary>
    /// sysconf selector values; they must match the Linux libc constants or sysconf returns a
    /// different figure.
    /// </summary>
    internal const int _SC_PHYS_PAGES = 85;
    /// <summary>
    /// Physical memory in bytes is sysconf(_SC_PHYS_PAGES) times sysconf(_SC_PAGESIZE), e.g.
    /// 2,000,000 pages of 4096 bytes is about 8 GB.
    /// </summary>
    internal const int _SC_PAGESIZE = 30;
    /// <summary>
    /// Asks getrusage for figures of the calling process only.
    /// </summary>
    internal const int RUSAGE_SELF = 0;

    [DllImport(LibC, SetLastError = true)]
    internal static extern long sysconf(int name);

    [DllImport(LibC, SetLastError = true)]
    internal static extern int sysinfo(out sysinfoData information);

    [DllImport(LibC, SetLastError = true)]
    internal static extern int getrusage(int who, out rusage usage);

    /// <summary>
    /// Mirrors the C struct rusage; field order and nint width must match the native layout because
    /// it is filled by the kernel call.
    /// </summary>
    internal struct rusage {
        internal timeval ru_utime;
        internal timeval ru_stime;
        /// <summary>
        /// Peak resident set size; on Linux the kernel reports it in kilobytes, not bytes.
        /// </summary>
        internal nint ru_maxrss;
        internal nint ru_ixrss;
        internal nint ru_idrss;
        internal nint ru_isrss;
        internal nint ru_minflt;
        internal nint ru_majflt;
        internal nint ru_nswap;
        internal nint ru_inblock;
        internal nint ru_oublock;
        internal nint ru_msgsnd;
        internal nint ru_msgrcv;
        internal nint ru_nsignals;
        internal nint ru_nvcsw;
        internal nint ru_nivcsw;
    }

    /// <summary>
    /// Mirrors the C struct sysinfo; adding, removing or reordering fields shifts every later
    /// field.
    /// </summary>
    internal struct sysinfoData {
        internal nint uptime;            /* Seconds since boot */
        internal ulong loads1;            /* 1, 5, and 15 minute load averages */
        internal ulong loads2;
        internal ulong loads3;
        internal ulong totalram;          /* Total usable main memory size */
        internal ulong freeram;           /* Available memory size */
        internal ulong sharedram;         /* Amount of shared memory */
        internal ulong bufferram;         /* Memory used by buffers */
        internal ulong totalswap;         /* Total swap space size */
        internal ulong freeswap;          /* Swap space still available */
        internal ushort procs;            /* Number of current processes */
        /// <summary>
        /// Pads procs out so totalhigh lands at its native offset.
        /// </summary>
        internal ushort padding1;
        internal ulong totalhigh;         /* Total high memory size */
        internal ulong freehigh;          /* Available high memory size */
        /// <summary>
        /// Every ram and swap field is in units of this many bytes, so totalram of 2,000,000 with
        /// mem_unit 4096 means about 8 GB.
        /// </summary>
        internal uint mem_unit;          /* Memory unit size in bytes */
        /// <summary>
        /// Fills the struct to the native size so the kernel write stays inside the managed buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        internal byte[] padding2;
    }

    /// <summary>
    /// Mirrors C struct timeval; both fields are native-word sized.
    /// </summary>
    internal struct timeval {
        internal nint tv_sec;
        internal nint tv_usec;
    }
}
