/*
 * Builds an AnalysisConfiguration from an MSBuild project: configuration and platform come from
 * evaluated properties, the target OS from TargetPlatformIdentifier in normalized form, and the
 * host from the running machine through PlatformHost.
 */
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using static BelraVex.ObmeRix.CommonTypes.EnvironmentUtils;

namespace BelraVex.ObmeRix {
	public class PlatformInfo {
		public static AnalysisConfiguration GetAnalysisConfigurationFromProject(Project? project)
		{
			// Property names are matched case-sensitively; a null project or a missing property
			// yields an empty string.
			string? configuration = project?.AllEvaluatedProperties
				.FirstOrDefault(p => p.Name.Equals("Configuration"))?.EvaluatedValue ?? string.Empty;
			
			if (configuration == null)
			{	
				configuration = string.Empty;
			}
			string? platform = project?.AllEvaluatedProperties
				.FirstOrDefault(p => p.Name.Equals("Platform"))?.EvaluatedValue ?? string.Empty;
			
			if (platform == null)
			{	
				platform = string.Empty;
			}
			
			// With a null project targetOS stays null, and blank values pass through without
			// normalization.
			string? targetOS = project?.GetPropertyValue("TargetPlatformIdentifier");

			if (!string.IsNullOrWhiteSpace(targetOS))
			{
				targetOS = NormalizeOSIdentifier(targetOS);
			}
			var platformHost = new PlatformHost();
            var platformTarget = new PlatformTarget
            {
                OS = targetOS,
                Arch = platform
            };

            // Abi is never assigned, so the target receives null for it.
            return new AnalysisConfiguration(
                new Host(platformHost.OS, platformHost.Arch),
                new Target(platformTarget.OS, platformTarget.Arch, platformTarget.Abi),
                configuration);
		}

		private static string NormalizeOSIdentifier(string id)
		{
			// Trims and lowercases first, so " OSX " becomes "macOS"; any unlisted id, such as
			// "android", becomes "Unknown".
			return id.Trim().ToLowerInvariant() switch
			{
				"windows" => "Windows",
				"linux"   => "Linux",
				"macos"   => "macOS",
				"osx"   => "macOS",
				_         => "Unknown"
			};
		}
	}


	public class PlatformHost {
		public string OS { get; }
		public string Arch { get; }
	/// <summary>
	/// Arch is assigned from the operating system architecture in this constructor.
	/// </summary>
	public PlatformHost() {
			// Checks Windows, then Linux, then OSX; any other system reports "Unknown".
			OS = IsWindows 
				? "Windows" 
				: IsLinux 
					? "Linux" 
					: IsOSX ? "macOS" : "Unknown";
			// The enum name is used as text, e.g. X64 or Arm64.
			Arch = RuntimeInformation.OSArchitecture.ToString();
		} 
	}

	public class PlatformTarget {
		public string OS { get; set; }
		public string Arch { get; set; }
		public string Abi { get; set;}
	}
}
