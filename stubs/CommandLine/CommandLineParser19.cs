// Stand-in: the calls of CommandLineParser 1.9 that the program makes (ParseArgumentsStrict in its
// option and verb forms, ParserSettings.MutuallyExclusive, VerbOption), over the served
// CommandLineParser 2.9.1, which does the parsing and writes the help and the errors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    /// <summary>
    /// Marks a property of a verbs object as the options of the verb named here (1.9 style).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class VerbOptionAttribute : Attribute
    {
        public VerbOptionAttribute(string longName)
        {
            LongName = longName;
        }

        public string LongName { get; }
        public string HelpText { get; set; }
    }

    public static class CommandLineParser19Extensions
    {
        extension(ParserSettings settings)
        {
            /// <summary>
            /// 2.9 always checks the mutually exclusive sets (Option.SetName), so this is always on.
            /// </summary>
            public bool MutuallyExclusive
            {
                get => true;
                set { }
            }
        }

        /// <summary>
        /// Fills the given options object from the arguments. On failure the help and the errors
        /// go to the parser's help writer and onFail is called. An option that is not given keeps
        /// the value the object had (2.9 would set an empty list).
        /// </summary>
        public static bool ParseArgumentsStrict<TOptions>(this Parser parser, string[] args, TOptions options, Action onFail)
            where TOptions : class
        {
            using var inner = CopyParser(parser, parser.Settings.HelpWriter);
            if (!Parse(inner, args, options))
            {
                onFail();
                return false;
            }

            return true;
        }

        /// <summary>
        /// The first argument names the verb. For a verb of the verbs object whose arguments parse,
        /// onVerbCommand gets the verb and its filled options; otherwise it gets the first argument
        /// and null, and onFail is called when the verb's arguments did not parse.
        /// </summary>
        public static bool ParseArgumentsStrict(this Parser parser, string[] args, object verbs,
            Action<string, object> onVerbCommand, Action onFail)
        {
            var verbName = args.FirstOrDefault() ?? string.Empty;
            var verbProperty = verbs.GetType().GetProperties()
                .FirstOrDefault(property => property.GetCustomAttribute<VerbOptionAttribute>()?.LongName == verbName);

            if (verbProperty == null)
            {
                onVerbCommand(verbName, null);
                return false;
            }

            var verbOptions = Activator.CreateInstance(verbProperty.PropertyType);
            using var silent = CopyParser(parser, helpWriter: null);
            if (!Parse(silent, args.Skip(1).ToArray(), verbOptions))
            {
                onVerbCommand(verbName, null);
                onFail();
                return false;
            }

            verbProperty.SetValue(verbs, verbOptions);
            onVerbCommand(verbName, verbOptions);
            return true;
        }

        private static Parser CopyParser(Parser parser, System.IO.TextWriter helpWriter) =>
            new(settings =>
            {
                settings.CaseSensitive = parser.Settings.CaseSensitive;
                settings.IgnoreUnknownArguments = parser.Settings.IgnoreUnknownArguments;
                settings.HelpWriter = helpWriter;
                settings.AutoVersion = false;
            });

        private static bool Parse(Parser parser, string[] args, object options)
        {
            var optionLists = options.GetType().GetProperties()
                .Select(property => (property, option: property.GetCustomAttribute<OptionAttribute>()))
                .Where(pair => pair.option != null && pair.property.PropertyType != typeof(string)
                    && typeof(IEnumerable).IsAssignableFrom(pair.property.PropertyType))
                .Select(pair => (pair.property, pair.option, value: pair.property.GetValue(options)))
                .ToList();

            var parse = typeof(Parser).GetMethods()
                .Single(method => method.Name == nameof(Parser.ParseArguments) && method.IsGenericMethodDefinition
                    && method.GetParameters().Length == 2 && method.GetParameters()[0].ParameterType.Name.StartsWith("Func"))
                .MakeGenericMethod(options.GetType());
            var factory = Delegate.CreateDelegate(typeof(Func<>).MakeGenericType(options.GetType()),
                options, typeof(CommandLineParser19Extensions).GetMethod(nameof(Self), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(options.GetType()));
            var result = parse.Invoke(parser, new object[] { factory, args });

            if ((ParserResultType)result.GetType().GetProperty(nameof(ParserResult<object>.Tag))!.GetValue(result)! != ParserResultType.Parsed)
                return false;

            foreach (var (property, option, value) in optionLists)
            {
                if (!args.Any(arg => IsOptionToken(arg, option)))
                    property.SetValue(options, value);
            }

            return true;
        }

        private static T Self<T>(T options) => options;

        private static bool IsOptionToken(string arg, OptionAttribute option) =>
            (!string.IsNullOrEmpty(option.LongName) && (arg == "--" + option.LongName || arg.StartsWith("--" + option.LongName + "=")))
            || (!string.IsNullOrEmpty(option.ShortName) && arg.Length >= 2 && arg[0] == '-' && arg[1] != '-' && arg.Substring(1).StartsWith(option.ShortName));
    }
}
