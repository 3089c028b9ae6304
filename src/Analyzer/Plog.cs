namespace BelraVex.ObmeRix.Analyzer;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonTypes;

/// <summary>
/// The analyzer report being written. Warnings arrive in batches from the analysis threads
/// (EnqueueErrors); a background watcher moves them into the writer (AddError), and WritePlog
/// stops the watcher and writes the file. The report's extension picks the writer.
/// </summary>
public abstract class Plog
{
	/// <summary>Side files of the filtered-out-messages saving modes (XmlPlog).</summary>
	protected const string _OnlySuppressed = "_OnlySuppressed";
	protected const string _OnlyFalseAlarms = "_OnlyFalseAlarms";
	protected const string _SuppressedAndFalseAlarms = "_SuppressedAndFalseAlarms";

	/// <summary>Side files written when suppressed messages exist.</summary>
	protected const string _OnlySuppressedMessages = "_OnlySuppressedMessages";
	protected const string _WithSuppressedMessages = "_WithSuppressedMessages";

	protected readonly ApplicationSettings _settings;
	protected readonly CancellationToken _cancellationToken;

	private readonly BlockingCollection<IReadOnlyList<ErrorInfo>> _queue = new();
	private readonly object _addLock = new();
	private Task _watcher;

	/// <summary>
	/// The project of every batch, by project name: analyze-and-suppress finds the suppress files
	/// of a warning's project through it.
	/// </summary>
	private readonly ConcurrentDictionary<string, (string ProjectPath, IDictionary<string, string> Properties)> _projects = new();

	protected Plog(ApplicationSettings settings, CancellationToken cancellationToken)
	{
		_settings = settings;
		_cancellationToken = cancellationToken;
	}

	/// <summary>A report ending in ".json" is written as JSON, any other as XML (.plog).</summary>
	public static Plog Create(string plogPath, ApplicationSettings settings, CancellationToken cancellationToken)
	{
		return plogPath?.EndsWith(".json", StringComparison.OrdinalIgnoreCase) == true
			? new JsonPlog(settings, cancellationToken)
			: new XmlPlog(settings, cancellationToken);
	}

	/// <summary>Adds one warning; false when the report already held it.</summary>
	public abstract bool AddError(ErrorInfo error);

	public abstract AnalysisRunState WritePlog(string plogPath, string solutionPath, string toolsVersion,
		bool suppressAll, Core.AnalyzerOptions options);

	/// <summary>
	/// Hands a batch to the watcher. Once the watcher is stopped, the batch is added at once.
	/// </summary>
	public void EnqueueErrors(string projectPath, string projectName, List<ErrorInfo> errors,
		IDictionary<string, string> properties = null)
	{
		if (!string.IsNullOrEmpty(projectPath) && !string.IsNullOrEmpty(projectName))
		{
			string name = DataTableUtils.TryGetProjectNameWithoutTargetingFramework(projectName, out string withoutFramework)
				? withoutFramework
				: projectName;
			_projects.TryAdd(name, (projectPath, properties ?? new Dictionary<string, string>()));
		}

		if (errors == null || errors.Count == 0)
			return;

		var batch = errors.ToList();
		try
		{
			if (_watcher != null && !_queue.IsAddingCompleted)
			{
				_queue.Add(batch);
				return;
			}
		}
		catch (InvalidOperationException)
		{
			// The watcher was stopped meanwhile.
		}
		AddErrors(batch);
	}

	public void AddErrors(IEnumerable<ErrorInfo> errors)
	{
		lock (_addLock)
		{
			foreach (var error in errors)
				AddError(error);
		}
	}

	protected void StartWatcher()
	{
		_watcher = Task.Factory.StartNew(() =>
		{
			foreach (var batch in _queue.GetConsumingEnumerable())
				AddErrors(batch);
		}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
	}

	/// <summary>
	/// Lets the watcher add every batch already handed over, then ends it. Later calls do nothing.
	/// </summary>
	public void StopWatcher()
	{
		if (!_queue.IsAddingCompleted)
			_queue.CompleteAdding();
		_watcher?.Wait();
	}

	/// <summary>
	/// In analyze-and-suppress mode, adds the warnings that no suppress file held yet to the
	/// suppress files of their projects.
	/// </summary>
	protected void WriteAdditional(bool suppressAll, IEnumerable<ErrorInfo> notSuppressed, string slnPath)
	{
		if (!suppressAll)
			return;

		var errors = notSuppressed.ToList();
		if (errors.Count == 0)
			return;

		SuppressionBaseHelper.SuppressMessages(errors, new Dictionary<string, (string, IDictionary<string, string>)>(_projects),
			slnPath, false, false, false);
	}
}
