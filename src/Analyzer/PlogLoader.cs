/*
 * Loads a saved analyzer report from disk into ErrorInfo items, choosing the reader by file
 * extension. Create picks a JSON, XML or raw-text loader, and TryLoadPlog then runs that loader's
 * LoadPlog. When LoadPlog throws, the loader's NeedLogLoadingException decides the outcome: a
 * format error goes to a callback and yields false, and any other exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix.Analyzer;

public abstract class AnalyzerReportLoader
{
    protected AnalyzerReportLoader(string inputLogPath)
    {
        InputLogPath = inputLogPath;
    }

    protected string InputLogPath { get; private set; }

    public static AnalyzerReportLoader Create(string inputLogPath)
    {
        // A null path makes both ?. checks yield null, which is not true, so it falls through to
        // the raw-text loader; the extension match uses the platform's path comparison option.
        if (inputLogPath?.EndsWith(".json", EnvironmentUtils.OSDependentPathComparisonOption) == true)
        {
            return new JsonPlogLoader(inputLogPath);
        }

        if (inputLogPath?.EndsWith(".plog", EnvironmentUtils.OSDependentPathComparisonOption) == true)
        {
            return new XmlPlogLoader(inputLogPath);
        }

        return new RawLogLoader(inputLogPath);
    }

    public bool TryLoadPlog(out IEnumerable<ErrorInfo> logErrors, ApplicationSettings settings) =>
        TryLoadPlog(out logErrors, settings, e => EVBENORLogger.LogError(AnalyzerResources.OutputLogIsInIncorrectFormat, e.Message));

    /// <summary>
    /// As above, with the format error handed to onFormatError instead of the default log line.
    /// </summary>
    public bool TryLoadPlog(out IEnumerable<ErrorInfo> logErrors, ApplicationSettings settings, Action<Exception> onFormatError)
    {
        try
        {
            logErrors = LoadPlog(settings);
            return true;
        }
        catch (Exception e)
        {
            // Exceptions the concrete loader does not classify are rethrown by the bare throw with
            // their original stack trace.
            if (NeedLogLoadingException(e))
            {
                onFormatError(e);
                logErrors = null;
                return false;
            }

            throw;
        }
    }

    protected abstract IEnumerable<ErrorInfo> LoadPlog(ApplicationSettings settings);

    protected abstract bool NeedLogLoadingException(Exception e);

    private class RawLogLoader : AnalyzerReportLoader
    {
        internal RawLogLoader(string inputLogPath) : base(inputLogPath)
        {
        }

        protected override IEnumerable<ErrorInfo> LoadPlog(ApplicationSettings settings)
        {
            return string.Empty.ProcessAnalyzerOutput(string.Empty, string.Empty,
                string.Empty, File.ReadAllText(InputLogPath), false, null, settings, out _, string.Empty, false, false);
        }

        /// <summary>
        /// Every exception from the raw loader counts as a format error, including a missing or
        /// unreadable file.
        /// </summary>
        protected override bool NeedLogLoadingException(Exception e)
        {
            return true;
        }
    }

    private class JsonPlogLoader : AnalyzerReportLoader
    {
        internal JsonPlogLoader(string inputLogPath) : base(inputLogPath)
        {
        }

        protected override IEnumerable<ErrorInfo> LoadPlog(ApplicationSettings settings = null)
        {
            using (var fileReader = new StreamReader(InputLogPath))
            {
                // ToList runs inside the using block, so the warnings are read before the reader
                // is disposed. If Deserialize returns null, the result is an empty sequence, and
                // the settings argument is not used.
                return JsonEvbenorReport.Deserialize(fileReader)?.Warnings.Select(w => JsonEvbenorReport.Warning.WarningToErrorInfo(w)).ToList()
                    ?? Enumerable.Empty<ErrorInfo>();
            }
        }

        protected override bool NeedLogLoadingException(Exception e)
        {
            // Only JsonReaderException counts as a format error; other exceptions, such as file
            // access errors, propagate.
            return e is JsonReaderException;
        }
    }

    private class XmlPlogLoader : AnalyzerReportLoader
    {
        internal XmlPlogLoader(string inputLogPath) : base(inputLogPath)
        {
        }

        protected override IEnumerable<ErrorInfo> LoadPlog(ApplicationSettings settings = null)
        {
            var datasetReport = new DataSet();
            datasetReport.Tables.AddRange(new[] { new DataTable(), new DataTable() });

            var dataTable = datasetReport.Tables[0];
            var positionsTable = datasetReport.Tables[1];

            // The two tables are set up by CreateEVBENORDataTable before ReadXml fills the data
            // set from the file.
            dataTable.CreateEVBENORDataTable(positionsTable, dataTable.DefaultView);
            datasetReport.ReadXml(InputLogPath);

            return dataTable.TransformTableToList();
        }

        protected override bool NeedLogLoadingException(Exception e)
        {
            return e is XmlException;
        }
    }
}
