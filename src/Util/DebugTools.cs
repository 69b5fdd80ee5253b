using System.Windows;

namespace Cyvanix.Client.Win.Util
{
	public static class DebugTools
	{
		/// <summary>
		/// Appends the application version to the window's title.
		/// </summary>
		public static void AppendApplicationVersion(Window window)
		{
			window.Title += " " + App.Current.Version;
		}
	}
}
