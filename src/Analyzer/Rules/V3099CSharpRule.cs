/*
 * Checks GetObjectData bodies in ISerializable classes and structs and reports serialized members
 * that the body never uses. Members with initializers, members of non-serializable type, and
 * fields tied to used properties or methods are excluded. The visit finds the enclosing type and
 * loads base info at level 2. ApplyRuleV3099 then collects the flagged declaration nodes.
 * CreateMessages turns them into a length-limited name list and the lines to report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using static Microsoft.CodeAnalysis.CSharp.SyntaxKind;
using static BelraVex.ObmeRix.Analyzer.Rules.Base.GetObjectDataUtils;
using static BelraVex.ObmeRix.Analyzer.Rules.Base.SerializationUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public sealed class V3099CSharpRule : SerializationCSharpBaseRule, IVisitMethodDeclarationRule
{
    /// <summary>
    /// Only the first five flagged members are considered for the message and lines.
    /// </summary>
    private const int MaxErrorMemberCount = 5;
    /// <summary>
    /// The limit is checked before each name is appended; the divider is not counted, so text can
    /// run up to two characters past it.
    /// </summary>
    private const int MaxMessageLength = 200;

    public override string ErrorCode => "V3099";
    public override uint CWEId => 684;

    public void VisitMethodDeclaration(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        MethodDeclarationSyntax node,
        AnalysisResults results)
    {
        ApplySerializationRule(model, node, results);
    }

    private void ApplySerializationRule(
        SemanticModelAdapter model,
        MethodDeclarationSyntax node,
        AnalysisResults results)
    {
        // Only methods inside a class or struct declaration found by UpToKind are checked;
        // otherwise nothing is reported.
        if (node.UpToKind(SyntaxKind.ClassDeclaration, SyntaxKind.StructDeclaration) is not TypeDeclarationSyntax typeDecl)
            return;

        if (!TryGetBaseInfo(model, typeDecl, 2))
            return;

        if (ApplyRuleV3099(model, node, out var errorNodes))
        {
            // If any flagged node's symbol is not in typeMembers, the inherited level is raised
            // before reporting.
            if (errorNodes.Any(errNode => !typeMembers.Contains(model.GetSymbol(errNode)!)))
                SyntaxNodeUtils.IncreaseWarningLevel(ref level);

            var errorMessage = CreateMessages(node, typeDecl, errorNodes, out List<int> errorLines);
            results.AppendError(this, errorLines, errorMessage);
        }
    }

    private bool ApplyRuleV3099(SemanticModelAdapter model, MethodDeclarationSyntax node, out IEnumerable<SyntaxNode> errorNodes)
    {
        // On every false path errorNodes stays null, and the caller reads it only after a true
        // result.
        errorNodes = null!;

        if (node.Body == null)
            return false;

        if (!model.IsGetObjectDataMethod(node))
            return false;

        // A body that only throws is skipped.
        if (IsOnlyThrowStatementAtBody(node))
            return false;

        if (!ImplementISerializable(true))
            return false;

        errorNodes = GetDeclsNonSerializedAtGetObjectData(model, node);

        return errorNodes.Any();
    }

    private IEnumerable<SyntaxNode> GetDeclsNonSerializedAtGetObjectData(SemanticModelAdapter model, MethodDeclarationSyntax node)
    {
        // Extern members are dropped from the full member set.
        IEnumerable<ISymbol> membersWithExtern = GetAllMembers(model, typeMembers, typeSmb!)
            .Where(smb => !smb.IsExtern);

        List<SyntaxNode> decsUsedMethod = GetDecsUsedAtGetObjectData(model, node);

        // Serialized members become declaration nodes, and those used in the method are removed.
        // Only nodes without an initializer and with a serializable type are kept. HasInitializer
        // returns null for other kinds, and null == false is false, so those nodes drop out too.
        IEnumerable<SyntaxNode> uninitializedTypeDecl =
            membersWithExtern.GetSerializedMembers()
                            .Select(SerializationUtils.GetNodeDeclaration)
                            .Except(decsUsedMethod)
                            .Where(memDecl => HasInitializer(memDecl!) == false && model.GetTypeSymbol(memDecl)!.IsSerializableType() == true);

        // A property or method used in the body counts its associated fields as used.
        IEnumerable<VariableDeclaratorSyntax> decsFieldsInit = from decl in decsUsedMethod
                                                               where decl.IsKind(PropertyDeclaration) || decl.IsKind(MethodDeclaration)
                                                               from field in model.GetAssociatedFields(decl)
                                                               select field;

        // Except also removes duplicate nodes from the result.
        return uninitializedTypeDecl.Except(decsFieldsInit);
    }

    /// <summary>
    /// Returns true or false for variable declarators and properties, and null for any other node
    /// kind.
    /// </summary>
    private static bool? HasInitializer(SyntaxNode node)
    {
        bool? hasInitializer = null;

        if (node.IsKind(VariableDeclarator))
            hasInitializer = (node as VariableDeclaratorSyntax)!.Initializer != null;
        else if (node.IsKind(PropertyDeclaration))
            hasInitializer = (node as PropertyDeclarationSyntax)!.Initializer != null;

        return hasInitializer;
    }

    private string CreateMessages(
        MethodDeclarationSyntax node,
        TypeDeclarationSyntax typeDecl,
        IEnumerable<SyntaxNode> errorNodes,
        out List<int> errorLines)
    {
        // The method identifier's line always comes first.
        errorLines = [node.Identifier.GetLineNumber()];

        errorNodes = errorNodes.Take(MaxErrorMemberCount);

        var line = string.Format(AnalyzerResources.V3099Message, typeDecl.Identifier.ValueText);

        var messageChunks = new StringBuilder(line + ": ");

        string[] names = errorNodes.Select(GetMemberName).ToArray();

        byte counter = 0;
        // Example: with names a, b and c, where only a and b fit, the builder holds "msg: a, b, ".
        for (int index = 0; index < names.Length; index++)
        {
            if (messageChunks.Length + names[index].Length > MaxMessageLength)
                break;

            var divider = index == names.Length - 1 ? "." : ", ";

            messageChunks.Append(names[index] + divider);
            ++counter;
        }

        // If not even the first name fits, the message is just the formatted line plus a period.
        if (counter == 0)
            return line + ".";

        // When the list was cut short, the last appended divider is ", ". Removing from the last
        // comma onward and adding "..." turns "msg: a, b, " into "msg: a, b...".
        if (counter != names.Length)
        {
            int commaIndex = messageChunks.ToString().LastIndexOf(',');
            messageChunks.Remove(commaIndex, messageChunks.Length - commaIndex);
            messageChunks.Append("...");
        }

        // Member lines are added only when every flagged node is in the method's file, and only
        // for the names that made it into the message.
        if (errorNodes.All(errorNode => Equals(errorNode.SyntaxTree.FilePath, node.SyntaxTree.FilePath)))
            errorLines.AddRange(errorNodes.Take(counter).Select(GetMemberLineNumber));

        return messageChunks.ToString();
    }

    /// <summary>
    /// A variable declarator gives its identifier line, and any other node is read as a property
    /// declaration.
    /// </summary>
    private static int GetMemberLineNumber(SyntaxNode node)
    {
        return node.IsKind(VariableDeclarator)
                    ? (node as VariableDeclaratorSyntax)!.Identifier.GetLineNumber()
                    : (node as PropertyDeclarationSyntax)!.Identifier.GetLineNumber();
    }

    /// <summary>
    /// This uses the same split as GetMemberLineNumber, so names and lines stay aligned by
    /// position.
    /// </summary>
    private static string GetMemberName(SyntaxNode node)
    {
        return node.IsKind(VariableDeclarator)
                    ? (node as VariableDeclaratorSyntax)!.Identifier.ValueText
                    : (node as PropertyDeclarationSyntax)!.Identifier.ValueText;
    }
}
