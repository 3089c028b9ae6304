using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer
{
    /// <summary>
    /// The errors that belong to the whole run rather than to a file (project loading, settings,
    /// annotations). The same error reported for several projects is kept once, with all of their
    /// names.
    /// </summary>
    internal static class SolutionErrorsAggregator
    {
        private static readonly List<ErrorInfo> _errors = new();

        public static void AppendSolutionError(ErrorInfo error)
        {
            lock (_errors)
            {
                var same = _errors.FirstOrDefault(e => e.ErrorCode == error.ErrorCode && e.Message == error.Message
                                                       && e.FileName == error.FileName && e.Level == error.Level);
                if (same == null)
                {
                    _errors.Add(error);
                    return;
                }

                if (error.ProjectNames != null)
                {
                    same.ProjectNames ??= new SortedSet<string>();
                    foreach (var projectName in error.ProjectNames)
                    {
                        if (!same.ProjectNames.Contains(projectName))
                            same.ProjectNames.Add(projectName);
                    }
                }
            }
        }

        /// <summary>
        /// Hands the errors collected so far to the report, once.
        /// </summary>
        public static List<ErrorInfo> RetrieveSolutionErrors()
        {
            lock (_errors)
            {
                var errors = _errors.ToList();
                _errors.Clear();
                return errors;
            }
        }
    }
}
