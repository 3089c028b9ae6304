using System;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Named lists that a rule class can be put on with ProjectAnalyzerRulesListAttribute.
    /// </summary>
    public static class ProjectAnalyzerRulesList
    {
        public enum RulesListNames
        {
            Dataflow,
        }
    }

    /// <summary>
    /// Marks a rule class as a member of the named rules list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ProjectAnalyzerRulesListAttribute : Attribute
    {
        public ProjectAnalyzerRulesListAttribute(ProjectAnalyzerRulesList.RulesListNames listName)
        {
            ListName = listName;
        }

        public ProjectAnalyzerRulesList.RulesListNames ListName { get; }
    }
}
