/*
 * Wraps either a method or an operator declaration in one shape, copying its name token, return
 * type, parameters, attributes and body, so both kinds can be read through the same fields.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using CSharp = Microsoft.CodeAnalysis.CSharp;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class GeneralDeclarationSyntax
{
    public readonly SyntaxToken Identifier;
    public readonly CSharp.Syntax.TypeSyntax ReturnType;
    public readonly CSharp.Syntax.ParameterListSyntax ParameterList;
    public readonly SyntaxNode Sender;
    private CSharp.CSharpSyntaxNode? _body;
    public readonly List<CSharp.Syntax.AttributeSyntax> AllAttributes;
    public CSharp.CSharpSyntaxNode? Body
    {
        get => _body;
        set
        {
            // A null assignment is ignored, so once a body is set it can't be cleared; the
            // previous value stays.
            if(value is not null)
            {
                _body = value;
            }
        }
    }


    public GeneralDeclarationSyntax(
        CSharp.Syntax.MethodDeclarationSyntax node)
    {
        Identifier = node.Identifier;
        // A block body is taken first, then an expression body; a declaration with neither leaves
        // the body null.
        _body = (CSharp.CSharpSyntaxNode)node.Body ?? node.ExpressionBody;
        ReturnType = node.ReturnType;
        ParameterList = node.ParameterList;
        AllAttributes = node.GetAllAttributes();
        Sender = node;
    }

    public GeneralDeclarationSyntax(
        CSharp.Syntax.OperatorDeclarationSyntax node)
    {
        // Operators have no identifier, so the operator token stands in for the name.
        Identifier = node.OperatorToken;
        _body = (CSharp.CSharpSyntaxNode)node.Body ?? node.ExpressionBody;
        ReturnType = node.ReturnType;
        ParameterList = node.ParameterList;
        AllAttributes = node.GetAllAttributes();
        Sender = node;
    }

    /// <summary>
    /// Leaves every field at its default and can only be called from inside this class.
    /// </summary>
    private GeneralDeclarationSyntax()
    {
    }
}
