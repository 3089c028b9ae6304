using System;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Marker attribute applied to rule classes; like DisableRule it carries no members of its own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ExportClassAttribute : Attribute {}
}
