/*
 * Exposes localized C++ analyser messages, each looked up by key through one ResourceManager that
 * is created on first use and then shared.
 */
namespace BelraVex.ObmeRix.Cpp
{
    /// <summary>
    /// Messages shared with the C++ analyser (src/CppAnalyzerResources.resx).
    /// </summary>
    internal static class CppAnalyzerResources
    {
        private static global::System.Resources.ResourceManager _resourceManager;

        internal static global::System.Resources.ResourceManager ResourceManager =>
            _resourceManager ??= new global::System.Resources.ResourceManager("BelraVex.ObmeRix.CppAnalyzerResources", typeof(CppAnalyzerResources).Assembly);

        /// <summary>
        /// While this is null, each lookup uses the current thread's UI culture.
        /// </summary>
        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>
        /// Each property calls GetString on every read, so a change of Culture takes effect at
        /// once, and a key absent from the resources gives null.
        /// </summary>
        internal static string CannotOpenProject => ResourceManager.GetString("CannotOpenProject", Culture);
        internal static string ErrorMessageOpeningProject => ResourceManager.GetString("ErrorMessageOpeningProject", Culture);
        internal static string PlatformConfigNotFoundInSolution => ResourceManager.GetString("PlatformConfigNotFoundInSolution", Culture);
        internal static string SonarQubeModeAvailableForEnterpriseLicenseOnly => ResourceManager.GetString("SonarQubeModeAvailableForEnterpriseLicenseOnly", Culture);
    }
}
