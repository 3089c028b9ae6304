/*
 * Turns an evaluated MSBuild project into plain data that XmlSerializer can write. The constructor
 * reads the project's path, name, type, GUID, configuration, platform, target frameworks, source
 * files, project references and global properties. SolutionEvaluationResult collects these records
 * along with the solution items and project paths. The XmlArrayItem attributes name the element of
 * each list entry, and the parameterless constructor lets XmlSerializer rebuild a record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix;

/// <summary>
/// What parse-projects mode writes to stdout (as XML): the evaluated projects, the solution items
/// and the paths of the solution's projects.
/// </summary>
public class SolutionEvaluationResult
{
    [XmlArrayItem("Project")]
    public List<ProjectEvaluationResult> ProjectResults { get; set; } = new List<ProjectEvaluationResult>();

    [XmlArrayItem("Path")]
    public List<string> SolutionItems { get; set; } = new List<string>();

    [XmlArrayItem("Path")]
    public List<string> PathsToProjectsOfSolution { get; set; } = new List<string>();
}

/// <summary>
/// One evaluated project: where it is, what it builds for, and the files and projects it uses.
/// </summary>
public class ProjectEvaluationResult
{
    public string ProjectPath { get; set; }
    public string ProjectName { get; set; }
    public EvaluationProjectType ProjectType { get; set; }
    public string ProjectGuid { get; set; }
    public string Configuration { get; set; }
    public string Platform { get; set; }

    [XmlArrayItem("TargetFramework")]
    public List<string> TargetFrameworks { get; set; } = new List<string>();

    [XmlArrayItem("Path")]
    public List<string> SourceFiles { get; set; } = new List<string>();

    [XmlArrayItem("Path")]
    public List<string> ProjectReferences { get; set; } = new List<string>();

    [XmlArrayItem("Property")]
    public List<EvaluatedProperty> GlobalProperties { get; set; } = new List<EvaluatedProperty>();

    public ProjectEvaluationResult()
    {
    }

    public ProjectEvaluationResult(Microsoft.Build.Evaluation.Project project)
    {
        ProjectPath = project.FullPath;
        ProjectName = MSBuildUtils.GetProjectName(project);
        // The type comes from the extension, lowered first, so "App.CSPROJ" gives Csproj; any
        // other extension gives Unsupported.
        ProjectType = Path.GetExtension(project.FullPath).ToLowerInvariant() switch
        {
            ".csproj" => EvaluationProjectType.Csproj,
            ".vcxproj" => EvaluationProjectType.Vcxproj,
            _ => EvaluationProjectType.Unsupported
        };
        ProjectGuid = project.GetPropertyValue("ProjectGuid");
        Configuration = project.GetPropertyValue("Configuration");
        Platform = project.GetPropertyValue("Platform");

        // A multi-targeting project sets TargetFrameworks, and TargetFramework is used only when
        // that is blank. "net6.0; net48;" becomes ["net6.0", "net48"]; if both properties are
        // empty, the list is empty.
        string frameworks = project.GetPropertyValue("TargetFrameworks");
        if (string.IsNullOrWhiteSpace(frameworks))
            frameworks = project.GetPropertyValue("TargetFramework");
        TargetFrameworks = frameworks.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        string projectDirectory = project.DirectoryPath;
        // C++ projects compile ClCompile items and the others compile Compile items. Each include
        // is made absolute against the project directory, and duplicates under the OS path
        // comparer are dropped.
        SourceFiles = project.GetItems(ProjectType == EvaluationProjectType.Vcxproj ? "ClCompile" : "Compile")
            .Select(item => Path.GetFullPath(item.EvaluatedInclude, projectDirectory))
            .Distinct(EnvironmentUtils.OSDependentPathComparer)
            .ToList();
        ProjectReferences = project.GetItems("ProjectReference")
            .Select(item => Path.GetFullPath(item.EvaluatedInclude, projectDirectory))
            .Distinct(EnvironmentUtils.OSDependentPathComparer)
            .ToList();
        // These are the global properties the project was evaluated with, not properties defined
        // in its file.
        GlobalProperties = project.GlobalProperties
            .Select(pair => new EvaluatedProperty { Name = pair.Key, Value = pair.Value })
            .ToList();
    }
}

public class EvaluatedProperty
{
    /// <summary>
    /// Name and Value are written as attributes of each Property element.
    /// </summary>
    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    public string Value { get; set; }
}
