/*
 * Constant strings for the four-part version and its short major.minor form.
 */
namespace BelraVex.ObmeRix
{
	internal static class VersionInfo
	{
		public const string Current = "7.33.86468.2169";
		public const string ShortCurrent = "7.33";
	}
}
