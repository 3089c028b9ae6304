/*
 * Flattens the attribute lists on a property-like declaration into one new list in source order; a
 * declaration with no attributes yields an empty list.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

internal static class BasePropertyDeclarationExtension
{
    public static List<AttributeSyntax> GetAllAttributes(this BasePropertyDeclarationSyntax method)
    {
        return method.AttributeLists.SelectMany(attribute => attribute.Attributes).ToList();
    }
}
