/*
 * Picks, from the frameworks a referenced project targets, the one that best fits a preferred
 * framework. ResolveTargetFramework filters the candidates by OS compatibility and .NET Standard
 * level, then groups them by type. It prefers same-type versions no newer than the preference. If
 * there are none, GetPrioritizedTFType chooses another type from a fixed priority list. Within the
 * chosen type, the newest version wins.
 */
using System.Collections.Generic;
using System.Linq;


namespace BelraVex.ObmeRix.Analyzer
{
    internal
    static class TargetFrameworkResolver
    {
        private static readonly TargetFrameworkType[]
        _prioritizedTFTypeCandidatesDefault =
        {
            TargetFrameworkType.NETStandard,
            TargetFrameworkType.NETCore,
            TargetFrameworkType.NETFramework,
            TargetFrameworkType.NET,
            TargetFrameworkType.Unknown
        };

        private static readonly TargetFrameworkType[]
        _prioritizedTFTypeCandidatesNetCore =
        {
            TargetFrameworkType.NETCore,
            TargetFrameworkType.NETStandard,
            TargetFrameworkType.NETFramework,
            TargetFrameworkType.NET,
            TargetFrameworkType.Unknown
        };

        private static readonly TargetFrameworkType[]
        _prioritizedTFTypeCandidatesNetFramework =
        {
            TargetFrameworkType.NETStandard,
            TargetFrameworkType.NETFramework,
            TargetFrameworkType.Unknown
        };

        /// <summary>
        /// The preference's own type is skipped, because the callers reach this only when that type
        /// gave no usable candidate. For example, preferring net48 with netstandard2.0 and net6.0
        /// available picks NETStandard. NET is never chosen for a .NET Framework preference.
        /// </summary>
        private static
        TargetFrameworkType GetPrioritizedTFType(ILookup<TargetFrameworkType, TargetFrameworkInfo> tfInfoLookup,
                                                 TargetFrameworkInfo preferredTF)
        {
            TargetFrameworkType[] candidates = null;

            if(preferredTF != null)
            {
                if(preferredTF.Type == TargetFrameworkType.NETCore ||
                   preferredTF.Type == TargetFrameworkType.NET)
                {
                    candidates = _prioritizedTFTypeCandidatesNetCore;
                }
                else if(preferredTF.Type == TargetFrameworkType.NETFramework)
                {
                    candidates = _prioritizedTFTypeCandidatesNetFramework;
                }
            }

            // assuming that it's impossible to determine the
            // TargetFramework of the main calling project.
            // We're taking the first-happened TargetFramework.
            if(candidates == null)
                candidates = _prioritizedTFTypeCandidatesDefault;

            return
                candidates.FirstOrDefault(tfType =>  {
                    return tfType != preferredTF?.Type && tfInfoLookup.Contains(tfType);
                }
            );
        }

        internal static
        TargetFrameworkInfo ResolveTargetFramework(IEnumerable<TargetFrameworkInfo> tfsInfos,
                                                   TargetFrameworkInfo preferredTargetFramework = null)
        {
            // An empty input throws here. A single candidate is returned as it is, with no
            // compatibility check.
            var firstInvolvedTF = tfsInfos.First();

            if(tfsInfos.Count() == 1)
                return firstInvolvedTF;

            // A preference equal to TargetFrameworkInfo.Default carries no usable information and
            // is treated as no preference.
            if(TargetFrameworkInfo.Default.Equals(preferredTargetFramework))
                preferredTargetFramework = null;

            if(preferredTargetFramework != null)
            {
                tfsInfos =  tfsInfos.Where(tfInfo =>
                                AreTFOperatingSystemsCompatible(preferredTargetFramework, tfInfo)
                            );

                // For a .NET Framework preference, .NET Standard 2.1 and later are dropped:
                // netstandard2.0 stays and netstandard2.1 goes.
                if (preferredTargetFramework.Type == TargetFrameworkType.NETFramework)
                {
                    // filter .NET Standard 2.1+ if the terget .NET version is Framework
                    tfsInfos = tfsInfos.Where(x =>
                        x.Type != TargetFrameworkType.NETStandard ||
                        x.Version.Major < 2 || (x.Version.Major == 2 && x.Version.Minor < 1)
                    );
                }
            }

            var tfLookup = tfsInfos.ToLookup(tfsInfo => tfsInfo.Type);

            IEnumerable<TargetFrameworkInfo> viableTFsInfos;

            if( preferredTargetFramework != null && tfLookup.Contains(preferredTargetFramework.Type) )
            {
                // Same-type candidates no newer than the preference stay: preferring net6.0 with
                // net5.0 and net7.0 available keeps only net5.0.
                viableTFsInfos = tfLookup[preferredTargetFramework.Type]
                    .Where(tf => tf.Version <= preferredTargetFramework.Version);

                if(!viableTFsInfos.Any())
                {
                    var workingTFType = GetPrioritizedTFType(tfLookup, preferredTargetFramework);
                    // If the priority search gives Unknown, the first candidate of the original,
                    // unfiltered input is returned.
                    if(workingTFType == TargetFrameworkType.Unknown)
                        return firstInvolvedTF;

                    viableTFsInfos = tfLookup[workingTFType];
                }
            }
            else
            {
                var workingTFType = GetPrioritizedTFType(tfLookup, preferredTargetFramework);
                if(workingTFType == TargetFrameworkType.Unknown)
                    return firstInvolvedTF;

                viableTFsInfos = tfLookup[workingTFType];
            }

            if(preferredTargetFramework != null)
            {
                // Contains uses TargetFrameworkInfo equality, so a candidate with the same type,
                // version and OS as the preference yields the preference instance itself.
                if(viableTFsInfos.Contains(preferredTargetFramework))
                    return preferredTargetFramework;

                var involvedTF = viableTFsInfos.OrderByDescending(tf => tf.Version);

                // With an OS-specific preference, ties on version go to candidates that have an
                // OS, and then to the higher OS version; null OS versions sort last.
                if(preferredTargetFramework.OperatingSystem != null)
                {
                    involvedTF =
                        involvedTF.ThenByDescending(tf => tf.OperatingSystem != null)
                                  .ThenByDescending(tf => tf.OperatingSystem?.Version);
                }

                return involvedTF.First();
            }
            else
            {
                return viableTFsInfos.OrderByDescending(tfInfo =>tfInfo.Version).First();
            }
        }

        /// <summary>
        /// A referenced framework without an OS always fits. Otherwise the main framework needs the
        /// same identifier, compared case-sensitively, and an OS version at least as high, unless
        /// the referenced one has no version. For example, main net6.0-ios15.0 accepts
        /// net6.0-ios14, whose version parses to 14.0.
        /// </summary>
        private
        static bool AreTFOperatingSystemsCompatible(TargetFrameworkInfo mainTF, TargetFrameworkInfo referencedTF)
        {
            var referencedOS = referencedTF.OperatingSystem;
            var currentOS = mainTF.OperatingSystem;

            if(referencedOS == null)
                return true;
            if(currentOS == null)
                return false;
            if(referencedOS.Identifier != currentOS.Identifier)
                return false;
            if(referencedOS.Version == null)
                return true;
            if(currentOS.Version == null)
                return false;

            return currentOS.Version >= referencedOS.Version;
        }
    }
}
