/*
 * Starts the application, keeps it to one running instance, reports unhandled errors and cleans up
 * on exit. OnStartup first parses the command line. Unless single-instance checking is disabled,
 * it takes a machine-wide named mutex, asking the user whether to retry while another process
 * holds it. Only then does it set up popups, logging, sound, the three global exception handlers
 * and a background update check. Each handler logs the error, copies its message and stack trace
 * to the clipboard and shows it. OnExit disposes the VPN manager and releases the mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Sounds;
using Cyvanix.Client.Win.UpdateServices;
using Cyvanix.Client.Win.Vpn;

namespace Cyvanix.Client.Win
{
	public partial class App : Application
	{
		private const string AppMutexName = "Global\\Kript-mutex";

		/// <summary>
		/// Null until IsRunFromVisualStudio is first read, which computes it once and caches it.
		/// </summary>
		private bool? _isRunFromVisualStudio;
		private Version _version;
		private string _exeFileName;
		private string _baseDirectory;
		private Mutex _appMutex;
		private CommandLineParameters _options;

		public App()
		{
			Version = Assembly.GetExecutingAssembly().GetName().Version;
			ExeFileName = Assembly.GetExecutingAssembly().Location;
			BaseDirectory = Path.GetDirectoryName(ExeFileName);
		}

		public bool IsRunFromVisualStudio
		{
			get
			{
				if (!_isRunFromVisualStudio.HasValue)
					_isRunFromVisualStudio = Process.GetCurrentProcess().ProcessName.Contains("vshost");

				return _isRunFromVisualStudio.Value;
			}
		}

		public static new App Current
		{
			get { return (App)Application.Current; }
		}

		public Version Version
		{
			get { return _version; }
			protected set { _version = value; }
		}

		public string ExeFileName
		{
			get { return _exeFileName; }
			protected set { _exeFileName = value; }
		}

		public string BaseDirectory
		{
			get { return _baseDirectory; }
			protected set { _baseDirectory = value; }
		}

		public Mutex AppMutex
		{
			get { return _appMutex; }
			private set { _appMutex = value; }
		}

		public CommandLineParameters Options
		{
			get { return _options; }
			private set { _options = value; }
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			Options = new CommandLineParameters(e.Args);

			if (Options.DisableLogFile)
				Logger.LogFileName = null;

			ShutdownMode = ShutdownMode.OnExplicitShutdown;

			// When single-instance checking is disabled the loop is skipped, so AppMutex stays
			// null and OnExit has nothing to release.
			var tryAgain = !Options.DisableSingleApplicationInstance;

			while (tryAgain)
			{
				try
				{
					// Each round makes up to 10 one-second waits, about 10 seconds, before the
					// user is asked. Any handle from the previous attempt is disposed before a new
					// one is opened.
					for (var attempt = 0; attempt < 10 && tryAgain; attempt++)
					{
						if (AppMutex != null)
							AppMutex.Dispose();
						AppMutex = Mutex.OpenExisting(AppMutexName);
						// WaitOne returning true means this process now owns the mutex, which ends
						// both loops.
						tryAgain = !AppMutex.WaitOne(1000);
					}
				}
				catch (AbandonedMutexException)
				{
					// The other instance ended without releasing the mutex; the wait owns it all the same.
					tryAgain = false;
				}
				catch (WaitHandleCannotBeOpenedException)
				{
					tryAgain = false;
					// No instance holds the mutex yet, so this process creates it already owned.
					AppMutex = new Mutex(true, AppMutexName);
				}

				// Reached with tryAgain still true only after every wait in the round timed out.
				if (tryAgain)
				{
					var result = CustomMessageBox.Show(
						"Another Kript application is running on this machine." + Environment.NewLine + Environment.NewLine +
						"Please click 'Yes' if you want to try again. (You may need to close another Kript application before)" + Environment.NewLine +
						"Please click 'No' if you want to close this application.",
						"Try again?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

					if (result != MessageBoxResult.Yes)
					{
						// Shutdown must be called explicitly here because ShutdownMode is still
						// OnExplicitShutdown.
						Shutdown(1);
						return;
					}
				}
			}

			// The mode is switched only after the check, so windows closed during the check cannot
			// end the application.
			ShutdownMode = ShutdownMode.OnMainWindowClose;

			PopupImages.Initialize();

			Logger.Log("==== APPLICATION STARTED ====");
			Logger.Log("Application working directory: {0}", Environment.CurrentDirectory);
			Logger.Log("Application version: {0}", Version);

			SoundNotification.Instance.Enabled = Settings.Application.SoundNotifications;

			Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

			Task.Factory.StartNew(UpdateManager.Instance.InitializeUpdatesAutoCheck);
		}

		private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			Logger.Log("TaskScheduler_UnobservedTaskException");

			if (Current != null)
				Current.Dispatcher.Invoke(() =>
				{
					var exception = e.Exception;
					Logger.Log(exception);

					// The AggregateException wraps the task's failures, so each inner exception is
					// logged separately.
					foreach (var innerException in exception.InnerExceptions)
						Logger.Log(innerException);

					var message = exception.Message + Environment.NewLine + exception.StackTrace;
					Clipboard.SetText(message);

					// A failure to show the popup is ignored, so the handler itself cannot throw.
					Helper.TryCatchIgnore(() =>
						PopupManager.Main.Popup(message + Environment.NewLine + "The above message is copied to the clipboard",
							10000, PopupImages.Error, null, false, true, "Thread exception", 0.6));
				});
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Logger.Log("CurrentDomain_UnhandledException");

			var exception = e.ExceptionObject as Exception;
			Logger.Log(exception);

			var message = exception.Message + Environment.NewLine + exception.StackTrace;
			// This handler can run on any thread, so clipboard and shutdown calls go through the
			// dispatcher.
			Current.Dispatcher.Invoke(() => Clipboard.SetText(message));

			CustomMessageBox.Show(message + Environment.NewLine + Environment.NewLine + "The above message is copied to the clipboard",
				"Failure", MessageBoxButton.OK, MessageBoxImage.Hand);

			Current.Dispatcher.Invoke(() => Shutdown(1));
		}

		private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			Logger.Log("Current_DispatcherUnhandledException");
			Logger.Log(e.Exception);

			var message = e.Exception.Message + Environment.NewLine + e.Exception.StackTrace;
			Current.Dispatcher.Invoke(() => Clipboard.SetText(message));

			CustomMessageBox.Show(message + Environment.NewLine + Environment.NewLine + "The above message is copied to the clipboard",
				"Failure", MessageBoxButton.OK, MessageBoxImage.Hand);

			// Marking the exception handled stops WPF's default crash, and the application then
			// exits with code 1.
			e.Handled = true;
			Shutdown(1);
		}

		protected override void OnExit(ExitEventArgs e)
		{
			base.OnExit(e);

			VpnManager.Instance.Dispose();

			// ReleaseMutex throws if this thread does not own the mutex. The exception is
			// swallowed, and the "released" entry is then not logged.
			Helper.TryCatchIgnore(() =>
			{
				if (AppMutex != null)
					AppMutex.ReleaseMutex();

				Logger.Log("AppMutex released.");
			});

			Logger.Log("==== APPLICATION EXITED ====\n\n\n\n");
		}
	}
}
