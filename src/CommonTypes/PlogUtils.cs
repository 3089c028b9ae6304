/*
 * Defines the JSON report model for analyzer warnings and its conversion to and from ErrorInfo.
 * Reading goes through the static Deserialize overloads, which use a default Newtonsoft serializer
 * and read line values exactly as stored. Writing goes through Serialize, whose shared serializer
 * indents output and installs SastPropertyExcludeResolver so zero line numbers are written as 1.
 * Per-warning configurations travel through the static AnalysisConfigurationsGlobal list:
 * AddGlobalConfigurations must run before UpdateConfigIdx, which reads the report's Configurations
 * and then clears the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BelraVex.ObmeRix.CommonTypes;

internal class SastPropertyExcludeResolver : DefaultContractResolver
{
    protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);

        // The match is by member name only, so a Line or EndLine member of any type serialized
        // with this resolver gets the wrapped provider, not just the members of Positions.
        if (member.Name.Equals(nameof(JsonEvbenorReport.Positions.EndLine)) ||
            member.Name.Equals(nameof(JsonEvbenorReport.Positions.Line)))
        {
            property.ValueProvider = new LineDefaultValueProvider(property.ValueProvider);
        }
        
        return property;
    }

    protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
    {
        // Returns the base properties unchanged, copied into a new list; no property is dropped
        // here.
        return base.CreateProperties(type, memberSerialization).ToList();
    }
    
}

internal class LineDefaultValueProvider : IValueProvider
{
    private readonly IValueProvider provider;
    private readonly int defaultValue = 1;

    public LineDefaultValueProvider(IValueProvider provider)
    {
        this.provider = provider;
    }

    public object? GetValue(object? target)
    {
        if (provider.GetValue(target) is int val  && val == 0)
        {
            return defaultValue;
        }
        return provider.GetValue(target) ?? 0;
    }

    public void SetValue(object? target, object? value)
    {
        provider.SetValue(target, value);
    }
    
}

public class JsonEvbenorReport
{
    public const int CurrentJsonReportVersion = 3;

    /// <summary>
    /// The handler is attached as the settings' Error event, so Newtonsoft reports each
    /// deserialization error to it, and the handler can mark errors as handled to let reading
    /// continue.
    /// </summary>
    public static JsonEvbenorReport Deserialize(StreamReader streamReader, EventHandler<Newtonsoft.Json.Serialization.ErrorEventArgs> eventHandler)
    {
        var serializer = JsonSerializer.CreateDefault(
            new JsonSerializerSettings
            {
                Error = eventHandler
            });

        return (JsonEvbenorReport) serializer.Deserialize(streamReader, typeof(JsonEvbenorReport));
    }

    public static JsonEvbenorReport Deserialize(StreamReader streamReader)
    {
        var serializer = JsonSerializer.CreateDefault();

        return (JsonEvbenorReport)serializer.Deserialize(streamReader, typeof(JsonEvbenorReport));
    }   
    
    public static JsonEvbenorReport Deserialize(JsonTextReader jsonTextReader)
    {
        var serializer = JsonSerializer.CreateDefault();
        return serializer.Deserialize<JsonEvbenorReport>(jsonTextReader);
    }

    private static readonly JsonSerializer _jsonSerializer =
        new()
        {
            Formatting = Formatting.Indented,
            ContractResolver = new SastPropertyExcludeResolver()
        };
    
    public void Serialize(StreamWriter streamWriter)
    {
        _jsonSerializer.Serialize(streamWriter, this);
    }

    public void AddRange(IEnumerable<ErrorInfo> errors)
    {
        foreach (var error in errors)
        {
            Warnings.Add(new Warning(error));
        }
    }

    /// <summary>
    /// The configuration of each warning added to the report being written, in the order of its
    /// warnings; AddGlobalConfigurations lists each one once and UpdateConfigIdx points the
    /// warnings at them.
    /// </summary>
    public static List<AnalysisConfiguration> AnalysisConfigurationsGlobal { get; } = [];

    public void AddGlobalConfigurations()
    {
        // Nulls are dropped and duplicates are removed with the type's default equality, keeping
        // first-seen order. An empty result becomes null, so the configurations property is left
        // out of the output.
        var configurations = AnalysisConfigurationsGlobal.Where(c => c is not null).Distinct().ToList();
        Configurations = configurations.Count > 0 ? configurations : null;
    }

    /// <summary>
    /// Sets each warning's index into the report's configurations, then empties the global list
    /// for the next report.
    /// </summary>
    public static void UpdateConfigIdx(JsonEvbenorReport report)
    {
        // Warnings and global entries are paired by position up to the shorter list, so warnings
        // past its end keep their ConfigIdx. Example: global [A, null, A] with Configurations [A]
        // gives ConfigIdx 0, null, 0. A configuration missing from Configurations gets -1 from
        // IndexOf, and a null Configurations gives null everywhere.
        for (int i = 0; i < report.Warnings.Count && i < AnalysisConfigurationsGlobal.Count; i++)
        {
            var configuration = AnalysisConfigurationsGlobal[i];
            report.Warnings[i].ConfigIdx = configuration is null || report.Configurations is null
                ? null
                : report.Configurations.IndexOf(configuration);
        }

        // The list is cleared even when no index was set, so each report starts from an empty
        // list.
        AnalysisConfigurationsGlobal.Clear();
    }

    /// <summary>
    /// Every new report defaults to the current format version; a deserialized report takes the
    /// stored value when the file sets one.
    /// </summary>
    [JsonProperty("version")]
    public int Version { get; set; } = CurrentJsonReportVersion;

    [JsonProperty("configurations", NullValueHandling = NullValueHandling.Ignore)]
    public List<AnalysisConfiguration>? Configurations { get; set; }

    /// <summary>
    /// Required.Always makes deserialization throw JsonSerializationException when warnings is
    /// missing or null. JsonPlogLoader does not count that type as a format error, so TryLoadPlog
    /// rethrows it.
    /// </summary>
    [JsonProperty("warnings", Required = Required.Always)]
    public List<Warning> Warnings { get; set; } = [];

    public class Warning
    {
        public Warning()
        {
        }

        public Warning(ErrorInfo errorInfo)
        {
            ErrorCode = errorInfo.ErrorCode;
            CweId = errorInfo.CweId;
            // An empty SastId becomes null so the sastId property is omitted; WarningToErrorInfo
            // maps it back to an empty string.
            SastId = string.IsNullOrEmpty(errorInfo.SastId) ? null : errorInfo.SastId;
            Level = errorInfo.Level;
            Message = errorInfo.Message;
            Favorite = errorInfo.Favorite;
            FalseAlarm = errorInfo.FalseAlarmMark;

            // The first position is always the error's own trimmed file and line, and only this
            // position carries navigation; the code line values are cast from uint to int.
            Positions
                .Add(new Positions(errorInfo.FileName.Trim(), errorInfo.LineNumber, new Navigation((int)errorInfo.CodePrev,
                    (int)errorInfo.CodeCurrent, (int)errorInfo.CodeNext)));

            // Extra positions that repeat the main file and line are skipped, comparing trimmed
            // paths with the platform option. Example: main a.cs:10 with positions a.cs:10,
            // b.cs:10 and a.cs:12 adds only b.cs:10 and a.cs:12.
            Positions.AddRange(errorInfo.Positions
                .Where(x => x.LineNumber != errorInfo.LineNumber ||
                            !string.Equals(
                                x.FilePath.Trim(), errorInfo.FileName.Trim(), EnvironmentUtils.OSDependentPathComparisonOption))
                .Select(num => new Positions(num.FilePath.Trim(), num.LineNumber)));

            foreach (var name in errorInfo.ProjectNames.Where(name => !string.IsNullOrWhiteSpace(name)))
            {
                ProjectNames.Add(name);
            }
        }

        [JsonProperty("code")]
        public string ErrorCode { get; set; } = string.Empty;

        [JsonProperty("cwe")]
        public uint CweId { get; set; }

        [JsonProperty("sastId", NullValueHandling = NullValueHandling.Ignore)]
        public string? SastId { get; set; } = null;

        [JsonProperty("level")]
        public uint Level { get; set; }

        [JsonProperty("positions")]
        public List<Positions> Positions { get; set; } = [];

        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;

        [JsonProperty("favorite")]
        public bool Favorite { get; set; }

        [JsonProperty("falseAlarm")]
        public bool FalseAlarm { get; set; }

        [JsonProperty("projects")]
        public List<string> ProjectNames { get; set; } = [];

        [JsonProperty("configIdx", NullValueHandling = NullValueHandling.Ignore)]
        public int? ConfigIdx { get; set; }

        public static ErrorInfo WarningToErrorInfo(Warning warning)
        {
            var result = new ErrorInfo
            {
                ErrorCode = warning.ErrorCode,
                //Odd properties copying:
                //AnalyzerType for warnings is not needed, because SARIF v.2 generator doesn't need it
                //Customer's code doesn't know about a plog version 3, so he will always read an old
                //plog and that code will run old method `ErrorInfoExtentions.GetSarifReport()`
                // Next lines will be the foolproof
                AnalyzerType =
                    AnalyzerTypeUtils.GetAnalyzerType(warning.ErrorCode),
                CweId = warning.CweId,
                SastId = string.IsNullOrEmpty(warning.SastId) ? string.Empty : warning.SastId,
                Level = warning.Level,
                Message = warning.Message,
                FalseAlarmMark = warning.FalseAlarm,
                Favorite = warning.Favorite,
                FileName = warning.Positions?.Count() > 0 && ((warning.Positions[0] is not null) && (warning.Positions[0].File is not null))
                    ? warning.Positions[0].File
                    : string.Empty,
            };

            // Every position is copied in order, and a navigation value of 0 is treated as unset.
            // A nonzero value overwrites earlier ones, so for each field the last position with a
            // nonzero value wins.
            foreach (var pos in warning.Positions)
            {
                result.Positions.Add(new SourceFilePosition(pos.File, pos.Line));

                if (pos.Navigation is not { } navigation) continue;

                if (navigation.PreviousLine != 0)
                {
                    result.CodePrev = (uint)navigation.PreviousLine;
                }

                if (navigation.CurrentLine != 0)
                {
                    result.CodeCurrent = (uint)navigation.CurrentLine;
                }

                if (navigation.NextLine != 0)
                {
                    result.CodeNext = (uint)navigation.NextLine;
                }
            }

            // LineNumber comes from the first position, which is the main position the ErrorInfo
            // constructor writes first; with no positions it is 0.
            result.LineNumber = (result.Positions.Count > 0) ? result.Positions[0].LineNumber : 0;
            foreach (var name in warning.ProjectNames)
            {
                result.ProjectNames.Add(name);
            }

            return result;
        }
    }

    public class Positions
    {
        public Positions()
        {
        }

        public Positions(string fileName, int lineNumber)
        {
            File = fileName;
            // Line and EndLine both take lineNumber. The parameterless constructor leaves them at
            // 1, which is also what a deserialized position gets when the file omits them.
            Line = EndLine = lineNumber;
        }

        public Positions(string fileName, int lineNumber, Navigation navigation): this(fileName, lineNumber)
        {
            Navigation = navigation;
        }

        [JsonProperty("file")]
        public string File { get; set; }

        [JsonProperty("line")]
        public int Line { get; set; } = 1;
        
        [JsonProperty("endLine")]
        public int EndLine { get; set; } = 1;

        /// <summary>
        /// These constructors leave Column and EndColumn null, so both are omitted from output.
        /// </summary>
        [JsonProperty("column", NullValueHandling = NullValueHandling.Ignore)]
        public int? Column { get; set; } = null;
        
        [JsonProperty("endColumn", NullValueHandling = NullValueHandling.Ignore)]
        public int? EndColumn { get; set; } = null;

        [JsonProperty("navigation", NullValueHandling = NullValueHandling.Ignore)]
        public Navigation? Navigation { get; set; } = null;
    }

    public class Navigation
    {
        public Navigation() { }

        public Navigation(int previousLine, int currentLine, int nextLine)
        {
            PreviousLine = previousLine;
            CurrentLine = currentLine;
            NextLine = nextLine;
        }

        [JsonProperty("previousLine")]
        public int PreviousLine { get; set; }

        [JsonProperty("currentLine")]
        public int CurrentLine { get; set; }

        [JsonProperty("nextLine")]
        public int NextLine { get; set; }

        [JsonProperty("columns")]
        public int Columns { get; set; }
    }
}
