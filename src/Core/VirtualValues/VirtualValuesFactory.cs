/*
 * Builds fresh virtual values and wraps values in virtual variables. Each method picks a concrete
 * kind by testing type patterns or generic type arguments in turn. Each ends in an exception when
 * no kind matches. The pattern-based overloads copy the shape of an existing value or variable: an
 * integer keeps its Type, and a variable keeps its node, owner and constness. The syntax-based
 * overloads derive the shape from an expression's type or from the value being wrapped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public static class VirtualValuesFactory
{
    /// <summary>
    /// Dispatches on the runtime type of patternValue and returns a new default instance of the
    /// same kind; only an integer pattern passes anything on, its Type. A null pattern matches no
    /// branch and reaches the ArgumentException.
    /// </summary>
    public static T CreateDefaultVirtualValue<T>(T patternValue) where T: class, IVirtualValue
    {
        if (patternValue is IntegerVirtualValue intValue)
        {
            return new IntegerVirtualValue(intValue.Type) as T;
        }

        if (patternValue is BooleanVirtualValue)
        {
            return new BooleanVirtualValue() as T;
        }

        if (patternValue is StringVirtualValue)
        {
            return new StringVirtualValue() as T;
        }

        if (patternValue is ReferenceVirtualValue)
        {
            return new ReferenceVirtualValue() as T;
        }

        if (patternValue is DummyVirtualValue)
        {
            return new DummyVirtualValue() as T;
        }

        throw new ArgumentException("Unknown virtual value type.");
    }
    
    /// <summary>
    /// Dispatches on T itself with exact typeof equality, so T must be one of the four listed
    /// concrete classes; any other T throws. There is no DummyVirtualValue branch, so asking for
    /// one throws too.
    /// </summary>
    public static T CreateDefaultVirtualValue<T>(ExpressionSyntax expression, SemanticModelAdapter model) where T: class, IVirtualValue
    {
        var type = typeof(T);
        if (type == typeof(IntegerVirtualValue))
        {
            // The integer's type comes from the special type of the expression's type symbol in
            // the model.
            return new IntegerVirtualValue(model.GetTypeSymbol(expression).GetSpecialType()) as T;
        }

        if (type == typeof(StringVirtualValue))
        {
            return new StringVirtualValue() as T;
        }

        if (type == typeof(BooleanVirtualValue))
        {
            return new BooleanVirtualValue() as T;
        }

        if (type == typeof(ReferenceVirtualValue))
        {
            return new ReferenceVirtualValue() as T;
        }

        throw new Exception("Unsupported value type.");
    }

    /// <summary>
    /// Makes a variable of the same kind as patternVariable with the pattern's node, owner and
    /// constness, carrying the given value. Each branch casts value with as, so a value of a
    /// different kind reaches the constructor as null rather than throwing.
    /// </summary>
    public static T CreateVirtualVariable<T, F>(T patternVariable, F value)
        where T : class, IVirtualVariable
        where F : class, IVirtualValue
    {
        if (patternVariable is IntegerVariable intVariable)
        {
            return new IntegerVariable(intVariable.GetNode(),
                                       intVariable.GetOwner(),
                                       value as IntegerVirtualValue,
                                       patternVariable.GetIsConstant()) as T;
        }
        
        if (patternVariable is BooleanVariable boolVariable)
        {
            return new BooleanVariable(boolVariable.GetNode(),
                                       boolVariable.GetOwner(),
                                       value as BooleanVirtualValue,
                                       patternVariable.GetIsConstant()) as T;
        }
        
        if (patternVariable is StringVariable strVariable)
        {
            return new StringVariable(strVariable.GetNode(),
                                      strVariable.GetOwner(),
                                      value as StringVirtualValue,
                                      patternVariable.GetIsConstant()) as T;
        }
        
        if (patternVariable is ReferenceVariable refVariable)
        {
            return new ReferenceVariable(refVariable.GetNode(),
                                         refVariable.GetOwner(),
                                         value as ReferenceVirtualValue,
                                         patternVariable.GetIsConstant()) as T;
        }

        if (patternVariable is DummyVariable dummyVariable)
        {
            return new DummyVariable(
                dummyVariable.GetNode(),
                dummyVariable.GetOwner(),
                value as DummyVirtualValue,
                patternVariable.GetIsConstant()) as T;
        }

        throw new ArgumentException("Unknown virtual value type.");
    }
    
    /// <summary>
    /// Picks the variable kind from the runtime type of value, attached to the given node and
    /// owner.
    /// </summary>
    public static T CreateVirtualVariable<T, F>(F value, SyntaxNode node, ExpressionSyntax owner) 
            where T : class, IVirtualVariable 
            where F : class, IVirtualValue
    {
        if (value is IntegerVirtualValue intValue)
        {
            // Only the integer branch passes a constness flag, taken from the value's IsConstant.
            // The other branches use the three-argument constructors.
            return new IntegerVariable(node, owner, intValue, intValue.IsConstant) as T;
        }
        
        if (value is BooleanVirtualValue boolValue)
        {
            return new BooleanVariable(node, owner, boolValue) as T;
        }
        
        if (value is StringVirtualValue strValue)
        {
            return new StringVariable(node, owner, strValue) as T;
        }
        
        if (value is ReferenceVirtualValue refValue)
        {
            return new ReferenceVariable(node, owner, refValue) as T;
        }
        
        if (value is DummyVirtualValue dummyValue)
        {
            return new DummyVariable(node, owner, dummyValue) as T;
        }

        // Reached for a null value or any value kind not matched above.
        throw new ArgumentException("Unknown virtual value type.");
    }
}
