/*
 * Finds the reference assemblies of a project's implicit framework references on disk. It reads
 * the targeting-pack root and the bundled package version from the evaluated MSBuild project. It
 * maps each FrameworkReference item to a '.Ref' folder under that root and picks the version
 * subfolder that matches exactly, or else by major and minor version. It then returns the DLLs in
 * the first folder under that pack's 'ref' directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;

using BuildEvaluationProject = Microsoft.Build.Evaluation.Project;
using ProjectItem = Microsoft.Build.Evaluation.ProjectItem;

namespace BelraVex.ObmeRix.Analyzer;

internal class ImplicitReferencesResolver: IReferencesResolver
{
	/// <summary>
	/// Returns an empty list rather than failing when the version is Default, the pack root is
	/// missing or no pack folder matches. Paths from several framework references are concatenated
	/// as they are, without removing duplicates.
	/// </summary>
	public System.Collections.Generic.IEnumerable<string> ResolveReferences(DotNetProjectBox pBox)
	{
		List<string> references = [];

		BuildEvaluationProject evalProject = pBox.EvalProject;
		TargetFrameworkType projectTF = pBox.TargetFramework.Type;

		string dotnetPacksRoot = GetDotnetPacksDir(evalProject);
		NETCoreSDKVersion projectSDKVersion = GetProjectSDKVersion(evalProject, projectTF);

		if (projectSDKVersion != NETCoreSDKVersion.Default && Directory.Exists(dotnetPacksRoot))
		{
			foreach (string packRefsDir in GetRefsPacksDirsByProjectType(dotnetPacksRoot, evalProject))
			{
				string targetPackDir = GetTargetPackDir(packRefsDir, projectSDKVersion);
				if (Directory.Exists(targetPackDir))
				{
						references.AddRange(GetReferencesFromTargetPack(targetPackDir));
				}
			}
		}

		return references;
	}

	protected static string GetDotnetPacksDir(BuildEvaluationProject evalProject)
	{
		return evalProject.GetPropertyValue("NetCoreTargetingPackRoot");
	}

	/// <summary>
	/// NET and NETCore read the same bundled-version property, while NETStandard reads its own.
	/// </summary>
	protected static NETCoreSDKVersion GetProjectSDKVersion(BuildEvaluationProject evalProject, TargetFrameworkType projectTF)
	{
		string prop = projectTF switch
		{
			TargetFrameworkType.NET => "BundledNETCoreAppPackageVersion",
			TargetFrameworkType.NETCore => "BundledNETCoreAppPackageVersion",
			TargetFrameworkType.NETStandard => "BundledNETStandardPackageVersion",
			_ => string.Empty,
		};

		return NETCoreSDKVersion.Create(evalProject.GetPropertyValue(prop));
	}

	protected static System.Collections.Generic.IEnumerable<string> GetRefsPacksDirsByProjectType(
		string dotnetPacksRoot,
		BuildEvaluationProject evalProject)
	{
		return evalProject.GetItems("FrameworkReference")
				  .Select(taskItem => taskItem.EvaluatedInclude)
				  // Microsoft.AspNetCore.App -> Microsoft.AspNetCore.App.Ref
				  .Select(frameworkReferenceName => frameworkReferenceName +
													".Ref")
					.Select(frameworkRefsDir => Path.Combine(dotnetPacksRoot, frameworkRefsDir))
					.Where(Directory.Exists);
	}

	protected static string GetTargetPackDir(string packRefsDir, NETCoreSDKVersion projectSDKVersion)
	{
		// The query is lazy, so the folder is listed once for the exact search and again for the
		// fallback, and folder names that give no version are dropped. Example: for version 8.0.4
		// with folders 8.0.2 and 8.0.4 the result is 8.0.4. With only 8.0.2 and 9.0.0 the fallback
		// picks 8.0.2, the first same-major.minor folder in listing order, which need not be the
		// highest.
		var dirsToVersions = Directory.EnumerateDirectories(packRefsDir)
					.Select(dir => (dir, NETCoreSDKVersion.Create(Path.GetFileName(dir))))
					.Where(tuple => tuple.Item2 != NETCoreSDKVersion.Default);

		var targetPackDir = dirsToVersions.FirstOrDefault(dirToVersion => dirToVersion.Item2 == projectSDKVersion);

		if (targetPackDir.Item1 == null && targetPackDir.Item2 == null)
			targetPackDir = dirsToVersions.FirstOrDefault(dirToVersion => dirToVersion.Item2.Major == projectSDKVersion.Major &&
															dirToVersion.Item2.Minor == projectSDKVersion.Minor);

		// When nothing matches, an empty path is returned, and the caller's Directory.Exists check
		// then skips it.
		return targetPackDir.Item1 ?? string.Empty;
	}

	protected static IEnumerable<string> GetReferencesFromTargetPack(string targetPackDir)
	{
		IEnumerable<string> refs = [];
		string refsDir = Path.Combine(targetPackDir, "ref");

		string? tfRefsDir = Directory.Exists(refsDir)
			   ? Directory.EnumerateDirectories(refsDir).FirstOrDefault()
			   : null;

		if (tfRefsDir != null)
		{
			refs = Directory.EnumerateFiles(tfRefsDir, "*.dll");
		}

		return refs;
	}
}
