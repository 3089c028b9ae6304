/*
 * Declares a memberless attribute that may be placed only on classes.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DisableRuleAttribute : Attribute {}
}
