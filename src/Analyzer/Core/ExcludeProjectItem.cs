/*
 * Holds one project exclusion from a config line. The pattern captures the name, the constructor
 * strips its quotes and keeps it as RuleCode, and Dump writes the line back.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// A project left out of the analysis, by name: "//V_EXCLUDE_PROJECT MyProject.Tests".
    /// </summary>
    public class ExcludeProjectItem : ConfigItemBase
    {
        public const string ProjectGroup = "project";

        /// <summary>
        /// The group starts at the first non-space character and its lazy match leaves trailing
        /// whitespace out, so "//V_EXCLUDE_PROJECT  A.Tests  " captures A.Tests.
        /// </summary>
        public static readonly string ExcludeProjectPattern = @"^\s*//V_EXCLUDE_PROJECT\s+(?<" + ProjectGroup + @">\S.*?)\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.ExcludeProject;

        public string ExcludeProject { get; }

        public ExcludeProjectItem(string excludeProject)
        {
            // Every double quote is removed, not only the enclosing ones: "\"A.Tests\"" becomes
            // A.Tests.
            ExcludeProject = excludeProject.Replace("\"", "");
            RuleCode = ExcludeProject;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj) => obj is ExcludeProjectItem otherItem && otherItem.ExcludeProject == ExcludeProject;

        public override int GetHashCode() => base.GetHashCode();

        public override string Dump() => "//V_EXCLUDE_PROJECT " + ExcludeProject;
    }
}
