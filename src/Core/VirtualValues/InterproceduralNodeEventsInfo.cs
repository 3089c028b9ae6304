using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// A node of frequently executed code that reaches source code in another member (a call, a
/// construction or a property read), with the events that the data-flow engine tracked there and
/// the node's own frequency.
/// </summary>
public class InterproceduralNodeEventsInfo
{
    public InterproceduralNodeEventsInfo(SyntaxNode interproceduralNode, IEnumerable<IEvent> events, float interproceduralNodeFrequency)
    {
        InterproceduralNode = interproceduralNode;
        Events = events?.ToList() ?? new List<IEvent>();
        InterproceduralNodeFrequency = interproceduralNodeFrequency;
    }

    public SyntaxNode InterproceduralNode { get; }

    public IReadOnlyList<IEvent> Events { get; }

    public float InterproceduralNodeFrequency { get; }

    /// <summary>
    /// The name of the member that the node reaches: the called method, the created type or the read property.
    /// </summary>
    public string InterprocNodeName => InterproceduralNode switch
    {
        InvocationExpressionSyntax invocation => Name(invocation.Expression),
        ObjectCreationExpressionSyntax creation => Name(creation.Type),
        MemberAccessExpressionSyntax access => access.Name.Identifier.ValueText,
        _ => InterproceduralNode?.ToString(),
    };

    /// <summary>
    /// What the node does to reach the member, as the messages word it.
    /// </summary>
    public string InterprocNodeKindAsString => InterproceduralNode switch
    {
        InvocationExpressionSyntax => "method",
        BaseObjectCreationExpressionSyntax => "constructor",
        _ => "property",
    };

    private string Name(SyntaxNode node) => node switch
    {
        MemberAccessExpressionSyntax access => access.Name.Identifier.ValueText,
        MemberBindingExpressionSyntax binding => binding.Name.Identifier.ValueText,
        QualifiedNameSyntax qualified => qualified.Right.Identifier.ValueText,
        SimpleNameSyntax simple => simple.Identifier.ValueText,
        _ => node.ToString(),
    };
}
