/*
 * Adds extension helpers for WPF. They turn a Windows Forms icon into an ImageSource, queue an
 * action on a dispatcher, test thread access, and flash a window through user32's FlashWindowEx.
 * They can also hide a minimized window to a tray icon. For the tray, a static dictionary keeps
 * one NotifyIcon per window and is shared by EnableMinimizeToTray, Window_StateChanged and
 * DisableMinimizeToTray. Nothing appears in the tray until EnableMinimizeToTray has run for the
 * window.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Cyvanix.Client.Win
{
	public static class WpfExtensions
	{
		/// <summary>
		/// Matches the Win32 FLASHWINFO layout; sequential layout keeps the fields in this order
		/// for marshalling.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct FlashWindowInfo
		{
			public uint Size;
			public IntPtr Hwnd;
			public uint Flags;
			public uint Count;
			public uint Timeout;
		}

		// FLASHW_ALL | FLASHW_TIMERNOFG: caption and taskbar button, until the window comes to the front.
		private const uint FlashAllUntilForeground = 0x3 | 0xC;

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool FlashWindowEx(ref FlashWindowInfo info);

		public static ImageSource ToImageSource(this Icon icon)
		{
			return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
		}

		/// <summary>
		/// Lets an Action lambda be passed directly, since Dispatcher.BeginInvoke otherwise takes a
		/// Delegate, which a lambda does not convert to.
		/// </summary>
		public static DispatcherOperation BeginInvoke(this Dispatcher dispatcher, Action action)
		{
			return dispatcher.BeginInvoke(action);
		}

		/// <summary>
		/// True when the calling thread is not the object's own, so work on it needs its dispatcher.
		/// </summary>
		public static bool RequiresDispatcher(this DispatcherObject dispatcherObject)
		{
			return !dispatcherObject.CheckAccess();
		}

		public static void FlashWindow(this Window window, int count)
		{
			var info = new FlashWindowInfo
			{
				Hwnd = new WindowInteropHelper(window).Handle,
				Flags = FlashAllUntilForeground,
				Count = (uint)count
			};
			// Size must hold the structure's byte size. Marshal.SizeOf needs an instance, so Size
			// is set after the initializer.
			info.Size = (uint)Marshal.SizeOf(info);

			FlashWindowEx(ref info);
		}

		private static readonly System.Collections.Generic.Dictionary<Window, System.Windows.Forms.NotifyIcon> _trayIcons =
			new System.Collections.Generic.Dictionary<Window, System.Windows.Forms.NotifyIcon>();

		/// <summary>
		/// Minimizing the window hides it to a tray icon; a click on the icon restores it.
		/// </summary>
		public static void EnableMinimizeToTray(this Window window)
		{
			// A repeated call for the same window adds no second icon and no second StateChanged
			// handler.
			if (_trayIcons.ContainsKey(window))
				return;

			var trayIcon = new System.Windows.Forms.NotifyIcon { Icon = SystemIcons.Application, Text = window.Title };
			trayIcon.Click += (s, e) =>
			{
				window.Show();
				window.WindowState = WindowState.Normal;
				window.Activate();
				// The icon is visible only while the window is hidden.
				trayIcon.Visible = false;
			};

			_trayIcons[window] = trayIcon;
			window.StateChanged += Window_StateChanged;
		}

		public static void DisableMinimizeToTray(this Window window)
		{
			System.Windows.Forms.NotifyIcon trayIcon;
			if (!_trayIcons.TryGetValue(window, out trayIcon))
				return;

			window.StateChanged -= Window_StateChanged;
			_trayIcons.Remove(window);
			// Disposing the NotifyIcon removes it from the tray.
			trayIcon.Dispose();
		}

		private static void Window_StateChanged(object sender, EventArgs e)
		{
			var window = (Window)sender;
			if (window.WindowState != WindowState.Minimized)
				return;

			window.Hide();
			// The lookup succeeds because DisableMinimizeToTray unhooks this handler before it
			// removes the window's entry.
			_trayIcons[window].Visible = true;
		}
	}
}
