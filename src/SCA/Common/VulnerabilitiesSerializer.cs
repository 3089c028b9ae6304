using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace BelraVex.ObmeRix.SCA.Common
{
    /// <summary>
    /// Reads the vulnerability store (the ScaStorage resource): UTF-8 JSON with the advisories
    /// under "Vulnerabilities" and, under "Packages", each vulnerable package version with the
    /// assemblies it ships and the keys of its advisories.
    /// </summary>
    public static class VulnerabilitiesSerializer
    {
        private sealed class StorageData
        {
            public List<GeneralVulnerability> Vulnerabilities { get; set; } = new List<GeneralVulnerability>();
            public List<PackageVersionData> Packages { get; set; } = new List<PackageVersionData>();
        }

        private sealed class PackageVersionData
        {
            public string PackageName { get; set; }
            public string PackageVersion { get; set; }
            public List<AssemblyData> Assemblies { get; set; } = new List<AssemblyData>();
            public List<string> Vulnerabilities { get; set; } = new List<string>();
        }

        private sealed class AssemblyData
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public List<string> TargetFrameworks { get; set; } = new List<string>();
        }

        /// <summary>
        /// An absent store gives an empty one; a package that names an unknown advisory key is an
        /// error of the data and throws.
        /// </summary>
        public static VulnerabilitiesStorage LoadVulnerabilities(byte[] data)
        {
            var storage = new VulnerabilitiesStorage();
            if (data == null || data.Length == 0)
                return storage;

            var parsed = JsonConvert.DeserializeObject<StorageData>(Encoding.UTF8.GetString(data)) ?? new StorageData();
            var advisories = parsed.Vulnerabilities.ToDictionary(v => v.Key, StringComparer.OrdinalIgnoreCase);

            foreach (var package in parsed.Packages)
            {
                foreach (var key in package.Vulnerabilities)
                {
                    if (!advisories.TryGetValue(key, out var advisory))
                        throw new FormatException($"Package {package.PackageName} {package.PackageVersion} names the unknown vulnerability '{key}'.");

                    var vulnerability = new SpecificPackageVersionVulnerability(package.PackageName, package.PackageVersion, advisory);
                    foreach (var assembly in package.Assemblies)
                        storage.Add(assembly.Name, Version.Parse(assembly.Version), assembly.TargetFrameworks, vulnerability);
                }
            }

            return storage;
        }
    }
}
