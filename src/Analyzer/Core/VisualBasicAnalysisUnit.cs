/*
 * Runs analysis for one document exactly once. A repeated call logs a failure event and throws;
 * otherwise the unit initializes and then frees its Roslyn resources.
 */
using System;
using System.Threading;

using BelraVex.ObmeRix.CommonTypes;
using Microsoft.CodeAnalysis;
using LoggingSystem;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    class VisualBasicAnalysisUnit : BaseAnalysisUnit
    {
        public VisualBasicAnalysisUnit(AnalyzerOptions options, DotNetProjectBox currentProject, Compilation compilationProject, Document currentDocument, ApplicationSettings settings, SemanticModelCachesContainer cachesContainer, RulesContainer rulesContainer, LicenseInfo licenseInfo)
            : base(options, currentProject, compilationProject, currentDocument, settings, cachesContainer, rulesContainer, licenseInfo)
        { }

        public override void Execute(CancellationToken cancellationToken, bool obfuscateResults)
        {
            // _executed is set only after both steps finish, so a call whose Initialize threw can
            // be retried, while a completed unit rejects every further call.
            if (_executed)
            {
                var failedEventBuilder = new LogEventBuilder<CsFailedEvent>(() => new CsFailedEvent
                {
                    fileId = LoggingSystemUuidManager.GetUuidFor(this),
                    failReason = CsFailedEvent.FailReason.AnalysisUnitAlreadyExecuted.ToString()
                });
                LoggingSystemManager.Get().Log(ref failedEventBuilder);

                // The failure is logged before the throw, so the event carries the identifier of
                // the unit that was reused.
                throw new InvalidOperationException(AnalyzerResources.ErrorMessageIncorrectState);
            }

            Initialize(obfuscateResults, cancellationToken);

            // Резолв синтаксических узлов болезненный, после финального поиска синтаксического вхождения
            // для обнаруженной потенциальной ошибки все ресурсы Roslyn можно освободить.
            ReleaseRoslynResources();

            _executed = true;
        }
    }
}
