/*
 * Helpers for the analyzer front end. They build MSBuild global properties from target settings
 * and user NAME=VALUE pairs, and filter project-to-file maps. They also format license and
 * thread-count messages, detect .uproject-based solutions and projects, inspect the TMP variable,
 * and list SolutionItems paths from .sln or .slnx files. The methods share no state, and the
 * detection methods read the file system on each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;

namespace BelraVex.ObmeRix
{
	static class Utils
	{
		#region Параметры сборки глобальные (прокидываемые пользователем)

		/// <summary>
		/// Blank arguments are left out rather than stored as empty properties. User properties are
		/// applied last, so they override the defaults. Example: targetConfiguration "Debug" with
		/// ["configuration=Release", "Defs=A=B", "Bad"] gives Configuration=Release with the key
		/// spelling kept and Defs="A=B", while "Bad" is ignored.
		/// </summary>
		public static Dictionary<string, string> GetGlobalProperties(
			string targetConfiguration = "",
			string targetPlatform = "",
			string solutionDirectory = "",
			string solutionName = "",
			string solutionPath = "",
			List<string> msBuildProperties = null
		)
		{
			var globalProperties = new Dictionary<string, string>();

			if (!String.IsNullOrWhiteSpace(targetConfiguration))
				globalProperties.Add("Configuration", targetConfiguration);

			if (!String.IsNullOrWhiteSpace(targetPlatform))
				globalProperties.Add("Platform", targetPlatform);

			if (!String.IsNullOrWhiteSpace(solutionDirectory))
				globalProperties.Add("SolutionDir", solutionDirectory);

			if (!String.IsNullOrWhiteSpace(solutionName))
				globalProperties.Add("SolutionName", solutionName);

			if (!String.IsNullOrWhiteSpace(solutionPath))
				globalProperties.Add("SolutionPath", solutionPath);

			globalProperties.Add(
				"AlwaysCompileMarkupFilesInSeparateDomain",
				Boolean.FalseString
			); // https://github.com/Microsoft/msbuild/issues/1488

			if (msBuildProperties != null)
			{
				foreach (var property in msBuildProperties)
				{
					string propertyName;

					// The split happens at the first '=' only, so values may contain '='. The name
					// is trimmed but the value is kept exactly as given.
					var propertyInfo = property.Split(new[] { '=' }, 2);
					if (propertyInfo.Length == 2)
					{
						propertyName = propertyInfo[0].Trim();
						// A case-insensitive match updates the existing entry instead of adding a
						// key that differs only in case. A name repeated in the user list ends
						// with its last value.
						var duplicatedPropertyKey = globalProperties.Keys.FirstOrDefault(
							p => p.Equals(propertyName, StringComparison.OrdinalIgnoreCase)
						);
						if (!String.IsNullOrWhiteSpace(duplicatedPropertyKey))
						{
							globalProperties[duplicatedPropertyKey] = propertyInfo[1];
						}
						else
						{
							globalProperties.Add(propertyName, propertyInfo[1]);
						}
					}
				}
			}

			return globalProperties;
		}

		internal static IDictionary<string, IEnumerable<string>>
			FilterProjectsToFilesMap(
				this IDictionary<string, IEnumerable<string>> projectsToFilesMap,
				string extension = ""
			)
		{
			// An empty extension matches every key, so only null keys and paths with no file on
			// disk are dropped. Keys that collide under the OS-dependent comparer make
			// ToDictionary throw.
			return projectsToFilesMap
				.Where(
					pair =>
						pair.Key != null
						&& pair.Key.EndsWith(extension)
						&& File.Exists(pair.Key)
				)
				.ToDictionary(pair => pair.Key,
							  pair => pair.Value,
							  EnvironmentUtils.OSDependentPathComparer);
		}
		#endregion

		internal static string GetObmeRixNotSuppportAnalysisUEProjectsCmdMessage()
		{
			string obmerixNotSuppportAnalysisUEProjects = Resources.ObmeRixPluginNotSuppportAnalysisUEProjects;
			int sentenceEndIndex = obmerixNotSuppportAnalysisUEProjects.Length - 1;

			// A trailing period is dropped so the URL can follow a colon: "Not supported." becomes
			// "Not supported: " followed by the documentation URL.
			return (obmerixNotSuppportAnalysisUEProjects[sentenceEndIndex] == '.'
					? obmerixNotSuppportAnalysisUEProjects.Substring(0, sentenceEndIndex)
					: obmerixNotSuppportAnalysisUEProjects) +
					": " +
					Resources.ObmeRixAnalysisUEProjectsDocumentationUrl;
		}

		public static int AdjustMaxThreadCountForLicenseType(
			int threadCount,
			LicenseInfoExtensions.LicenseTypes licenseType,
			out string maxThreadsNonEnterpriseMessage
		)
		{
			// Enterprise licenses keep any count, and other licenses are clamped to the effective
			// maximum. With a limit of 8, a request for 32 returns 8 and a filled message, while a
			// request for 4 returns 4 and an empty message.
			if (licenseType != LicenseInfoExtensions.LicenseTypes.EnterpriseLicense
				&& threadCount > LicenseInfo.EffectiveMaxNonEnterpriseThreadsCount)
			{
				var effectiveMaxNonEnterpriseThreadsCount = LicenseInfo.EffectiveMaxNonEnterpriseThreadsCount;
				maxThreadsNonEnterpriseMessage =
					string.Format(Resources.MaxThreadsNonEnterprise,
								  effectiveMaxNonEnterpriseThreadsCount,
								  16);

				threadCount = (int)effectiveMaxNonEnterpriseThreadsCount;
			}
			else
				maxThreadsNonEnterpriseMessage = string.Empty;

			return threadCount;
		}

		public static bool TryGetMessageThreadCountMoreThanRecomended(int threadCount, out string message)
		{
			// Nothing is clamped here; the caller only receives a formatted warning when the count
			// exceeds the recommended value.
			if (threadCount > EnvironmentUtilsSpecific.RecommendedThreadCount)
			{
				message = string.Format(Resources.RecommendThreadCount, EnvironmentUtilsSpecific.RecommendedThreadCount);
				return true;
			}

			message = string.Empty;
			return false;
		}

		internal static bool IsUnrealEngineProjectOrSolution(string targetPath)
		{
			return IsUnrealEngineSolution(targetPath) || IsUnrealEngineProject(targetPath);
		}

		internal static bool IsUnrealEngineSolution(string targetPath)
		{
			if (string.IsNullOrWhiteSpace(targetPath))
				return false;

			if (!EnvironmentUtils.IsTargetPathSolution(targetPath))
				return false;

			// The first check looks for a .uproject file beside the solution with the same base
			// name, compared case-insensitively, such as Game.sln next to Game.uproject.
			var uSolutionName = Path.GetFileNameWithoutExtension(targetPath);
			var solutionDirectory = Path.GetDirectoryName(targetPath);

			var files = Directory.EnumerateFiles(solutionDirectory);
			foreach (var file in files)
			{
				var extension = Path.GetExtension(file);
				var fileName = Path.GetFileNameWithoutExtension(file);

				if (string.Equals(extension, ".uproject", StringComparison.OrdinalIgnoreCase)
					&& string.Equals(fileName, uSolutionName, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			// As a fallback, only the first TP_* subdirectory returned by the enumeration is
			// checked for a top-level .uproject file.
			var templatesDirectory = Path.Combine(solutionDirectory, "Templates");
			if (!Directory.Exists(templatesDirectory))
				return false;

			string matchingTemplateDirectory = Directory.EnumerateDirectories(templatesDirectory, "TP_*", SearchOption.TopDirectoryOnly)
				.FirstOrDefault();

			if (matchingTemplateDirectory != null)
			{
				foreach (var file in Directory.EnumerateFiles(matchingTemplateDirectory, "*.uproject", SearchOption.TopDirectoryOnly))
					return true;
			}

			return false;
		}

		internal static bool IsUnrealEngineProject(string targetPath)
		{
			// The extension comparison is ordinal and case-sensitive, so only a lowercase .vcxproj
			// reaches the XML check.
			return Path.GetExtension(targetPath).Equals(".vcxproj")
				&& HasUnrealEngineMark(
					targetPath,
					"NMakeBuildCommandLine",
					"NMakeReBuildCommandLine",
					"NMakeCleanCommandLine"
				);
		}

		/// <summary>
		/// Returns true when any element with one of the given names has exactly one child, and
		/// that child is a text node containing .uproject in any letter case.
		/// </summary>
		internal static bool HasUnrealEngineMark(string projectPath, params string[] xmlNodeNames)
		{
			if (xmlNodeNames.Length == 0)
				return false;

			if (!File.Exists(projectPath))
				return false;

			var doc = new XmlDocument();
			doc.Load(projectPath);

			foreach (string nodeName in xmlNodeNames)
			{
				var elementsByTagName = doc.GetElementsByTagName(nodeName);
				for (int i = 0; i < elementsByTagName.Count; i++)
				{
					var node = elementsByTagName.Item(i);
					if (node.NodeType == XmlNodeType.Element)
					{
						var childNodes = node.ChildNodes;
						if (childNodes.Count == 1)
						{
							var child = childNodes.Item(0);
							if (child.NodeType == XmlNodeType.Text && child.InnerText.ToLower().Contains(".uproject"))
								return true;
						}
					}
				}
			}

			return false;
		}

		public static bool HasIncrediBuildEnvironment(Dictionary<string, string> environment)
		{
			if (!TryGetEnvironmentVariableTMPData(environment, out string envValue))
				return false;

			// Each TMP entry and every ancestor of it are tested. A directory whose name starts
			// with "ib" and does not exist counts as a match, so C:\ib_tmp\x with C:\ib_tmp absent
			// returns true.
			foreach (var directory in envValue.Split(Path.PathSeparator))
			{
				var normilizedPath = PathUtils.NormalizePath(directory);
				// Entries that NormalizePath maps to null are skipped before any DirectoryInfo is
				// built.
				if (normilizedPath == null)
					continue;

				var directoryInfo = new DirectoryInfo(normilizedPath);
				do
				{
					if (directoryInfo.Name.StartsWith("ib") && !Directory.Exists(directoryInfo.FullName))
						return true;

					directoryInfo = directoryInfo.Parent;
				} while (directoryInfo != null);
			}

			return false;
		}

		private static bool TryGetEnvironmentVariableTMPData(Dictionary<string, string> environment, out string envValue)
		{
			var value = string.Empty;
			// A null environment makes the comparison false, so a missing dictionary and a missing
			// TMP key both return false.
			if (environment?.TryGetValue("TMP", out value) == true)
			{
				envValue = value;
				return true;
			}

			envValue = null;
			return false;
		}

		enum TypeLine
		{
			None,
			Project,
			ProjectSection,
			Global,
			GlobalSection
		}
		public static List<string> GetSolutionDirectories(string solutionPath)
		{
			List<string> lines = new List<string>();
			if (string.IsNullOrWhiteSpace(solutionPath) || !File.Exists(solutionPath))
			{
				return lines;
			}
			var type = TypeLine.None;
			// Returned paths are the solution directory plus a separator plus the raw text, with
			// no normalization.
			var p = Path.GetDirectoryName(solutionPath) + Path.DirectorySeparatorChar;
			var extension = Path.GetExtension(solutionPath);
			if (extension == ".sln")
			{
				foreach (var line in File.ReadLines(solutionPath))
					switch (type)
					{
						case TypeLine.None:
							if (line.TrimStart().StartsWith("Project("))
								type = TypeLine.Project;
							break;
						case TypeLine.Project:
							if (line.TrimStart().StartsWith("EndProject"))
								type = TypeLine.None;
							else if (line.TrimStart().StartsWith("ProjectSection(SolutionItems)"))
								type = TypeLine.ProjectSection;
							break;
						case TypeLine.ProjectSection:
							if (line.TrimStart().StartsWith("EndProjectSection"))
								type = TypeLine.Project;
							else
								lines.Add(p + line.Substring(line.IndexOf(" = ") + 3));
							break;
						case TypeLine.Global:
							break;
						case TypeLine.GlobalSection:
							break;
						default:
							break;
					}
			}
			else if (extension == ".slnx")
			{
				var fileInfo = new FileInfo(solutionPath);
				// An empty .slnx yields an empty list, because XDocument.Load cannot parse a
				// zero-length file.
				if (fileInfo.Length == 0)
					return lines;

				XDocument doc = XDocument.Load(solutionPath);
				// The XPath selects the Path attribute of each File directly under a Folder that
				// is a child of the Solution root.
				var pathAttrEnum = doc.XPathEvaluate("/Solution/Folder/File/@Path");
				foreach (var pathAttr in (System.Collections.IEnumerable)pathAttrEnum)
					lines.Add(p + ((XAttribute)pathAttr).Value);
			}
			return lines;
		}
	}
}
