/*
 * Wraps an evaluated MSBuild project as an IProjectBox, taking its name and path from the project
 * on each read and its analysis configuration once, at construction.
 */
using System.Collections.Generic;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix
{
    public class EvaluationProjectBox : IProjectBox
    {
        public EvaluationProjectBox(
            Microsoft.Build.Evaluation.Project project,
            IDictionary<string, string> properties = null)
        {
            EvalProject = project;

            // A null argument becomes an empty dictionary, so Properties is never null.
            Properties = properties ?? new Dictionary<string, string>();
            AnalysisConfiguration = PlatformInfo.GetAnalysisConfigurationFromProject(EvalProject);
        }

        public IDictionary<string, string> Properties { get; }
        public string Name => MSBuildUtils.GetProjectName(EvalProject);
        public string Path => EvalProject.FullPath;

        public Microsoft.Build.Evaluation.Project EvalProject { get; }
        public AnalysisConfiguration AnalysisConfiguration { get; set; }

        public override string ToString()
        {
            // Falls back to the project file location, then to the type name.
            var path = EvalProject.FullPath ?? EvalProject.ProjectFileLocation?.File;
            return path ?? base.ToString()!;
        }
    }
}
