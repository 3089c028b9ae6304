/*
 * Collects the diagnostics that analysis rules report for one source file and shapes them using
 * the merged rules configuration (level redefinitions, message renames and appended text,
 * activation states, line filters). Every AppendError overload normalises its input into rule info
 * plus a sequence of SourceFilePosition and funnels into AppendErrorInternal, which filters,
 * composes the message, detects inline suppressions, hashes surrounding lines and adds an
 * ErrorInfo to ListErrorInfo. Project-level errors go to the DotNetProjectBox, and solution-wide
 * errors go to the static SolutionErrorsAggregator instead of this instance. Configuration-derived
 * lists and the security-flag lookup are computed once and cached per instance. After
 * ReleaseResources, any further append throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Threading;
using Microsoft.CodeAnalysis;
using LoggingSystem;
using Microsoft.Build.Evaluation;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Analyzer;

namespace BelraVex.ObmeRix.Analyzer
{
    public sealed class AnalysisResults
    {
        public const string SAST_NONE = "";
        public const uint CWE_NONE = 0;

        /// <summary>
        /// Constant security category tags, each a string with the "SEC-" prefix.
        /// </summary>
        public class SEC_Tags
        {
            public const string BUF_OVERFLOW = "SEC-BUF-OVERFLOW";
            public const string MEMORY = "SEC-MEMORY";
            public const string OVERFLOW_OR_INT_UINT = "SEC-OVERFLOW-OR-INT-UINT";
            public const string SECURITY = "SEC-SECURITY";
            public const string NULL = "SEC-NULL";
            public const string LEAKS = "SEC-LEAKS";
            public const string DIV_0 = "SEC-DIV-0";
            public const string SYNCHRONIZATION = "SEC-SYNCHRONIZATION";
            public const string TAINT = "SEC-TAINT";
        }

        /// <summary>
        /// Source of every configuration lookup below; set once in the constructor.
        /// </summary>
        private AnalyzerOptions Options;

        /// <summary>
        /// These four lists are read from the merged rules configs on first access and cached, so
        /// config changes made later are not seen by this instance.
        /// </summary>
        private List<FilterLineItem> FilterLines => filterLines ??=
                Options.GetAllMergedRulesConfigs().GetFilterLines().ToList();
        private List<RenameItem> ReplaceWords => replaceWords ??=
                Options.GetAllMergedRulesConfigs().GetRenameMessages().ToList();
        private List<AddTextItem> AppendToMessages => appendToMessages ??=
                Options.GetAllMergedRulesConfigs().GetAddTextMessages().ToList();
        private List<RedefineLevelItem> LevelRedefiners => _redefineLevelItems ??=
                Options.GetAllMergedRulesConfigs().GetLevelRedefiners().ToList();
        private List<FilterLineItem> filterLines;
        private List<RenameItem> replaceWords;
        private List<AddTextItem> appendToMessages;
        private List<RedefineLevelItem> _redefineLevelItems;

        /// <summary>
        /// Built lazily from the diagnostic customizations in the merged config and reused
        /// afterwards; nothing else in this class reads it.
        /// </summary>
        public RulesTweaker RulesTweaker
        {
            get
            {
                if (_rulesTweaker == null)
                {
                    List<DiagnosticCustomizationCs> diagnosticCustomizations = Options.GetAllMergedRulesConfigs().GetDiagnosticsCustomization().ToList();
                    _rulesTweaker = new RulesTweaker(diagnosticCustomizations);
                }

                return _rulesTweaker;
            }
        }
        private RulesTweaker _rulesTweaker;
        private EVBENORRulesConfig? _pvsRulesConfig;
        /// <summary>
        /// Caches the merged config for activation checks; the lazy lists above call
        /// GetAllMergedRulesConfigs themselves rather than going through this property.
        /// </summary>
        private EVBENORRulesConfig PvsRulesConfig => _pvsRulesConfig ??= Options.GetAllMergedRulesConfigs();
        /// <summary>
        /// Records an error that belongs to the whole project rather than to a line; the key and
        /// priority let the project box decide whether an existing entry is added, kept or updated.
        /// </summary>
        internal void AddOrUpdateUniqueProjectLevelError(
            string key, string errorCode, AnalyzerType analyzerType, uint level,
            string message, DotNetProjectBox.UpdateProjectLevelErrorAction updateAction, int priority = 0)
        {
            // The level is redefined first, so the activation check below sees the configured
            // level, not the one the caller passed.
            level = ProcessErrorLevel(level, errorCode);

            // The try-check returns true only when the config states an explicit activation state;
            // only an explicit "inactive" drops the error, and no entry at all lets it through.
            if (PvsRulesConfig.TryCheckActivationStateInConfig(errorCode, message, level, out var isActiveInConfig))
            {
                if (!isActiveInConfig)
                {
                    return;
                }
            }

            // Only DotNetProjectBox can hold project-level errors; any other box, including a null
            // one, ends in NotImplementedException.
            if(ProjectBox is DotNetProjectBox dotNetProjectBox)
            {
                var errorInfo = new ErrorInfo()
                {
                    AnalyzerType = analyzerType,
                    ErrorCode = errorCode,
                    Level = level,
                    Message = message
                };
                dotNetProjectBox.AddOrUpdateUniqueProjectLevelError(key, priority, errorInfo, updateAction);
            }
            else throw new NotImplementedException();
        }

        /// <summary>
        /// Starts empty in the constructor; nothing in this class adds entries to it.
        /// </summary>
        public Dictionary<string, Stopwatch> DiagnosticsElapsedTime { get; }

        /// <summary>
        /// Per-file results filled by AppendErrorInternal; project-level and solution-level errors
        /// are not stored here.
        /// </summary>
        public List<ErrorInfo> ListErrorInfo { get; }

        /// <summary>
        /// When true, file paths in results are replaced by the "TRIAL RESTRICTION" text and
        /// ErrorInfo.TrialMode is set.
        /// </summary>
        public bool ResultsObfuscated { get; }

        private SourceFileInfo SourceFileInfo { get; set; }

        private CancellationToken CancellationToken { get; }

        private IProjectBoxWithTasks ProjectBox { get; }

        public (string asm_name, string asm_version)[] PackageReferences { get; }

        public (string asm_name, string asm_version)[] AssemblyReferences { get; }

        /// <summary>
        /// Reference lists are materialised into arrays here, so the project's evaluated items are
        /// read once per instance; a null projectBox yields two empty arrays.
        /// </summary>
        public AnalysisResults(SourceFileInfo sourceFileInfo, AnalyzerOptions options, CancellationToken сancellationToken, bool obfuscateResults = false, IProjectBoxWithTasks? projectBox = null)
        {
            DiagnosticsElapsedTime = new Dictionary<string, Stopwatch>();
            SourceFileInfo = sourceFileInfo;
            ListErrorInfo = new List<ErrorInfo>();
            ResultsObfuscated = obfuscateResults;
            Options = options;
            CancellationToken = сancellationToken;
            ProjectBox = projectBox;
            PackageReferences = GetPackageReferencesInfo(projectBox).ToArray();
            AssemblyReferences = GetReferences(projectBox).ToArray();
        }

        /// <summary>
        /// Set by ReleaseResources; AppendErrorInternal checks it and throws once it is true.
        /// </summary>
        private bool _resourcesReleased;

        /// <summary>
        /// Reads "Reference" items from the evaluated MSBuild project; pairs where both name and
        /// version are null (failed parses) are dropped.
        /// </summary>
        private static IEnumerable<(string, string)> GetReferences(IProjectBox? projectBox)
        {
            return projectBox == null
                ? Array.Empty<(string, string)>()
                : projectBox.EvalProject.AllEvaluatedItems.Where(item => item.ItemType == "Reference")
                    .Select(ParseReference)
                    .Where(parsedItem => parsedItem.Item1 != null || parsedItem.Item2 != null);
        }

        /// <summary>
        /// Reads "PackageReference" items; the include is the package name and the version comes
        /// from direct metadata, empty when absent.
        /// </summary>
        private static IEnumerable<(string, string)> GetPackageReferencesInfo(IProjectBox? projectBox)
        {
            return projectBox == null
                ? Array.Empty<(string, string)>()
                : projectBox.EvalProject.AllEvaluatedItems.Where(item => item.ItemType == "PackageReference")
                    .Select(item => (item.EvaluatedInclude, GetPackageVersion(item)));
        }

        /// <summary>
        /// Wraps the arguments in an ErrorInfo whose ProjectNames holds just projectName (an empty
        /// string when omitted) and hands it to the shared aggregator.
        /// </summary>
        public static void AppendSolutionError(
            uint level
            , string errorCode
            , string message
            , string projectName = ""
            , string fileName = ""
            , AnalyzerType analyzerType = AnalyzerType.Unknown)
        {
            AppendSolutionError(new ErrorInfo
            {
                AnalyzerType = analyzerType,
                ErrorCode = errorCode,
                FileName = fileName,
                Level = level,
                Message = message,
                ProjectNames = new SortedSet<string> { projectName },
            });
        }

        /// <summary>
        /// Static, so errors from every instance land in one process-wide aggregator rather than in
        /// ListErrorInfo.
        /// </summary>
        public static void AppendSolutionError(ErrorInfo err)
        {
            SolutionErrorsAggregator.AppendSolutionError(err);
        }

        public static List<ErrorInfo> RetrieveSolutionErrors()
        {
            return SolutionErrorsAggregator.RetrieveSolutionErrors();
        }

        /// <summary>
        /// Paths of every task's source file in the project box, or an empty sequence when there is
        /// no box.
        /// </summary>
        public IEnumerable<string> EnumeratePathsOfAnalysedFiles() =>
            ProjectBox?.Tasks.Select(task => task.SourceFilePath) ?? Enumerable.Empty<string>();

        /// <summary>
        /// Reports a failure of the analyzer itself against the current file, with
        /// AnalyzerType.Unknown; it still passes through all the filters in AppendErrorInternal.
        /// </summary>
        public void AppendAnalyzerFail(uint level, string errorCode, string message, SyntaxNode? node = null)
        {
            int lineNumber = node != null ? node.GetLineNumber() : 1;
            var filePath = SourceFileInfo.FilePath;

            AppendErrorInternal(errorCode, AnalyzerType.Unknown, level,
                new List<SourceFilePosition> { new SourceFilePosition(filePath, lineNumber) }, message);
        }

        /// <summary>
        /// Converts each node to its position and defers to the position-based overload; the same
        /// pattern follows for a single node and for bare line numbers in the current file.
        /// </summary>
        public void AppendError(IRuleInfo currentRuleInfo,
                                IEnumerable<SyntaxNode> nodes,
                                string message,
                                string verboseMessage = "",
                                uint? level = null,
                                uint? cweId = null,
                                string verbMsgFormatString = "",
                                IEnumerable<string>? securityTags = null)
        {
            AppendError(currentRuleInfo,
                nodes.Select(node => node.GetPosition()),
                message,
                verboseMessage,
                level,
                cweId,
                verbMsgFormatString,
                securityTags);
        }

        public void AppendError(IRuleInfo currentRuleInfo,
                                SyntaxNode node,
                                string message,
                                string verboseMessage = "",
                                uint? level = null,
                                uint? cweId = null,
                                string verbMsgFormatString = "",
                                IEnumerable<string>? securityTags = null)
        {
            AppendError(currentRuleInfo,
                new[] { node.GetPosition() },
                message,
                verboseMessage,
                level,
                cweId,
                verbMsgFormatString,
                securityTags);
        }

        public void AppendError(IRuleInfo currentRuleInfo,
                                IEnumerable<int> lineNumbers,
                                string message,
                                string verboseMessage = "",
                                uint? level = null,
                                uint? cweId = null,
                                string verbMsgFormatString = "",
                                IEnumerable<string>? securityTags = null)
        {
            AppendError(currentRuleInfo,
                lineNumbers.Select(line => new SourceFilePosition(SourceFileInfo.FilePath, line)),
                message,
                verboseMessage,
                level,
                cweId,
                verbMsgFormatString,
                securityTags);
        }

        /// <summary>
        /// RuleAliases overloads fan out to every alias, so one call can produce several reports
        /// with different error codes.
        /// </summary>
        public void AppendError(RuleAliases ruleAliasesInfo,
                                SourceFilePosition position,
                                string message,
                                string verboseMessage = "",
                                uint? level = null,
                                uint? cweId = null,
                                string verbMsgFormatString = "",
                                IEnumerable<string>? securityTags = null)
        {
            AppendError(ruleAliasesInfo,
                new[] { position },
                message,
                verboseMessage,
                level,
                cweId,
                verbMsgFormatString,
                securityTags);
        }

        public void AppendError(RuleAliases ruleAliasesInfo,
                                IEnumerable<int> lineNumbers,
                                string message,
                                string verboseMessage = "",
                                uint? level = null,
                                uint? cweId = null,
                                string verbMsgFormatString = "",
                                IEnumerable<string>? securityTags = null)
        {
            AppendError(ruleAliasesInfo,
                lineNumbers.Select(lineNumber => new SourceFilePosition(SourceFileInfo.FilePath, lineNumber)),
                message,
                verboseMessage,
                level,
                cweId,
                verbMsgFormatString,
                securityTags);
        }

        public void AppendError(RuleAliases ruleAliasesInfo,
                                IEnumerable<SourceFilePosition> positions,
                                string message,
                                string verboseMessage = "",
                                uint? level = null,
                                uint? cweId = null,
                                string verbMsgFormatString = "",
                                IEnumerable<string>? securityTags = null)
        {
            // Each alias goes through the IRuleInfo overload, where a disabled alias is silently
            // skipped.
            foreach (var (_, aliasRuleInfo) in ruleAliasesInfo.RuleAliasesWithPriorety)
            {
                AppendError(aliasRuleInfo,
                    positions,
                    message,
                    verboseMessage,
                    level,
                    cweId,
                    verbMsgFormatString,
                    securityTags);
            }
        }

        /// <summary>
        /// Core public entry: merges the rule's own SAST identifiers with caller tags, fills in the
        /// rule's default level and CWE when the caller gave none, then delegates.
        /// </summary>
        public void AppendError(IRuleInfo currentRuleInfo,
                                IEnumerable<SourceFilePosition> positions,
                                string message,
                                string verboseMessage = "",
                                uint? level = null,
                                uint? cweId = null,
                                string verbMsgFormatString = "",
                                IEnumerable<string>? securityTags = null)
        {
            if (currentRuleInfo is RuleAlias ruleAlias && ruleAlias.IsEnabled == false)
                return;

            // Null when the rule does not implement ISASTRuleInfo.
            var sastTags = (currentRuleInfo as ISASTRuleInfo)?.SASTIds;
            // Caller tags survive only when security-related issues are enabled; then the rule's
            // SAST ids are put first, e.g. SASTIds ["OWASP-5.1.3"] and tags ["SEC-NULL"] give
            // ["OWASP-5.1.3", "SEC-NULL"].
            if (GetEnabledSecurityRelatedIssuesFlag() && securityTags != null)
            {
                if (sastTags is not null)
                {
                    securityTags = sastTags.Concat(securityTags);
                }
            }
            else
            {
                // Reached when the flag is off or the caller passed no tags; the result is the
                // rule's SAST ids alone, possibly null.
                securityTags = sastTags;
            }

            // An explicit level or cweId overrides the rule's defaults, but a configured level
            // redefinition inside AppendErrorInternal still has the final word.
            AppendErrorInternal(currentRuleInfo.ErrorCode,
                                currentRuleInfo.AnalyzerType,
                                level ?? currentRuleInfo.Level,
                                positions,
                                message,
                                verboseMessage,
                                cweId ?? currentRuleInfo.CWEId,
                                verbMsgFormatString,
                                securityTags);

            // Decides whether caller security tags are kept: the first option element wins when
            // true, then an explicit setting in the rules configs, then the second option element.
            bool GetEnabledSecurityRelatedIssuesFlag()
            {
                if (Options.SecurityRelatedIssues.Item1)
                {
                    return true;
                }

                if (GetSecurityRelatedIssuesEnabledByPvsConfig(out bool secEnabledByPvsConfig))
                {
                    return secEnabledByPvsConfig;
                }

                return Options.SecurityRelatedIssues.Item2 && Options.SecurityRelatedIssues.Item2;
            }
        }

        /// <summary>
        /// Filters are applied in a fixed order and any one of them can drop the report silently:
        /// cancellation, the NoNoise level-3 rule, a bad mapped line, a config deactivation, or
        /// empty positions.
        /// </summary>
        private void AppendErrorInternal(string errorCode,
                                         AnalyzerType type,
                                         uint level,
                                         IEnumerable<SourceFilePosition> positions,
                                         string message,
                                         string verboseMessage = "",
                                         uint cweId = 0,
                                         string verbMsgFormatString = "",
                                         IEnumerable<string>? securityTags = null)
        {
            // A blank but non-null message paired with a non-blank verbose message trips
            // Contract.Assert; a null message does not.
            if ((message != null && string.IsNullOrWhiteSpace(message)) &&
                (!string.IsNullOrWhiteSpace(verboseMessage)))
                Contract.Assert(false);

            // Appending after ReleaseResources is treated as a usage error rather than ignored.
            if (_resourcesReleased)
                throw new InvalidOperationException(AnalyzerResources.ErrorMessageIncorrectState);
            if (CancellationToken.IsCancellationRequested)
                return;

            // This test uses the level before redefinition, so a rule redefined to level 3 is
            // still kept and one redefined away from level 3 is still dropped.
            if (SourceFileInfo.Settings.NoNoise && level == 3)
                return;

            // One badly mapped position discards the whole report, not just that position.
            if (positions.Any(p => p.HasIncorrectMappedLineNumber))
            {
                return;
            }

            // The message is composed before the activation check so that the config sees the
            // final text, including renames and appended text.
            string composedMessage = ComposeMessage(message, verboseMessage, errorCode, verbMsgFormatString);
            level = ProcessErrorLevel(level, errorCode);

            // Same rule as for project-level errors: only an explicit inactive state in the config
            // suppresses the report.
            if (PvsRulesConfig.TryCheckActivationStateInConfig(errorCode, composedMessage, level, out var isActivatedInConfig))
            {
                if (isActivatedInConfig == false)
                    return;
            }

            if (!positions.Any())
                return;

            // The first position decides the reported line and which file's text is used for
            // suppression checks and line hashes.
            SourceFilePosition inFilePosition = positions.First();
            SourceFileInfo positionFile = SourceFileInfo;

            // When the primary position lies in another file, a position in the current file is
            // moved to the front if there is one, so suppression comments are read from the file
            // being analysed.
            if (!PathUtils.ComparePaths(inFilePosition.FilePath, SourceFileInfo.FilePath))
            {
                var list = positions.ToList();
                SourceFilePosition? suppressPos = list.Find(position => PathUtils.ComparePaths(position.FilePath, SourceFileInfo.FilePath));
                if (suppressPos != null)
                {
                    list.Remove(suppressPos);
                    list.Insert(0, suppressPos);
                    positions = list;
                }
                else
                {
                    // With no position in the current file, the other file is read from disk to
                    // supply line text for suppressions and hashes.
                    positionFile = new SourceFileInfo(
                        SourceFileInfo.CurrentProjectName,
                        inFilePosition.FilePath,
                        File.ReadAllLines(inFilePosition.FilePath),
                        SourceFileInfo.Settings);
                }
            }

            // Duplicates are removed before paths are made relative, so equality is judged on the
            // original paths.
            positions = positions
                .Distinct()
                .Select(position => new SourceFilePosition(TransformPathToRelativeOrGetTrialRestrictionMessage(position.FilePath), position.LineNumber));
            int inLineNumber = positions.First().LineNumber - 1;

            // A line beyond the end of the file cannot be inspected, so it is never marked a false
            // alarm and its hashes are taken from empty strings.
            var hasDoubtPosition = inLineNumber >= positionFile.LinesCount;
            // The false-alarm mark is set by an inline "//-code" comment whose hash is valid or
            // absent, or by a configured filter line matching this line.
            var errorInfo = new ErrorInfo
            {
                AnalyzerType = type,
                ErrorCode = errorCode,
                FalseAlarmMark = !hasDoubtPosition
                    && ((IsFalseAlarm(positionFile[inLineNumber], errorCode) && FalseAlarmsManager.IsValidHashOrNoHash(positionFile[inLineNumber])) || CheckFalseAlarmLine(errorCode, positionFile[inLineNumber])),
                FileName = TransformPathToRelativeOrGetTrialRestrictionMessage(positionFile.FilePath),
                IsRetired = false,
                Level = level,
                LineNumber = positions.First().LineNumber,
                Positions = new SourceFilePositions(positions.CountGreaterThan(1) ? positions.ToList() : new List<SourceFilePosition>()),
                Message = composedMessage,
                ProjectNames = new SortedSet<string> { (positionFile.CurrentProjectName != null) ? positionFile.CurrentProjectName : "" },
                TrialMode = ResultsObfuscated,
            };
            if (hasDoubtPosition)
            {
                errorInfo.CodePrev = errorInfo.CodeCurrent = errorInfo.CodeNext
                    = ErrorInfo.GetHashCodeEVBENOR(string.Empty);
            }
            else
            {
                // Hashes of the previous, current and next lines; at the first or last line the
                // missing neighbour is hashed as an empty string, e.g. index 0 gets CodePrev from
                // "".
                errorInfo.CodePrev = (inLineNumber > 0) ? ErrorInfo.GetHashCodeEVBENOR(positionFile[inLineNumber - 1]) : ErrorInfo.GetHashCodeEVBENOR("");
                errorInfo.CodeCurrent = ErrorInfo.GetHashCodeEVBENOR(positionFile[inLineNumber]);
                errorInfo.CodeNext = (inLineNumber < positionFile.LinesCount - 1) ? ErrorInfo.GetHashCodeEVBENOR(positionFile[inLineNumber + 1]) : ErrorInfo.GetHashCodeEVBENOR("");
            }
            errorInfo.CweId = cweId;
            // Tags are joined with ", ", so ["SEC-NULL", "OWASP-5.1.3"] becomes "SEC-NULL,
            // OWASP-5.1.3"; no tags gives an empty string.
            errorInfo.SastId = securityTags == null ? "" : String.Join(", ", securityTags);
            ListErrorInfo.Add(errorInfo);

            // The text from the first "//" to the end of the line is kept as the suppression
            // comment, but only when the logging system is initialised.
            if (errorInfo.FalseAlarmMark && LoggingSystemManager.Inited())
            {
                errorInfo.FalseAlarmComment = GetSuppressionComment(positionFile[inLineNumber]);
            }
        }

        /// <summary>
        /// The source tree root is recomputed on every call from the options and the current file's
        /// settings.
        /// </summary>
        private string TransformPathToRelativeOrGetTrialRestrictionMessage(string fullFilePath)
        {
            var sourceTreeRoot = PathUtilsSpecific.GetActiveSourceTreeRoot(
                Options.TargetPath,
                SourceFileInfo.Settings,
                Options.UseSolutionDirAsSourceTreeRoot,
                Options.IgnoreSolutionDirectoryAsSourceTreeRoot);
            // In trial mode every path becomes the same fixed text, which also makes positions in
            // different files indistinguishable.
            return ResultsObfuscated ? "TRIAL RESTRICTION" : PathUtils.TransformPathToRelative(fullFilePath, sourceTreeRoot, true);
        }

        /// <summary>
        /// Prefers the verbose message when it is not much longer than its template, otherwise
        /// falls back to the short message; either way, renames are applied before appended text.
        /// </summary>
        private string ComposeMessage(string message, string verboseMessage, string errorCode, string verbMsgFormatString)
        {
            if (string.IsNullOrWhiteSpace(verboseMessage))
                return AppendToMessage(errorCode, ReplaceMessage(errorCode, message));

            bool verbMessageIsShort;
            if (!string.IsNullOrWhiteSpace(verbMsgFormatString))
            {
                // Placeholders such as "{0}" are removed so that the difference in length measures
                // only the substituted arguments.
                string verbMsg = Regex.Replace(verbMsgFormatString, "{[0-9]+}", string.Empty);
                // Example: template "The '{0}' value" strips to "The '' value" (12 chars); verbose
                // "The 'x' value" is 13 chars, 1 < 60, so the verbose text is used.
                verbMessageIsShort = verboseMessage.Length - verbMsg.Length < 60;
            }
            else
            {
                // With no template the verbose text is used only when it is under 150 characters.
                verbMessageIsShort = verboseMessage.Length < 150;
            }

            if (verbMessageIsShort)
            {
                return AppendToMessage(errorCode, ReplaceMessage(errorCode, verboseMessage));
            }
            else
            {
                return AppendToMessage(errorCode, ReplaceMessage(errorCode, message));
            }
        }

        /// <summary>
        /// Scans every redefinition for the code, so the last matching entry wins: entries (V1, 2)
        /// then (V1, 3) turn any level of V1 into 3.
        /// </summary>
        public uint ProcessErrorLevel(uint level, string errorCode)
        {
            var modifiedLevel = level;
            foreach (var ld in LevelRedefiners)
            {
                if (ld.RuleCode == errorCode)
                    modifiedLevel = ld.NewLevel;
            }

            return modifiedLevel;
        }

        /// <summary>
        /// Every text configured for this code is appended in list order, e.g. two entries " A" and
        /// " B" turn "msg" into "msg A B".
        /// </summary>
        private string AppendToMessage(string errorCode, string message)
        {
            if (AppendToMessages.Count == 0)
                return message;
            foreach (var dl in AppendToMessages.Where(dl => dl.RuleCode == errorCode))
                message += dl.Text;
            return message;
        }

        /// <summary>
        /// Largest accepted growth of the verbose message over its resource text, used by
        /// ChooseCorrectMessage.
        /// </summary>
        private const int MaxVerboseSymbolsIcrease = 20;
        /// <summary>
        /// Returns the verbose message only when it is at least the resource length and grew by
        /// less than 20 characters: with length 50, verbose 65 is chosen, 70 or 40 falls back to
        /// message.
        /// </summary>
        public static string ChooseCorrectMessage(string message, string verboseMessage, int vrbResourceLength)
        {
            if (string.IsNullOrWhiteSpace(verboseMessage) || verboseMessage.Length < vrbResourceLength || verboseMessage.Length - vrbResourceLength >= MaxVerboseSymbolsIcrease)
                return message;
            return verboseMessage;
        }

        /// <summary>
        /// Matches configured filter text against the line with spaces and tabs removed; the filter
        /// text itself is not stripped, so it only matches when written without them.
        /// </summary>
        private bool CheckFalseAlarmLine(string errorCode, string line)
        {
            if (FilterLines.Count == 0)
                return false;

            var preparedLineString = line.Replace(" ", "").Replace("\t", "");
            foreach (var fl in FilterLines.Where(fl => fl.RuleCode == errorCode))
                if (preparedLineString.Contains(fl.Text))
                    return true;
            return false;
        }

        /// <summary>
        /// Replacements for the code are applied one after another, so a later rule works on the
        /// output of an earlier one.
        /// </summary>
        private string ReplaceMessage(string errorCode, string message)
        {
            if (ReplaceWords.Count == 0)
                return message;
            foreach (var dl in ReplaceWords.Where(dl => dl.RuleCode == errorCode))
                message = message.Replace(dl.OldText, dl.NewText);
            return message;
        }

        /// <summary>
        /// Looks only from the first "//" onward and matches "//-" plus the error code,
        /// case-insensitively, followed by whitespace or end of line: "x(); //-V3022" matches V3022
        /// but "//-V30221" does not.
        /// </summary>
        private bool IsFalseAlarm(string str, string errorCode)
        {
            var index = str.IndexOf("//");
            str = index < 0 ? str : str.Substring(index);
            return Regex.IsMatch(str,
                $@"\.*//-{errorCode}((\s[\.]*)|$)",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Text from the first "//" to the end of the line, or empty when the line has no "//".
        /// </summary>
        private string GetSuppressionComment(string str)
        {
            var index = str.IndexOf("//");
            if (index >= 0)
                return str.Substring(index);
            else
                return string.Empty;
        }

        /// <summary>
        /// Drops the file info and blocks further appends; results already collected stay in
        /// ListErrorInfo.
        /// </summary>
        public void ReleaseResources()
        {
            SourceFileInfo = null;
            _resourcesReleased = true;
        }

        /// <summary>
        /// Positions of the argument node and the annotation's site, in that order.
        /// </summary>
        public static IEnumerable<SourceFilePosition> GetPositionsOfNodes(SyntaxNode argument, VariableAnnotation<UtilizationEventType> utilizationAnnotation)
        {
            return GetPositionsOfNodes(new[] { argument, utilizationAnnotation.Site });
        }

        public static IEnumerable<SourceFilePosition> GetPositionsOfNodes(params SyntaxNode[] nodes)
        {
            return nodes.Select(node => node.GetPosition());
        }

        /// <summary>
        /// Builds an identifier such as "OWASP-5.1.3" from chapter 5, section 1, requirement 3.
        /// </summary>
        public static string GetOWASPId(ushort chapter, ushort section, ushort requirement) => $"OWASP-{chapter}.{section}.{requirement}";

        private static (string asm_name, string asm_version) ParseReference(Microsoft.Build.Evaluation.ProjectItem item)
        {
            var match = Regex.Match(item.EvaluatedInclude, @"^(?<asm_name>[^,]+) *(, Version *= *(?<asm_version>[^,]+)(,.*)?)?");
            // Only an include that is empty or starts with a comma fails to match; it then yields
            // (null, null), which GetReferences filters out.
            return match.Success
                ? (match.Groups["asm_name"].Value, match.Groups["asm_version"].Value)
                : (default, default);
        }

        private static string GetPackageVersion(Microsoft.Build.Evaluation.ProjectItem item)
        {
            // Only metadata set directly on the item is read; when no "Version" entry exists the
            // version is an empty string.
            return item.DirectMetadata.Where(metadata => metadata.Name == "Version").FirstOrDefault()?.EvaluatedValue ?? string.Empty;
        }

        /// <summary>
        /// Holds the resolved config value once any level supplies it; set inside GetValue.
        /// </summary>
        private bool? _secEnabledByPvsConfig;
        /// <summary>
        /// Set once all four config levels were searched without a result, so later calls skip the
        /// search.
        /// </summary>
        private bool _pvsconfigWithSecFlagIsMissing;

        /// <summary>
        /// Returns true when the rules configs state the security flag explicitly, and outputs that
        /// value; results are cached in the two fields above.
        /// </summary>
        private bool GetSecurityRelatedIssuesEnabledByPvsConfig(out bool secEnabledByPvsConfig)
        {
            // If we already computed if securityRelatedIssues was passed in config, we return value
            if (_secEnabledByPvsConfig is not null)
            {
                secEnabledByPvsConfig = _secEnabledByPvsConfig.Value;
                return true;
            }

            // Default output for every path that finds no explicit setting.
            secEnabledByPvsConfig = false;

            if (_pvsconfigWithSecFlagIsMissing)
            {
                return false;
            }

            IEnumerable<SecurityRelatedIssues> allSecFlags = Options.GetAllMergedRulesConfigs().GetSecurityRelatedIssues();

            // An empty set of flags returns without setting the missing marker, so this case is
            // re-queried on each call.
            if (!allSecFlags.Any())
            {
                return false;
            }

            // In case command line, project level, solution level and global all exist, we take command line first
            // After, we check project level and after that, we check solution level, then global
            if (GetValue(
                allSecFlags,
                EVBENORRulesConfig.EVBENORConfigType.PassedViaCommandLine,
                out secEnabledByPvsConfig))
            {
                return true;
            }
            if (GetValue(
                allSecFlags,
                EVBENORRulesConfig.EVBENORConfigType.ProjectLevel,
                out secEnabledByPvsConfig))
            {
                return true;
            }
            if (GetValue(
                allSecFlags,
                EVBENORRulesConfig.EVBENORConfigType.SolutionLevel,
                out secEnabledByPvsConfig))
            {
                return true;
            }
            if (GetValue(
                allSecFlags,
                EVBENORRulesConfig.EVBENORConfigType.Global,
                out secEnabledByPvsConfig))
            {
                return true;
            }

            // If we haven't found any SecurityRelatedIssues with flags from EVBENORRulesConfig, there are none in configs
            // we remember this, so next analyzes with this fle doesn't run the same logic
            _pvsconfigWithSecFlagIsMissing = true;
            // Reached only when flags exist but none belongs to any of the four searched config
            // types.
            return false;
        }

        /// <summary>
        /// Within one config type the last matching entry wins; a hit is also stored in the cache
        /// field so later calls return it directly.
        /// </summary>
        private bool GetValue(IEnumerable<SecurityRelatedIssues> allSecFlags, EVBENORRulesConfig.EVBENORConfigType configType, out bool secEnabledByPvsConfig)
        {
            var secFunctionsForAnalysisResults = allSecFlags
                .Where(cfg => cfg.TypeEVBENORConfig == configType);

            if (!secFunctionsForAnalysisResults.Any())
            {
                secEnabledByPvsConfig = false;
                return false;
            }

            secEnabledByPvsConfig = secFunctionsForAnalysisResults.Last().IsActive;
            _secEnabledByPvsConfig = secEnabledByPvsConfig;
            return true;
        }
    }
}
