namespace BelraVex.ObmeRix.CommonTypes
{
	/// <summary>
	/// This class reads the custom help values from the registry.
	/// </summary>
	public static class CustomHelpInfo
	{
		/// <summary>
		/// Text for the plugin's help menu.
		/// </summary>
		public static string? Text => EnvironmentUtils.GetRegistryCustomHelpValue("HelpText");

		/// <summary>
		/// Tooltip that appears over the help menu item.
		/// </summary>
		public static string? ToolTip => EnvironmentUtils.GetRegistryCustomHelpValue("HelpToolTip");

		/// <summary>
		/// Link address that opens when the help menu item is invoked.
		/// </summary>
		public static string? Url => EnvironmentUtils.GetRegistryCustomHelpValue("HelpUrl");
	}
}
