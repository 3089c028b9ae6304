using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    public partial class EVBENORRulesConfig
    {
        /// <summary>
        /// The config files in the user's data folder, as one global config.
        /// </summary>
        public static EVBENORRulesConfig GetGlobalRulesConfig()
            => GetRulesConfig(PathUtilsSpecific.GetGlobalRulesConfigPaths(), EVBENORConfigType.Global);

        /// <summary>
        /// The config files among the solution's items.
        /// </summary>
        public static EVBENORRulesConfig GetRulesConfig(SolutionFile solutionFile, EVBENORConfigType configType)
            => GetRulesConfig(GetEvbenorConfigsFromSolutionItems(solutionFile.SolutionItems), configType);
    }
}
