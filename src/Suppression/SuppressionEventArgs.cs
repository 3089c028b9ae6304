using System;

namespace BelraVex.ObmeRix.Suppression
{
	/// <summary>A suppress file that could not be read, written or matched.</summary>
	public class SuppressMessageErrorEventArgs : EventArgs
	{
		public SuppressMessageErrorEventArgs(string suppressFilePath, string message, Exception exception = null)
		{
			SuppressFilePath = suppressFilePath;
			Message = message;
			Exception = exception;
		}

		public string SuppressFilePath { get; }
		public string Message { get; }
		public Exception Exception { get; }
	}

	public class ModifiedSuppressFileSavedEventArgs : EventArgs
	{
		public ModifiedSuppressFileSavedEventArgs(string suppressFilePath) => SuppressFilePath = suppressFilePath;

		public string SuppressFilePath { get; }
	}

	public class ExistsSuppressFileDeletedEventArgs : EventArgs
	{
		public ExistsSuppressFileDeletedEventArgs(string suppressFilePath) => SuppressFilePath = suppressFilePath;

		public string SuppressFilePath { get; }
	}

	/// <summary>
	/// Turns suppress-file errors into log lines: an error about a file is logged once per file
	/// and text, so that one broken file does not flood the log for every warning.
	/// </summary>
	public class SuppressMessageErrorHandlerProvider
	{
		private readonly Action<string> _logError;
		private readonly Action<string> _logUniqueError;

		public SuppressMessageErrorHandlerProvider(Action<string> logError, Action<string> logUniqueError)
		{
			_logError = logError;
			_logUniqueError = logUniqueError;
		}

		public EventHandler<SuppressMessageErrorEventArgs> GetEventHandler() => (sender, e) =>
		{
			string text = string.IsNullOrEmpty(e.SuppressFilePath) ? e.Message : $"{e.SuppressFilePath}: {e.Message}";
			if (string.IsNullOrEmpty(e.SuppressFilePath))
				_logError(text);
			else
				_logUniqueError(text);
		};
	}

	/// <summary>A suppress file written by a newer version than this one reads.</summary>
	public class MismatchVersionException : Exception
	{
		public MismatchVersionException(string message) : base(message)
		{
		}
	}
}
