/*
 * Holds a //V_EVBENOR_ANNOTATIONS entry: the path of an annotations file and the type of config
 * that declared it, with an optional ErrorMessage. The pattern captures a language group and a
 * path group, but the item stores only the path, and Dump always writes the language as csharp.
 * The first constructor sets RuleCode to the pattern. The second also carries an error message and
 * leaves RuleCode as the base class sets it. Equality ignores the error message.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class UserAnnotationsItem : ConfigItemBase
    {
        /// <summary>
        /// The language group is greedy, so it keeps any spaces around the value and extends to the
        /// last ", path:" on the line; for "language: cs , path:p" it captures " cs " and the path
        /// "p".
        /// </summary>
        public static readonly string UserAnnotationsPattern =
            @"//V_EVBENOR_ANNOTATIONS\s*,\s*language:(?<" + LangGroup + @">.+)\s*,\s*path:(?<"
            + PathGroup + ">.+)$";

        public const string PathGroup = "PathToAnnotations";
        public const string LangGroup = "Language";

        public string PathToAnnotations { get; }

        public readonly EVBENORRulesConfig.EVBENORConfigType TypeEVBENORConfig;

        public override ConfigItemType TypeItem => ConfigItemType.UserAnnotationsCS;

        public string? ErrorMessage { get; set; } = null;

        public UserAnnotationsItem(string pathToAnnotations, EVBENORRulesConfig.EVBENORConfigType typeEVBENORConfig)
        {
            PathToAnnotations = pathToAnnotations;
            TypeEVBENORConfig = typeEVBENORConfig;
            RuleCode = UserAnnotationsPattern;
        }

        public UserAnnotationsItem(string pathToAnnotations,
                                   EVBENORRulesConfig.EVBENORConfigType typeEVBENORConfig,
                                   string? errorMessage)
        {
            // RuleCode is not assigned here, unlike in the first constructor.
            PathToAnnotations = pathToAnnotations;
            TypeEVBENORConfig = typeEVBENORConfig;
            ErrorMessage = errorMessage;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as UserAnnotationsItem;
            if (otherItem is null)
                return false;

            // There is no reference shortcut, and ErrorMessage is not compared, so an item with an
            // error equals an error-free one with the same path and config type.
            return otherItem.PathToAnnotations == PathToAnnotations
                   && otherItem.TypeEVBENORConfig == TypeEVBENORConfig;
        }

        public override int GetHashCode() =>
            (PathToAnnotations?.GetHashCode() ?? 0) ^ TypeEVBENORConfig.GetHashCode();

        public override string Dump()
        {
            // A null path writes nothing, which also guards the concatenation below.
            if (PathToAnnotations == null)
                return "";
            // The language is fixed to csharp, whatever was captured when the line was read.
            return "//V_EVBENOR_ANNOTATIONS, " + "language:csharp" + ", path:"
                   + PathToAnnotations;
        }
    }
}
