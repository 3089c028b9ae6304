using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V3144CSharpRule : ISingleErrorCodeRule, IVisitCompilationUnitRule
	{
		public string ErrorCode => "V3144";
		public uint Level => 1;
		public uint CWEId => 0;
		public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

		private const string SPDXIdentifier = "SPDX-License-Identifier";
		private const string RegexSpaceTemplate = @"[\s*/]+";

		public void VisitCompilationUnit(SemanticModelAdapter model, VisitInfo visitInfo, CompilationUnitSyntax node, AnalysisResults results)
		{
			// Header comments come from the first using's leading trivia, or from the first
			// member's when that holds no comment. When the unit has neither usings nor members,
			// the fallback below searches every trivia in the file.
			IEnumerable<SyntaxTrivia>? trivias = null;

			if (node.Usings.Any())
			{
				trivias = node.Usings.First().GetLeadingTrivia();
			}
			
			if ( trivias == null
				|| !trivias.Any(triv => triv.IsKind(SyntaxKind.SingleLineCommentTrivia) || triv.IsKind(SyntaxKind.MultiLineCommentTrivia))
				)
			{
				if ( node.Members.Any() )
				{
					trivias = node.Members.First().GetLeadingTrivia();
				}
			}

			trivias ??= node.DescendantTrivia();

			trivias = trivias.Where(triv => triv.IsKind(SyntaxKind.SingleLineCommentTrivia) || triv.IsKind(SyntaxKind.MultiLineCommentTrivia));
			if (!trivias.Any())
				return;



			TextSpan weakCase = new TextSpan();

			List<(string, int)> comments = [];
			// Each comment text is paired with its index among the filtered comments, and that
			// index later picks its trivia back out with ElementAt.
			for (int i = 0; i < trivias.Count(); i++)
			{
				comments.Add((trivias.ElementAt(i).ToFullString(), i));
			}

			var SPDXComments = comments.Where(x => Regex.IsMatch(x.Item1, SPDXIdentifier, RegexOptions.IgnoreCase));

			// Maps an offset in the joined comment text back to the source by subtracting comment
			// lengths from the end until the running end is at or before the match. With comments
			// of lengths 10 and 20 and a match at 15, the end drops from 30 to 10, so the match
			// lies in the second comment at offset 5 from its start.
			TextSpan GetLicSpanFromCommentsConjoint(Match licMatch, String commentsConjoint, IEnumerable<SyntaxTrivia> trivias)
			{
				int step = licMatch.Index;
				int commentInd = trivias.Count() - 1;
				int commentsIndex = commentsConjoint.Length;
				
				while (step < commentsIndex)
				{
					commentsIndex -= trivias.ElementAt(commentInd).Span.Length;
					commentInd--;
				}
				commentInd++;
				
				return new TextSpan(trivias.ElementAt(commentInd).Span.Start + (step - commentsIndex), licMatch.Length);
			}

			if (SPDXComments.Any())
			{
				for(int i = 0; i < SPDXComments.Count(); i++)
				{
					var str = SPDXComments.ElementAt(i).Item1;
					int commentIndex = SPDXComments.ElementAt(i).Item2;

					if (str.Contains("\n"))
					{
						int idStart = Regex.Match(str, SPDXIdentifier, RegexOptions.IgnoreCase).Index;
						int lineStart = str.LastIndexOf('\n', idStart) + 1;
						int lineEnd = str.IndexOf('\n', idStart);
						str = lineEnd < 0 ? str.Substring(lineStart) : str.Substring(lineStart, lineEnd - lineStart);
					}
					
					var strongMatch = StrongIdRegex.Match(str);
					if (strongMatch.Success)
					{
						// The offset is looked up in the whole comment rather than the cut line,
						// and the span is one character long because AppendError only needs its
						// start line.
						var span = new TextSpan(trivias.ElementAt(commentIndex).Span.Start + SPDXComments.ElementAt(i).Item1.IndexOf(strongMatch.Value), 1);
						AppendError(node, span, AnalyzerResources.V3144Message, Level, results);
						return;
					}

					var weakMatch = WeakIdRegex.Match(str);
					if (weakMatch.Success)
					{
						if (weakCase == new TextSpan())
						{
							weakCase = new TextSpan(trivias.ElementAt(commentIndex).Span.Start + SPDXComments.ElementAt(i).Item1.IndexOf(weakMatch.Value), 1);
						}
					}
				}
			}

			var builder = new StringBuilder();
			// Comments are joined with no separator, so each comment's offset in the flat text is
			// the sum of the earlier comment lengths, which the span mapping above depends on.
			foreach(var value in comments)
				builder.Append(value.Item1);

			var commentsFlat = builder.ToString();
			if (TryGetLicenses(commentsFlat, out var licenses))
			{
				foreach (var lic in licenses)
				{
					if (lic.Item2)
					{
						var span = GetLicSpanFromCommentsConjoint(lic.Item1, commentsFlat, trivias);
						AppendError(node, span, AnalyzerResources.V3144Message, Level, results);
						return;
					}
					else if (weakCase == new TextSpan())
					{
						weakCase = GetLicSpanFromCommentsConjoint(lic.Item1, commentsFlat, trivias);
					}
				}
			}
			

			if (weakCase != new TextSpan())
			{
				// Weak copyleft is reported with its own message at level 2 rather than the rule's
				// Level.
				AppendError(node, weakCase, AnalyzerResources.V3144Message_WeakCopyleft, 2, results);
			}
		}

		private void AppendError(SyntaxNode node, TextSpan span, string msg, uint lvl, AnalysisResults results)
		{
			// Only the 1-based line where the span starts is reported.
			var loc = Location.Create(node.SyntaxTree, span).GetLineSpan();
			var line = loc.StartLinePosition.Line + 1;

			results.AppendError(this, new[] { line }, msg, "", lvl);
		}

		/// <summary>
		/// RegexSpaceTemplate lets words be split by spaces, asterisks or slashes, so names wrapped
		/// across comment lines with prefixes such as * or // still match. The lookbehind keeps
		/// Lesser or Library General Public License out of the strong list.
		/// </summary>
		private static string[] StrongLicensePatterns =
		[
			$@"(?<!Lesser{RegexSpaceTemplate}|Library{RegexSpaceTemplate})General{RegexSpaceTemplate}Public{RegexSpaceTemplate}License",
			$@"(Reciprocal){RegexSpaceTemplate}Public{RegexSpaceTemplate}License",
			$@"Open{RegexSpaceTemplate}Software{RegexSpaceTemplate}License"
		];
		private static string[] WeakLicensePatterns =
		[
			$@"(Lesser|Library){RegexSpaceTemplate}General{RegexSpaceTemplate}Public{RegexSpaceTemplate}License",
			$@"(Mozilla|Common|Eclipse){RegexSpaceTemplate}Public{RegexSpaceTemplate}License",
			$@"Computer{RegexSpaceTemplate}Associates{RegexSpaceTemplate}Trusted{RegexSpaceTemplate}Open{RegexSpaceTemplate}Source{RegexSpaceTemplate}License"
		];
		private readonly static string[] StrongCopyleftIDs =
		[
			"(GPL|AGPL|OSL|RPL|EUPL)",
      "AGPL-1.0-only", "AGPL-1.0-or-later", "AGPL-3.0-only", "AGPL-3.0-or-later",
			"AGPL-1.0", "AGPL-3.0", "CNRI-Python-GPL-Compatible", "GPL-1.0-only",
			"GPL-1.0-or-later", "GPL-2.0-only", "GPL-2.0-or-later", "GPL-3.0-only",
			"GPL-3.0-or-later", "NGPL", "SMAIL-GPL", "GPL-1.0", "GPL-2.0", "GPL-3.0", "GPL-2.0-with-autoconf-exception",
			"GPL-2.0-with-bison-exception", "GPL-2.0-with-classpath-exception", "GPL-2.0-with-font-exception", 
			"GPL-2.0-with-GCC-exception", "GPL-3.0-with-autoconf-exception", "GPL-3.0-with-GCC-exception", 
			"EUPL-1.0", "EUPL-1.1", "EUPL-1.2", "NPOSL-3.0", "OSL-1.0", "OSL-1.1", "OSL-2.0", "OSL-2.1", "OSL-3.0", 
			"RPL-1.1", "RPL-1.5", "SSPL-1.0"
		];
		private readonly static string[] WeakCopyleftIDs =
		[
			"(LGPL|MPL|CDDL|EPL)",
			"LGPL-2.0-only", "LGPL-2.0-or-later", "LGPL-2.1-only", 
			"LGPL-2.1-or-later", "LGPL-3.0-only", "LGPL-3.0-or-later", "LGPL-2.0", "LGPL-2.1", "LGPL-3.0", "MPL-1.0", "MPL-1.1", "MPL-2.0", "MPL-2.0-no-copyleft-exception", 
			"CDDL-1.0", "CDDL-1.1", "CATOSL-1.1", "CPL-1.0", "Artistic-2.0", 
			"EPL-1.0", "EPL-2.0"
		];

		/// <summary>
		/// The lookarounds reject an ID touching a hyphen or underscore, so in GPL-2.0-only the
		/// bare GPL cannot stop at the hyphen and only the full ID matches.
		/// </summary>
		private static readonly Regex StrongIdRegex = new(@"\b(?<![_-])(" + string.Join("|", StrongCopyleftIDs) + @")(?![-_])\b",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static readonly Regex WeakIdRegex = new(@"\b(" + string.Join("|", WeakCopyleftIDs) + @")\b",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// These combine license names and IDs for scanning the joined text, and their hits must
		/// also pass Score.
		/// </summary>
		private static readonly Regex StrongCopyleftRegex = new(@"\b(" + string.Join("|", StrongLicensePatterns)
			 + "|" + string.Join("|", StrongCopyleftIDs) + @")\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static readonly Regex WeakCopyleftRegex = new(@"\b(" + string.Join("|", WeakLicensePatterns)
			+ "|" + string.Join("|", WeakCopyleftIDs) + @")\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		// Context scoring

		const int _contextRangeBeforeLic = 180;
		/// <summary>
		/// The window starts 180 characters before the match and spans 315 in all, so the 135 after
		/// it are counted from the match's start, not its end.
		/// </summary>
		const int _contextRangeAfterLic = 135;

		static string[] _strongContextPatterns =
		[
			"licensed under", "license block", "the contents of this file are subject to the",
			"under the terms", "under the gnu", "subject to the terms",
			"dual licensed", "http://www.gnu.org/licenses/", "released under",
			"permission is hereby granted",
			"distributed under the",
			"with or without modification",
			"provided that the following conditions",
			"in no event shall",
			"without warranty",
			"license.txt",
			"fitness for a particular purpose",
			"published by the free software foundation",
			"you can redistribute it and/or modify",
			"you may not use this file except in compliance",
			"provided under the terms",
			"applies to any original work",
			"placed the following licensing notice"
		];
    const float _strongWeight = 2.5f;
    static string[] _mediumContextPatterns =
		[
			"gnu lesser", "gnu general", "see the license", "copy of the license", "free software",
			"this file is part of", "terms and conditions", "copyright", "distribute", "license is the same of",
			"this library is free software", "the license is the same of",
			"you can obtain one at"
		];
    const float _mediumWeight = 1f;
    static string[] _lowContextPatterns =
		[
			"terms", "conditions", "permission", "grant",  "license", "compliance",
      "restrictions", "version", @"v\."
		];
    const float _lowWeight = 0.5f;
    static string[] _negativePatterns =
		[
			"allows", "you can", "maybe", "may be", "may use", "we use", "for example",
			"like", "basically", "this means", "in other words", "note that", "compatible with", "works with",
			"you should have received",
			"not",
			"mit license", "permissive",
			"along with this program",
			"alternatively",
			"may be used under the terms of either the"
		];
    const float _negativeWeight = 1.5f;
    const float _threshold = 5f;

    public static double Score(string text, int licenseIndex)
		{
			if (string.IsNullOrWhiteSpace(text)) return 0;

			text = text.ToLowerInvariant();
			double score = 0;

			score += CountMatchesWithPosContext(text, _strongContextPatterns, licenseIndex) * _strongWeight;
			score += CountMatchesWithPosContext(text, _mediumContextPatterns, licenseIndex) * _mediumWeight;
			score += CountMatchesWithPosContext(text, _lowContextPatterns, licenseIndex) * _lowWeight;
			score -= CountMatchesWithPosContext(text, _negativePatterns, licenseIndex) * _negativeWeight;

			if (Regex.IsMatch(text, @"\b(19|20)\d{2}\b")) score += 1;
			if (text.Contains("©") || text.Contains("(c)")) score += 1.5;

			return score;
		}

		private static float CountMatchesWithPosContext(string text, string[] patterns, int licensePosIndex)
		{
			float count = 0;
			foreach (var pattern in patterns)
			{
				// Each pattern counts at most once, at its first occurrence as an unanchored
				// substring, scoring 1 if it starts before the license offset and 0.5 otherwise.
				var match = Regex.Match(text, pattern.Replace(" ", RegexSpaceTemplate));
				if (match.Success)
				{
					if (match.Index < licensePosIndex)
					{
						count += 1;
					}
					else
					{
						count += 0.5f;
					}
				}
			}
			return count;
		}

		// Returns all comment blocks with copyleft licenses.
		private bool TryGetLicenses(string text, out List<(Match, bool)> lics)
		{
			var licenses = new List<(Match, bool)>();

			// these functions checks all matches and tries to check the context surrounded the match
			// to find whether the license are being used or not.
			void ScoringMatches(MatchCollection copyleftMatches, bool isStrongMathes, float threshold = _threshold)
			{
				foreach (Match match in copyleftMatches)
				{
					int startIndex = match.Index - _contextRangeBeforeLic;
					int length = _contextRangeBeforeLic + _contextRangeAfterLic;

					// A match at index 50 in a 200-character text gives a start of -130, so the
					// length shrinks to 185 and the window becomes characters 0 to 184.
					if (startIndex < 0)
					{
						length += startIndex;
						startIndex = 0;
					}
					// Trims a window that would run past the end of the text.
					if (startIndex + length >= text.Length)
					{
						length = text.Length - startIndex;
					}

					string context = text.Substring(startIndex, length);
					if (Score(context, match.Index - startIndex) >= threshold)
					{
						licenses.Add((match, isStrongMathes));
					}
				}
			}

			// Strong hits are added first, and the caller relies on this order to report them
			// ahead of weak ones.
			ScoringMatches(StrongCopyleftRegex.Matches(text), true, _threshold);
			ScoringMatches(WeakCopyleftRegex.Matches(text), false, _threshold);

			lics = licenses;
			// The out list is always assigned, and it is empty when nothing scored high enough.
			return lics.Count > 0;
		}
	}
}
