/*
 * Command-line entry points that report solution contents on standard output. ParseSolution loads
 * a solution for the requested configuration and platform. It prints one pipe-separated line per
 * .csproj or .vcxproj project that the selected solution configuration builds. ParseProjects
 * combines evaluated projects, the solution's SolutionItems and a list of project paths into a
 * SolutionEvaluationResult and writes it as XML. Both return GeneralException when the solution
 * cannot be opened or the configuration is not found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Exceptions;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.CommonTypes;
using LoggingSystem;
using SolutionFile = BelraVex.ObmeRix.Analyzer.SolutionFile;

namespace BelraVex.ObmeRix
{
	public static class StandaloneSolutionParser
	{
		public static AnalysisRunState ParseSolution(
			string solutionPath,
			string platform,
			string configuration
		)
		{
			var state = AnalysisRunState.Success;

			if (!EnvironmentUtils.IsTargetPathSolution(solutionPath))
				return AnalysisRunState.GeneralException;

			// To avoid case-sensitive errors
			if (EnvironmentUtils.IsWindows)
			{
				platform = platform?.ToLower();
				configuration = configuration?.ToLower();
			}

			SolutionFile solution = null;
			SolutionConfigurationInSolution solutionConfigurationInSolution;
			try
			{
				solution = SolutionFile.GetSolution(solutionPath, configuration, platform, out solutionConfigurationInSolution, out _);
				// A null configuration means the requested configuration and platform pair is not
				// in the solution, so nothing is printed.
				if (solutionConfigurationInSolution == null)
					return AnalysisRunState.GeneralException;
			}
			catch (InvalidProjectFileException e)
			{
				EVBENORLogger.LogError(AnalyzerResources.ErrorMessageErrorOpeningSolution, solutionPath, e.Message);

				return AnalysisRunState.GeneralException;
			}

            foreach (
				var project in solution.ProjectsInOrder
					.Where(project =>
					{
						var extension = Path.GetExtension(project.AbsolutePath);
						return extension != null && 
							   (extension.Equals(".csproj", StringComparison.OrdinalIgnoreCase) ||
							    extension.Equals(".vcxproj", StringComparison.OrdinalIgnoreCase));
					})
			)
			{
				// When no key matches, FirstOrDefault on KeyValuePair yields a default pair whose
				// Value is null, so the project is skipped below.
				var projectConfigurationInSolution = project.ProjectConfigurations
					.FirstOrDefault(t => t.Key == solutionConfigurationInSolution.FullName)
					.Value;

				if (projectConfigurationInSolution == null || !projectConfigurationInSolution.IncludeInBuild)
					continue;

				string platformName = projectConfigurationInSolution.PlatformName;
				string configurationName = projectConfigurationInSolution.ConfigurationName;

				if (EnvironmentUtils.IsWindows)
				{
					platformName = platformName.ToLower();
					configurationName = configurationName.ToLower();
				}

				// Each line has the form path|platform|configuration|ProjectGuid. For example, a
				// project built as Release|x64 prints ...|x64|release|... on Windows.
				Console.WriteLine($@"{project.AbsolutePath}|{platformName}|{configurationName}|{project.ProjectGuid}");
			}

			return state;
		}

		public static AnalysisRunState ParseProjects(
			IEnumerable<EvaluationProjectBox> projects,
			string solutionPath,
			string targetConfiguration,
			string targetPlatform,
			List<string> pathsToProjectsOfSolution
		)
		{
			var solutionItems = new List<string>();
			// Without a solution path, SolutionItems stays empty and serialization still goes
			// ahead.
			if (!String.IsNullOrWhiteSpace(solutionPath))
			{
				try
				{
					// соберет SolutionItems
					var solution = SolutionFile.GetSolution(
						solutionPath,
						targetConfiguration,
						targetPlatform,
						out var solutionConfigurationInSolution,
						out _
					);
					if (solutionConfigurationInSolution == null)
						return AnalysisRunState.GeneralException;

					solutionItems = solution.SolutionItems;
				}
				catch (InvalidProjectFileException e)
				{
					EVBENORLogger.LogError(AnalyzerResources.ErrorMessageErrorOpeningSolution, solutionPath, e.Message);

					return AnalysisRunState.GeneralException;
				}
			}

			var solutionEvalResult = new SolutionEvaluationResult()
			{
				ProjectResults = projects.Select(p => new ProjectEvaluationResult(p.EvalProject)).ToList(),
				SolutionItems = solutionItems,
				PathsToProjectsOfSolution = pathsToProjectsOfSolution
			};

			var serializer = new System.Xml.Serialization.XmlSerializer(typeof(SolutionEvaluationResult));
			// The XML goes straight to Console.Out, so the caller reads the result from this
			// process's standard output.
			serializer.Serialize(Console.Out, solutionEvalResult);

			return AnalysisRunState.Success;
		}
	}
}
