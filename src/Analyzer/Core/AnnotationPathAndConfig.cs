/*
 * Bundles a user-annotation path, an EVBENORRulesConfig config type and an error message into one
 * settable object.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
	public class AnnotationPathAndConfig
	{
		public string PathToUserAnnotations { get; set; }
		public EVBENORRulesConfig.EVBENORConfigType TypeConfig { get; set; }
		public string ErrorMessage { get; set; }

		/// <summary>
		/// Stores each argument as given, with no null or format checks.
		/// </summary>
		public AnnotationPathAndConfig(string pathToUserAnnotations, EVBENORRulesConfig.EVBENORConfigType typeConfig, string errorMessage)
		{
			TypeConfig = typeConfig;
			PathToUserAnnotations = pathToUserAnnotations;
			ErrorMessage = errorMessage;
		}
	}
}
