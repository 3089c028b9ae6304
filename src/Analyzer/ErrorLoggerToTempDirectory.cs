/*
 * Routes error logging to EVBENORLogger. For exceptions logged with stack display, it lazily
 * creates one uniquely named text file in the temp directory, which all later calls share, and
 * passes its writer along with the exception. Creation uses double-checked locking. If creation
 * fails with one of the caught exceptions, a flag stops further attempts and errors are logged
 * without a file. Dispose closes the writer if one was created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;


namespace BelraVex.ObmeRix.Analyzer
{
	public class ErrorLoggerToTempDirectory : IDisposable, IErrorLogger
	{
		public ErrorLoggerToTempDirectory(string fileNamePrefix, string defaultAdditionalMessage = "")
		{
			_fileNamePrefix = fileNamePrefix;
			_defaultAdditionalMessage = defaultAdditionalMessage;
		}

		/// <summary>
		/// Returns the shared writer, creating it on first use, or null once a caught creation
		/// failure has occurred.
		/// </summary>
		private TextWriter? GetFileStream()
		{
			if (_fileStream is null)
			{
				lock (_locker)
				{
					// After a recorded failure, returns null at once instead of retrying the
					// creation.
					if (_didLogFileCreationExceptionOccur)
						return _fileStream;

					if (_fileStream is null)
					{
						try
						{
							// Each name joins the prefix, a timestamp to the second and a new
							// GUID, and names are drawn again until none exists on disk.
							do
							{
								var now = DateTime.Now;
								var tmpPath = Path.GetTempPath();

								_logFilePath
									= Path.Combine(tmpPath, $"{_fileNamePrefix}_{now.ToString("yyyy_MM_dd__HH_mm_ss")}__{Guid.NewGuid()}.txt");
							}
							while (File.Exists(_logFilePath));

							_fileStream = File.CreateText(_logFilePath);
							// Flushing after every write keeps logged text on disk even if Dispose
							// is never called.
							_fileStream.AutoFlush = true;
						}
						catch (SecurityException)
						{
							_didLogFileCreationExceptionOccur = true;

							EVBENORLogger.LogUniqueError(Resources.ExceptionDuringFileStreamCreationForLogging_SecurityException);
						}
						catch (UnauthorizedAccessException)
						{
							_didLogFileCreationExceptionOccur = true;

							EVBENORLogger.LogUniqueError(string.Format(
								Resources.ExceptionDuringFileStreamCreationForLogging_UnauthorizedAccessException,
								_logFilePath));
						}
						catch (DirectoryNotFoundException)
						{
							_didLogFileCreationExceptionOccur = true;

							EVBENORLogger.LogUniqueError(Resources.ExceptionDuringFileStreamCreationForLogging_DirectoryNotFoundException);
						}
						catch (PathTooLongException)
						{
							_didLogFileCreationExceptionOccur = true;

							EVBENORLogger.LogUniqueError(Resources.ExceptionDuringFileStreamCreationForLogging_PathTooLongException);
						}
					}
				}
			}

			return _fileStream;
		}

		public void LogError(string message) => EVBENORLogger.LogError(message);

		public void LogError(string format, params object[] arg) => EVBENORLogger.LogError(format, arg);

		public void LogError(Exception ex, string additionMessage = "") => LogErrorToTempDirectory(ex, displayStack: true, additionMessage);

		public void LogErrorToTempDirectory(Exception ex, bool displayStack, string additionMessage = "")
		{
			if (displayStack)
			{
				var fileStream = GetFileStream();

				// The summary message points to the log file path, so it is logged only when the
				// file was actually created.
				if (fileStream is { })
					LogInformationMsg(ex, additionMessage);

				EVBENORLogger.LogError(ex, displayStack, additionMessage, fileStream);
			}
			else
			{
				// Without stack display, no file is created or passed.
				EVBENORLogger.LogError(ex, displayStack, additionMessage, fileStream: null);
			}
		}

		public void LogErrors(IEnumerable<string> messages) => EVBENORLogger.LogErrors(messages);

		public void LogUniqueError(string msg) => EVBENORLogger.LogUniqueError(msg);

		public void Dispose() => _fileStream?.Close();

		private void LogInformationMsg(Exception ex, string additionMessage)
		{
			var moreInformationStr = string.Format(Resources.EndMessageForErrorLogger, Environment.NewLine, _logFilePath);

			var errorMessage = additionMessage;

			// The message comes from additionMessage if given, else from _defaultAdditionalMessage
			// formatted with ex.Message, else from the resource default.
			if (string.IsNullOrEmpty(errorMessage))
			{
				if (string.IsNullOrEmpty(_defaultAdditionalMessage))
				{
					errorMessage = string.Format(Resources.DefaultErrorMessageForErrorLogger, ex.Message);
				}
				else
				{
					errorMessage = string.Format(_defaultAdditionalMessage, ex.Message);
				}
			}

			// If the message does not end with a dot, it is added.
			if (errorMessage.Last() == '.')
			{
				EVBENORLogger.LogUniqueError(errorMessage + moreInformationStr);
			}
			else
			{
				EVBENORLogger.LogUniqueError(errorMessage + moreInformationStr + ".");
			}
		}

		/// <summary>
		/// Volatile so the unlocked null check in GetFileStream sees a writer assigned under the
		/// lock.
		/// </summary>
		private volatile StreamWriter _fileStream;

		private string? _logFilePath;

		private string _fileNamePrefix;
		private string _defaultAdditionalMessage;

		private readonly object _locker = new();

		/// <summary>
		/// Set under the lock and never cleared, so file creation is given up for this instance's
		/// lifetime.
		/// </summary>
		private bool _didLogFileCreationExceptionOccur = false;
	}
}
