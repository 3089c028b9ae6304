/*
 * Carries one analyzer warning in JSON form and converts it to and from ErrorInfo, with public
 * fields mapped to JSON keys by JsonProperty attributes. ToErrorInfo parses a JSON line, rejects
 * malformed input or invalid path characters, rewrites file paths and fills in missing line
 * hashes. Failures are logged through one static logger under a lock and returned as an ErrorInfo
 * holding only an error message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using Newtonsoft.Json;


namespace BelraVex.ObmeRix.CommonTypes
{
  public sealed class RawJson
  {
    /// <summary>
    /// Each thread lazily gets its own serializer, so ToJson can run on several threads without
    /// sharing one JsonSerializer instance.
    /// </summary>
    public static readonly System.Threading.ThreadLocal<Newtonsoft.Json.JsonSerializer> _jsonSerializer =
  new System.Threading.ThreadLocal<Newtonsoft.Json.JsonSerializer>(() => new Newtonsoft.Json.JsonSerializer());
    static readonly char[] _invalidPathChars = System.IO.Path.GetInvalidPathChars();
    static readonly Analyzer.IErrorLogger _parsingLogger = new Analyzer.ErrorLoggerToTempDirectory("PVS_ParsingError", "");

    #region properties
    [Newtonsoft.Json.JsonProperty("falseAlarm")]
    public bool FalseAlarm;
    [Newtonsoft.Json.JsonProperty("level")]
    public UInt32 Level;
    
    /// <summary>
    /// A zero hash means the hash was not supplied; ToErrorInfo then computes it from the matching
    /// line text if that text is present.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("prevLineHash")]
    public UInt32 PrevLineHash;
    [Newtonsoft.Json.JsonProperty("currLineHash")]
    public UInt32 CurrLineHash;
    [Newtonsoft.Json.JsonProperty("nextLineHash")]
    public UInt32 NextLineHash;

    [Newtonsoft.Json.JsonProperty("prevLine")]
    public string PrevLine;
    [Newtonsoft.Json.JsonProperty("currLine")]
    public string CurrLine;
    [Newtonsoft.Json.JsonProperty("nextLine")]
    public string NextLine;

    [Newtonsoft.Json.JsonProperty("cwe")]
    public UInt32 CWE;

    [Newtonsoft.Json.JsonProperty("code")]
    public string Code = String.Empty;

    [Newtonsoft.Json.JsonProperty("message")]
    public string Message = String.Empty;

    [Newtonsoft.Json.JsonProperty("positions")]
    public CompactPosition[] Positions = new CompactPosition[0];

    [Newtonsoft.Json.JsonProperty("sastId")]
    public string SAST = String.Empty;

    [Newtonsoft.Json.JsonProperty("projects")]
    public string Projects = String.Empty;
    #endregion

    public RawJson() { }

    public sealed class CompactPosition
    {
      [Newtonsoft.Json.JsonProperty("file")]
      public string FilePath { get; }

      [Newtonsoft.Json.JsonProperty("lines")]
      public List<int> Lines { get; }

      /// <summary>
      /// Lines is copied into a new list, so later changes to the passed sequence do not affect
      /// this position; a null sequence throws.
      /// </summary>
      public CompactPosition(string filePath, IEnumerable<int> lines)
      {
        FilePath = filePath;
        Lines = new List<int>(lines);
      }
    }

    /// <summary>
    /// Copies the line hashes but not the line texts, so PrevLine, CurrLine and NextLine stay null
    /// on instances built this way.
    /// </summary>
    public RawJson(ErrorInfo errorInfo) {
      Code = errorInfo.ErrorCode;
      Message = errorInfo.Message;
      FalseAlarm = errorInfo.FalseAlarmMark;
      Level = errorInfo.Level;

      CurrLineHash = errorInfo.CodeCurrent;
      NextLineHash = errorInfo.CodeNext;
      PrevLineHash = errorInfo.CodePrev;

      Positions = ConvertToCompactPositionsArray(errorInfo);

      CWE = errorInfo.CweId;
      SAST = errorInfo.SastId;
      Projects = errorInfo.GetProjectsString();
    }

    /// <summary>
    /// An ErrorInfo with no positions still yields one entry from its FileName and LineNumber.
    /// Otherwise each key/value pair from GetCompactPositions becomes one file with its line list.
    /// </summary>
    public static CompactPosition[] ConvertToCompactPositionsArray(ErrorInfo errorInfo)
    {
      if (!errorInfo.Positions.Any())
        return [
          new CompactPosition(errorInfo.FileName, [errorInfo.LineNumber])
        ];
      
      return SourceFilePositions.GetCompactPositions(errorInfo.Positions)
        .Select(positions => new CompactPosition(positions.Key, positions.Value))
        .ToArray();
    }

    public string ToJson()
    {
      var writer = new StringWriter();
      
      _jsonSerializer.Value.Serialize(writer, this);

      return writer.ToString();
    }

    public static ErrorInfo ToErrorInfo(
	    string msg,
      string analyzedSourceFilePath,
      string projectName,
      ApplicationSettings settings,
      string solutionFilePath = null,
      bool useSolutionDirAsSourceTreeRoot = false,
      bool isExplicitlySetSourceTreeRoot = false
    ) {
      #pragma warning disable CA1806
      if (!string.IsNullOrWhiteSpace(solutionFilePath))
        System.IO.Path.GetDirectoryName(solutionFilePath);
      else
        _ = string.Empty;
      #pragma warning restore CA1806

      // Keeps a non-zero stored hash. Only a zero hash with non-empty text is recomputed, from the
      // text minus trailing whitespace; for example, hash 0 with "x = 1;  " hashes "x = 1;".
      Func<string, uint, uint> getLineHash = (string line, uint hash) => (hash == 0 && !string.IsNullOrEmpty(line)) ? ErrorInfo.GetHashCodeEVBENOR(line.TrimEnd()) : hash;
      // Returns the path unchanged when settings or the path is null. Otherwise it turns forward
      // slashes into backslashes and passes the path to TransformPathToRelative with the solution
      // path and root flags.
      Func<string, string> transformToAbsolutePath = (string path) => ((settings == null) || (path == null)) ? path : SpecificCompilation.PathUtilsSpecific.TransformPathToRelative(
        path.Replace("/", "\\"), solutionFilePath, settings, useSolutionDirAsSourceTreeRoot, isExplicitlySetSourceTreeRoot);

      RawJson rawJson = null;
      string errorMessage = string.Format("An error had occurred while JSON deserialization of this analyzer message: \"{0}\".", msg);
      Exception ex = null;
      try {
        // Input that does not start with '{' after leading whitespace is rejected without
        // attempting deserialization.
        if (!msg.TrimStart().StartsWith("{")) {
          ex = new Exception(errorMessage);
        } else {
          rawJson = JsonConvert.DeserializeObject<RawJson>(msg);
          if (!ArePathsValid(rawJson)) {
            throw new Exception("The path contains incorrect characters.");
          }
        }
      } catch (Exception e) {
        // Deserialization errors and the invalid-path exception thrown above are both caught here
        // and wrapped, keeping the cause as the inner exception.
        ex = new(errorMessage, e);
      }
      if (ex is not null) {
        string analyzerLogMessage = string.Format(Resources.ErrorMessageParseCppCoreMessage, "");
        lock (_parsingLogger) { _parsingLogger.LogError(ex, analyzerLogMessage); }
        // On failure the caller still receives an ErrorInfo, carrying only the error text as its
        // message.
        return new () { Message = errorMessage };
      }

      // Line and file come from the first position. With no positions the line is 0 and the file
      // is null, and an empty lines list also gives 0.
      int lineNumber = rawJson.Positions.FirstOrDefault()?.Lines.FirstOrDefault() ?? 0;
      string file = transformToAbsolutePath(rawJson.Positions.FirstOrDefault()?.FilePath);
      
      var cwe = rawJson.CWE;
      var sast = string.Empty;
      if (!string.IsNullOrEmpty(rawJson.SAST))
        sast = rawJson.SAST;


      // Every line of every position becomes its own SourceFilePosition. With no positions, a
      // single entry with the fallback file and line is added instead.
      var sourcePositions = new SourceFilePositions();
      if (rawJson.Positions.Count() > 0)
      {
        foreach (var position in rawJson.Positions)
        {
          string currSourceFilePath = transformToAbsolutePath(position.FilePath);
          position.Lines.ForEach(line => sourcePositions.Add(new SourceFilePosition(currSourceFilePath, line)));
        }
      }
      else
      {
        sourcePositions.Add(new SourceFilePosition(file, lineNumber));
      }

      var projectNames = new System.Collections.Generic.List<string>();
      var analyzedSourceFiles = new System.Collections.Generic.List<string>();
      // For the code "Renew", both the project list and the analyzed-file list stay empty.
      if (!rawJson.Code.Equals("Renew"))
      {
        projectNames.Add(projectName);
        // Records the analyzed file only when the warning points at a different file. For example,
        // analyzing a.cpp and getting a warning located in b.h adds a.cpp in relative form. A null
        // result from TransformPathToAbsolute skips this step.
        if (!string.IsNullOrWhiteSpace(file) && !file.Equals("TRIAL RESTRICTION", EnvironmentUtils.OSDependentPathComparisonOption) && !string.IsNullOrWhiteSpace(analyzedSourceFilePath) && settings != null)
        {
          string analyzedFilePathAbsolute = System.IO.Path.GetFullPath(analyzedSourceFilePath);
          string analyzerResultFilePathAbsolute = SpecificCompilation.PathUtilsSpecific.TransformPathToAbsolute(file, solutionFilePath, settings, useSolutionDirAsSourceTreeRoot, isExplicitlySetSourceTreeRoot);
          if (analyzerResultFilePathAbsolute != null)
          {
            analyzerResultFilePathAbsolute = System.IO.Path.GetFullPath(analyzerResultFilePathAbsolute);
            if (!analyzedFilePathAbsolute.Equals(analyzerResultFilePathAbsolute, EnvironmentUtils.OSDependentPathComparisonOption))
            {
              analyzedSourceFiles.Add(SpecificCompilation.PathUtilsSpecific.TransformPathToRelative(analyzedSourceFilePath, solutionFilePath, settings, useSolutionDirAsSourceTreeRoot, isExplicitlySetSourceTreeRoot));
            }
          }
        }
      }

      var errorInfo = new ErrorInfo {
        TrialMode = false,
        LineNumber = lineNumber,
        FileName = file,
        ErrorCode = rawJson.Code,
        Message = rawJson.Message,
        FalseAlarmMark = rawJson.FalseAlarm,
        Level = rawJson.Level,
        CodeCurrent = getLineHash(rawJson.CurrLine, rawJson.CurrLineHash),
        CodeNext = getLineHash(rawJson.NextLine, rawJson.NextLineHash),
        CodePrev = getLineHash(rawJson.PrevLine, rawJson.PrevLineHash),
        AnalyzerType = AnalyzerTypeUtils.GetAnalyzerType(rawJson.Code),
        Positions = sourcePositions,
        CweId = cwe,
        SastId = sast,
        ProjectNames = projectNames,
        AnalyzedSourceFiles = analyzedSourceFiles,
      };
      
      return errorInfo;
    }

    /// <summary>
    /// An empty positions array passes. A null FilePath throws here, and ToErrorInfo catches that
    /// and reports it like any other parse error.
    /// </summary>
    private static bool ArePathsValid(RawJson rawJson)
    {
      foreach (CompactPosition position in rawJson.Positions)
      {
        if (position.FilePath.IndexOfAny(_invalidPathChars) != -1)
        {
          return false;
        }
      }

      return true;
    }
  }
}
