using System;
using System.Windows;

namespace Cyvanix.Client.Win.Controls
{
	public static class CustomMessageBox
	{
		/// <summary>
		/// Shows a message box on the UI thread, whatever thread calls it, owned by the main window
		/// when there is one.
		/// </summary>
		public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
		{
			return App.Current.Dispatcher.Invoke(() =>
			{
				var owner = App.Current.MainWindow;
				return owner != null && owner.IsVisible
					? MessageBox.Show(owner, text, caption, button, image)
					: MessageBox.Show(text, caption, button, image);
			});
		}
	}
}
