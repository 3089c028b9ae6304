/*
 * Flattens the bracketed attribute lists on a method-like declaration into one new list, so [A, B]
 * [C] yields A, B, C in source order.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

internal static class BaseMethodDeclarationExtension
{
    public static List<AttributeSyntax> GetAllAttributes(this BaseMethodDeclarationSyntax method)
    {
        return method.AttributeLists.SelectMany(attribute => attribute.Attributes).ToList();
    }
}
