/*
 * Checks that each string.Format call under src whose first argument is a V-numbered
 * AnalyzerResources message passes as many further arguments as that message needs. Every source
 * file is parsed and searched for such calls. Each mismatch is collected with its file and line,
 * so one failure lists them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelraVex.ObmeRix;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// The rule messages in AnalyzerResources.resx against the calls that format them.
/// </summary>
public class RuleMessagesTests
{
    [Fact]
    public void Every_rule_message_formatted_in_the_code_uses_exactly_the_arguments_its_caller_passes()
    {
        var root = AppContext.BaseDirectory;
        // Climbs from the test output directory to the folder that holds src/ObmeRix_Cmd.csproj.
        while (!File.Exists(Path.Combine(root, "src", "ObmeRix_Cmd.csproj")))
            root = Path.GetDirectoryName(root);
        var wrong = new List<string>();

        foreach (var file in Directory.GetFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories))
            foreach (var call in CSharpSyntaxTree.ParseText(File.ReadAllText(file)).GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>())
            {
                var arguments = call.ArgumentList.Arguments;
                if (call.Expression.ToString() != "string.Format" || arguments.Count == 0
                    || arguments[0].Expression is not MemberAccessExpressionSyntax { Expression: IdentifierNameSyntax { Identifier.Text: "AnalyzerResources" } } key
                    || !Regex.IsMatch(key.Name.Identifier.Text, @"^V\d"))
                    continue;
                // The item count is the highest placeholder index plus one, so "{0} and {2}" gives
                // 3. The lookbehind skips escaped "{{", and a message without placeholders gives
                // 0.
                int items = Regex.Matches(AnalyzerResources.ResourceManager.GetString(key.Name.Identifier.Text), @"(?<!\{)\{(\d+)")
                                 .Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
                // Argument zero is the format string itself, so only the rest count as items.
                if (items != arguments.Count - 1)
                    wrong.Add($"{key.Name} in {Path.GetFileName(file)}:{call.GetLocation().GetLineSpan().StartLinePosition.Line + 1}: {items} items, {arguments.Count - 1} arguments");
            }

        Assert.Empty(wrong);
    }
}
