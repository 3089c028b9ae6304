/*
 * Defines the shared base for a unit that analyzes one source document of a project against its
 * Roslyn compilation. The constructor copies project and document details from the project box and
 * registers the unit as pending in the shared caches container. Initialize reads the file and
 * creates the results object. ReleaseRoslynResources removes the pending registration and drops
 * the Roslyn references. The pending count only balances if each constructed unit reaches
 * ReleaseRoslynResources.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis;
namespace BelraVex.ObmeRix.Analyzer.Core
{
	/// <summary>
	/// Блок анализа
	/// </summary>
	internal abstract class BaseAnalysisUnit : IAnalysisTask
	{
		protected bool _executed = false;

		public Project? ParentProject { get; private set; }

		public IDictionary<string, string> Properties { get; }

		#region Fields

		protected RulesContainer RulesContainer { get; }

		protected Compilation ProjectCompilation { get; private set; }

		public AnalysisResults AnalysisResults { get; protected set; }

		public bool Successed { get; protected set; }
		public bool ErrorsFound { get; set; }

		protected SemanticModelCachesContainer CachesContainer { get; private set; }

		protected Document CurrentDocument { get; private set; }

		public AnalyzerOptions Options { get; }
		public string ProjectPath { get; }
		public string ProjectName { get; }
		public string SourceFilePath { get; }
		public ApplicationSettings Settings { get; }
		public LicenseInfo LicenseInfo { get; set; }
		public IProjectBoxWithTasks Project { get; }
		/// <summary>
		/// The comparer makes path keys match by the current operating system's path rules, for
		/// example ignoring case where the file system does.
		/// </summary>
		public IDictionary<string, ISet<string>> Filters { get; } = new Dictionary<string, ISet<string>>(EnvironmentUtils.OSDependentPathComparer);
		#endregion

		#region Ctor

		public BaseAnalysisUnit(
			AnalyzerOptions options,
			DotNetProjectBox currentProjectBox,
			Compilation compilationProject,
			Document currentDocument,
			ApplicationSettings settings,
			SemanticModelCachesContainer cachesContainer,
			RulesContainer rulesContainer,
			LicenseInfo licenseInfo)
		{
			Options = options;
			ProjectCompilation = compilationProject;
			CurrentDocument = currentDocument;
			Settings = settings;
			// Stays null until Initialize runs; ReleaseRoslynResources calls ReleaseResources on
			// it, so Initialize has to come first.
			AnalysisResults = null;
			Successed = false;
			CachesContainer = cachesContainer;
			RulesContainer = rulesContainer;
			LicenseInfo = licenseInfo;

			Project = currentProjectBox;
			ProjectPath = currentProjectBox.Project.FilePath;
			SourceFilePath = currentDocument.FilePath;
			ProjectName = currentProjectBox.Name;
			ParentProject = currentProjectBox.Project;

			Properties = currentProjectBox.Properties;

			// Every constructed unit adds one to the pending count; the matching decrement is in
			// ReleaseRoslynResources.
			cachesContainer.IncrementPendingAnalysisUnitsCount();
		}
		#endregion

		#region Methods

		public abstract void Execute(CancellationToken cancellationToken, bool obfuscateResults);

		protected bool Initialize(bool obfuscateResults, CancellationToken cancellationToken)
		{
			// The lines are read from disk at the document's path rather than from the Roslyn
			// document text, and SourceFileInfo serves them by index.
			var lines = File.ReadAllLines(CurrentDocument.FilePath);
			var currentSourceInfo = new SourceFileInfo(ProjectName, CurrentDocument.FilePath, lines, Settings);
			AnalysisResults = new AnalysisResults(currentSourceInfo, Options, cancellationToken, obfuscateResults, Project);

			// The evaluation stack is per thread, so clearing it keeps entries left by an earlier
			// unit on the same thread out of this one.
			CachesContainer.GetInvocationEvaluationStackForCurrentThread().Clear();
			return true;
		}

		protected void ReleaseRoslynResources()
		{
			// Must run before CachesContainer and CurrentDocument are set to null on the next
			// lines, since it uses both.
			CachesContainer.DecrementPendingAnalysisUnitsCount(CurrentDocument.FilePath);
			CachesContainer = null;
			ParentProject = null;
			CurrentDocument = null;
			AnalysisResults.ReleaseResources();

			// Clears the current thread's symbol name cache so names cached while analyzing this
			// document are not reused for the next one.
			SymbolNameCache.ResetCacheForCurrentThread();
		}

		#endregion
	}
}
