/*
 * Represents the value-less marker //EXECUTE_CUSTOM_BUILD_COMMANDS, where the presence of the item
 * is all the information it carries. Every instance equals every other and all share one hash
 * taken from the type. Dump always writes the marker.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class ExecuteCustomBuildCommandsItem : ConfigItemBase
    {
        public const string ExecuteCustomBuildCommandsPattern = @"//EXECUTE_CUSTOM_BUILD_COMMANDS";

        public override ConfigItemType TypeItem => ConfigItemType.ExecuteCustomBuildCommands;

        public ExecuteCustomBuildCommandsItem()
        {
            RuleCode = ExecuteCustomBuildCommandsPattern;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            // The is check also accepts derived types, and with no fields to compare, any match
            // counts as equal.
            if (!(obj is ExecuteCustomBuildCommandsItem))
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return typeof(ExecuteCustomBuildCommandsItem).GetHashCode();
        }

        public override string Dump()
        {
            return ExecuteCustomBuildCommandsPattern;
        }
    }
}
