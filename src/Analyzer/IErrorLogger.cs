/*
 * Error-logging contract with overloads for plain messages, format strings, exceptions,
 * temp-directory output, batches and unique messages. It extends IDisposable, so the owner of an
 * instance must dispose it.
 */
using System;
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer;

public interface IErrorLogger : IDisposable
{
    public void LogError(string message);
    public void LogError(string format, params object[] arg);
    public void LogError(Exception ex, string additionMessage = "");

    public void LogErrorToTempDirectory(
        Exception ex,
        bool displayStack,
        string additionMessage = "");

    public void LogErrors(IEnumerable<string> messages);
    public void LogUniqueError(string msg);
}
