/*
 * Runs the C# rule walk over one document of a project, and allows this only once per instance.
 * Execute logs a failure event and throws on a repeated call. Otherwise it initializes the unit,
 * deletes a per-document log file, builds the rule set from the merged rule configs and walks the
 * document's syntax tree, storing the walk's outcome in Successed. Roslyn resources are released
 * in a finally block whether the walk completes or throws.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.CodeAnalysis;
using LoggingSystem;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    internal class CSharpAnalysisUnit : BaseAnalysisUnit
    {
        public CSharpAnalysisUnit(AnalyzerOptions options, DotNetProjectBox currentProject,
                                   Compilation compilationProject, Document? currentDocument,
                                   ApplicationSettings settings, SemanticModelCachesContainer cachesContainer,
                                   RulesContainer rulesContainer, LicenseInfo licenseInfo)
                : base(options, currentProject, compilationProject, currentDocument, settings,
                        cachesContainer, rulesContainer, licenseInfo) { }

        public override void Execute(CancellationToken cancellationToken, bool obfuscateResults)
        {
            if (_executed)
            {
                // The failure is logged before the exception, so a second call is recorded with
                // the unit's id even if the caller swallows the exception.
                LoggingSystemManager.Get().Log(() => new CsFailedEvent()
                {
                    fileId = LoggingSystemUuidManager.GetUuidFor(this),
                    failReason = CsFailedEvent.FailReason.AnalysisUnitAlreadyExecuted.ToString()
                });
                throw new InvalidOperationException(AnalyzerResources.ErrorMessageIncorrectState);
            }

            Initialize(obfuscateResults, cancellationToken);

            // The null-forgiving operators only silence compiler warnings, so Execute requires a
            // CurrentDocument; without one this line throws.
            var model = CachesContainer.GetModelForCurrentProject(CurrentDocument!.FilePath!);
            // The log path is built from the document path through a format resource, and any
            // existing file there is removed before this run starts.
            var privateLog = string.Format(AnalyzerResources.ExtensionLogFile, CurrentDocument!.FilePath);
            if (File.Exists(privateLog))
            {
                File.Delete(privateLog);
            }
            try
            {
                // When no model is found for the document, nothing is walked and Successed keeps
                // whatever value it had.
                if (model != null)
                {
                    var rules = RulesContainer.GetOriginalRulesContainer(Options.GetAllMergedRulesConfigs(), Settings);

                    // The using declaration disposes the walker at the end of this block, before
                    // the finally block releases the Roslyn resources.
                    using var csWalker = new CSharpRulesWalker(model, model.SyntaxTree, Options, rules, AnalysisResults, cancellationToken);

                    Successed = csWalker.WalkFullTree();
                }
            }
            finally
            {
                // Resources are released even when an exception is thrown.
                ReleaseRoslynResources();
            }

            // This runs only when no exception occurred. If an exception is thrown, _executed
            // stays false.
            _executed = true;
        }
    }
}
