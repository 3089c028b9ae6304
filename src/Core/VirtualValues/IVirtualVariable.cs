/*
 * A tracked variable that pairs a syntax node and its owner expression with the current
 * IVirtualValue, a constant flag and a hash. The value can be swapped with ReplaceValue. Clones
 * can keep assignments or start from a default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public interface IVirtualVariable {
    SyntaxNode GetNode();
    ExpressionSyntax GetOwner();

    IVirtualValue GetValue();
    bool GetIsConstant();
    long GetHash();

    IVirtualVariable Clone();
    IVirtualVariable Clone(bool preserveAssignments);
    IVirtualVariable CloneWithDefaultValue();

    void ReplaceValue(IVirtualValue newValue);
}
