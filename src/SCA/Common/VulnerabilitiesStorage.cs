using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.SCA.Common
{
    /// <summary>
    /// The package vulnerabilities known to the analyser, looked up by the name and version of an
    /// assembly that a vulnerable package ships.
    /// </summary>
    public sealed class VulnerabilitiesStorage
    {
        private readonly Dictionary<string, List<AssemblyEntry>> _byAssemblyName =
            new Dictionary<string, List<AssemblyEntry>>(StringComparer.OrdinalIgnoreCase);

        internal sealed class AssemblyEntry
        {
            public Version AssemblyVersion;
            public HashSet<string> TargetFrameworks;
            public SpecificPackageVersionVulnerability Vulnerability;
        }

        internal void Add(string assemblyName, Version assemblyVersion, IEnumerable<string> targetFrameworks,
                          SpecificPackageVersionVulnerability vulnerability)
        {
            if (!_byAssemblyName.TryGetValue(assemblyName, out var entries))
                _byAssemblyName.Add(assemblyName, entries = new List<AssemblyEntry>());

            entries.Add(new AssemblyEntry
            {
                AssemblyVersion = assemblyVersion,
                TargetFrameworks = new HashSet<string>(targetFrameworks ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase),
                Vulnerability = vulnerability
            });
        }

        /// <summary>
        /// The vulnerabilities of the assembly of that name and version, for any target framework.
        /// </summary>
        public IEnumerable<SpecificPackageVersionVulnerability> GetVulnerabilitiesForAssembly(string assemblyName, Version version)
        {
            return FindEntries(assemblyName, version).Select(entry => entry.Vulnerability).ToList();
        }

        /// <summary>
        /// As above, for the assemblies built for that target framework. An entry that names no
        /// framework matches any framework unless strictTargetFramework is set.
        /// </summary>
        public IEnumerable<SpecificPackageVersionVulnerability> GetVulnerabilitiesForAssembly(string targetFramework, string assemblyName,
                                                                                               Version version, bool strictTargetFramework)
        {
            return FindEntries(assemblyName, version)
                .Where(entry => entry.TargetFrameworks.Contains(targetFramework)
                             || (!strictTargetFramework && entry.TargetFrameworks.Count == 0))
                .Select(entry => entry.Vulnerability)
                .ToList();
        }

        private IEnumerable<AssemblyEntry> FindEntries(string assemblyName, Version version)
        {
            if (assemblyName == null || version == null || !_byAssemblyName.TryGetValue(assemblyName, out var entries))
                return Enumerable.Empty<AssemblyEntry>();

            return entries.Where(entry => entry.AssemblyVersion == version);
        }
    }
}
