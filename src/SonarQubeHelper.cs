using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelraVex.ObmeRix
{
    /// <summary>
    /// SonarQube mode: beside the report, a file that names the analysed projects, their source
    /// files, the source tree root and the settings, for the SonarQube plug-in to read.
    /// </summary>
    internal static class SonarQubeHelper
    {
        public const string DataFileName = "EVBENOR.SonarQube.json";

        public static string WriteSonarQubeData(List<DotNetProjectBox> projects, string sourceTreeRoot, string settingsPath)
        {
            var folder = !string.IsNullOrWhiteSpace(sourceTreeRoot)
                ? sourceTreeRoot
                : Path.GetDirectoryName(projects.FirstOrDefault()?.Path) ?? Directory.GetCurrentDirectory();

            var data = new JObject
            {
                ["sourceTreeRoot"] = sourceTreeRoot ?? string.Empty,
                ["settings"] = settingsPath ?? string.Empty,
                ["projects"] = new JArray(projects.Select(project => new JObject
                {
                    ["name"] = project.Name,
                    ["path"] = project.Path,
                    ["files"] = new JArray(project.Tasks?.Select(task => task.SourceFilePath) ?? Enumerable.Empty<string>())
                }))
            };

            var path = Path.Combine(folder, DataFileName);
            File.WriteAllText(path, data.ToString(Formatting.Indented));
            return path;
        }
    }
}
