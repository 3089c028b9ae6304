/*
 * Reports a call in which an argument the method's annotation marks as a file path does not look
 * like a path while an argument without that mark does. IsPath sorts each argument into PathFlags
 * from its syntax kind, its string and reference virtual values and, for string variables, its
 * name. It treats an argument as path-like only when neither Unknown nor СontainsInvalidCharacters
 * is set. The first such pair gives a single report whose level, 1 to 3, is chosen from the two
 * flag sets and stored in _level, which both the Level property and the report read.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.IO;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3185CSharpRule :
        ISingleErrorCodeRule,
        IVisitInvocationExpressionRule
    {
        /// <summary>
        /// Overwritten before each report, so Level gives the level of the latest report made by
        /// this instance.
        /// </summary>
        private uint _level;

        /// <summary>
        /// Substrings matched, case-insensitively, against the names of string variables by
        /// CheckNameForKeywords.
        /// </summary>
        private string[] _suitableWordInStringName = new string[]
        {
            "path",
            "directory",
            "dir"
        };

        /// <summary>
        /// Bits are combined only in GetPathCheckResult; every other branch of IsPath assigns a
        /// single value.
        /// </summary>
        [Flags]
        private enum PathFlags
        {
            Unknown = 1,
            ContainsPathAnnotation = 1 << 1,
            IsSuitablePathName = 1 << 2,
            СontainsInvalidCharacters = 1 << 4,
            IsSuitableStringLiteral = 1 << 5
        }

        public string ErrorCode => "V3185";

        public uint Level => _level;

        public uint CWEId
        {
            get
            {
                return 628;
            }
        }

        public AnalyzerType AnalyzerType
        {
            get
            {
                return AnalyzerType.CSharp;
            }
        }

        public void VisitInvocationExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results)
        {
            _ = visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken;

            var annotation = model.GetMethodAnnotation(node);
            // Arguments are split by the FilePath mark in the annotation; a call without an
            // annotation, or whose arguments are all of one kind, gives null or an empty array and
            // is skipped.
            var pathArgs = annotation?.Arguments?.Where(arg => arg.FilePath).ToArray();
            var notPathArgs = annotation?.Arguments?.Where(arg => !arg.FilePath).ToArray();

            if (pathArgs == null || notPathArgs == null || pathArgs.Length == 0 || notPathArgs.Length == 0)
                return;

            // ArgumentIndex values from the annotation are used directly as indexes into this
            // list.
            var methodArgExpressions = node.GetArgumentExpressions(model);

            foreach (var pathArg in pathArgs)
            {
                // A path parameter whose argument already passes IsPath is fine; only a failing
                // one is compared against the unmarked arguments.
                var isPath = IsPath(methodArgExpressions[pathArg.ArgumentIndex], model, visitInfo, out var pathArgFlags);

                if (isPath)
                    continue;

                foreach (var notPathArg in notPathArgs)
                {
                    var processOtherArg = IsPath(methodArgExpressions[notPathArg.ArgumentIndex], model, visitInfo, out var notPathArgFlags);
                    if (!processOtherArg)
                        continue;

                    // A string literal with valid characters passes IsPath, but that alone is not
                    // enough to report a swap.
                    if (notPathArgFlags == PathFlags.IsSuitableStringLiteral)
                        continue;

                    // Both flag sets decide the level, and the first rule that holds wins.
                    if (CheckForFirstLevel(pathArgFlags, notPathArgFlags))
                    {
                        _level = 1;
                    }
                    else if (CheckForSecondLevel(notPathArgFlags))
                    {
                        _level = 2;
                    }
                    else
                    {
                        _level = 3;
                    }

                    // The report is placed on the whole invocation and the method returns, so each
                    // call gets at most one report.
                    AppendError(results, node, methodArgExpressions[notPathArg.ArgumentIndex], annotation.MethodName, pathArg.ArgumentIndex, notPathArg.ArgumentIndex);
                    return;
                }
            }

            return;
        }

        /// <summary>
        /// Level 1 when the path argument has invalid characters, or when it is Unknown and the
        /// other argument has both ContainsPathAnnotation and IsSuitablePathName; HasFlag with the
        /// combined mask (2|4 = 6) needs both bits, so the annotation alone (2) fails.
        /// </summary>
        private bool CheckForFirstLevel(PathFlags pathArgFlags, PathFlags notPathArgFlags)
        {
            return pathArgFlags.HasFlag(PathFlags.СontainsInvalidCharacters) ||
                (pathArgFlags.HasFlag(PathFlags.Unknown) && notPathArgFlags.HasFlag(PathFlags.ContainsPathAnnotation | PathFlags.IsSuitablePathName));
        }

        /// <summary>
        /// Level 2 when the other argument's name holds a path keyword; every other pair reaching
        /// this point gets level 3.
        /// </summary>
        private bool CheckForSecondLevel(PathFlags notPathArgFlags)
        {
            return notPathArgFlags.HasFlag(PathFlags.IsSuitablePathName);
        }

        private void AppendError(AnalysisResults results, SyntaxNode node, ExpressionSyntax notPathArgExpr, string methodName, int pathArgIndex, int notPathArgIndex)
        {
            // Ordinals are 1-based, so argument index 0 yields the ordinal of 1; the short message
            // takes the unmarked argument's ordinal first and the path one second.
            var normalizeText = notPathArgExpr.GetNormalizedText();
            var p1 = EnvironmentUtils.GetOrdinal((ulong)pathArgIndex + 1);
            var p2 = EnvironmentUtils.GetOrdinal((ulong)notPathArgIndex + 1);

            var detailedErrorMessage = string.Format(AnalyzerResources.V3185MessageVerbose, normalizeText ?? "", methodName ?? "", p1);
            var shortErrorMessage = string.Format(AnalyzerResources.V3185Message, p2, p1);
            results.AppendError(currentRuleInfo: this,
                node: node,
                message: shortErrorMessage,
                verboseMessage: detailedErrorMessage,
                level: _level,
                verbMsgFormatString: AnalyzerResources.V3185MessageVerbose
                );
        }

        private bool IsPath(ExpressionSyntax arg, SemanticModelAdapter model, VisitInfo visitInfo, out PathFlags result)
        {
            var cancellationToken = visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken;
            var strVirtualValue = VirtualValuesUtils.GetStringVirtualValue(model, visitInfo.ParentContainer, arg, cancellationToken);
            var refVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, arg, cancellationToken);

            // A string literal that has invalid characters misses this branch and, matching none
            // of the later ones, ends up Unknown.
            if (arg is LiteralExpressionSyntax literal 
                && literal.IsKind(SyntaxKind.StringLiteralExpression) 
                && !IsСontainsInvalidCharacters(strVirtualValue))
            {
                result = PathFlags.IsSuitableStringLiteral;
            }
            else if (arg is IdentifierNameSyntax identifier
                     && model.GetTypeSymbol(identifier)?.SpecialType == SpecialType.System_String)
            {
                // Only identifiers of type string reach the name and value checks; e.g. a string
                // variable outputDir yields IsSuitablePathName.
                result = GetPathCheckResult(strVirtualValue, refVirtualValue, identifier);
            }
            else if ((arg is InvocationExpressionSyntax
                || arg is MemberAccessExpressionSyntax member
                && member.IsKind(SyntaxKind.SimpleMemberAccessExpression))
                && IsContainsPathAnnotation(refVirtualValue))
            {
                result = PathFlags.ContainsPathAnnotation;
            }else
            {
                result = PathFlags.Unknown;
            }

            // Set the result as path-like only if no invalid characters were found and some
            // evidence replaced Unknown.
            return !result.HasFlag(PathFlags.СontainsInvalidCharacters)
                && !result.HasFlag(PathFlags.Unknown);
        }

        private PathFlags GetPathCheckResult(StringVirtualValue strVirtualValue, ReferenceVirtualValue refVirtualValue, IdentifierNameSyntax identifier)
        {
            // Starts as Unknown so a variable with no evidence stays Unknown; once any flag is
            // added, the XOR at the end clears the Unknown bit, e.g. 1|4 = 5 becomes 4.
            PathFlags resultType = PathFlags.Unknown;

            if (CheckNameForKeywords(identifier))
            {
                resultType |= PathFlags.IsSuitablePathName;
            }

            if (IsContainsPathAnnotation(refVirtualValue))
            {
                resultType |= PathFlags.ContainsPathAnnotation;
            }

            // Invalid characters can sit alongside the other flags, and they alone make IsPath
            // reject the argument.
            if (IsСontainsInvalidCharacters(strVirtualValue))
            {
                resultType |= PathFlags.СontainsInvalidCharacters;
            }

            if (resultType != PathFlags.Unknown)
            {
                resultType ^= PathFlags.Unknown;
            }

            return resultType;
        }

        private bool IsСontainsInvalidCharacters(StringVirtualValue stringVirtualValue)
        {
            // True when at least one possible string value fails PathСontainsInvalidCharacters;
            // with no known values the answer is false.
            return stringVirtualValue.Values.Count > 0 && stringVirtualValue.Values.Any(PathСontainsInvalidCharacters);
        }

        private bool IsContainsPathAnnotation(ReferenceVirtualValue virtualValue)
        {
            return virtualValue.FindAnnotation(OriginType.FilePath) != null;
        }

        private bool CheckNameForKeywords(IdentifierNameSyntax argExpression)
        {
            // e.g. sourceDirectory becomes sourcedirectory and matches; because this is a
            // substring test, any name containing dir, such as redirectUrl, also matches.
            var name = argExpression.Identifier.Text.ToLower();

            foreach (var suffix in _suitableWordInStringName)
            {
                var answWord = suffix.ToLower();
                if (name.Contains(answWord))
                    return true;
            }

            return false;
        }

        private bool PathСontainsInvalidCharacters(string path)
        {
            // A null string value counts as invalid.
            if (path == null)
                return true;

            // Path.GetInvalidPathChars gives the set for the platform the analyzer runs on.
            if (path.Any(p => Path.GetInvalidPathChars().Any(invP => invP.Equals(p))))
                return true;

            // Splits on the platform's directory separator, a backslash on Windows and a slash
            // elsewhere, then trims ~ and : from both ends of the first segment, so a drive such
            // as C: becomes C.
            var dirs = path.Split(Path.DirectorySeparatorChar);
            dirs[0] = dirs[0].Trim('~', ':');

            // A segment is rejected if it is empty or whitespace only, or if it holds an invalid
            // file-name character; e.g. on Windows C:\temp\a.txt passes, while C:\temp\ fails on
            // its trailing empty segment.
            foreach (var dir in dirs)
            {
                if (!string.IsNullOrEmpty(dir.Trim()))
                {
                    if (!dir.Any(c => Path.GetInvalidFileNameChars().Any(invPath => invPath.Equals(c))))
                        continue;
                }

                return true;
            }

            return false;
        }
    }
}
