/*
 * Lazily loads each settings object from XML and hooks its PropertyChanged, so that any property
 * change rewrites the whole object to the same file. User settings stay an unsaved default until
 * LoadUserSettings runs.
 */
using System.IO;
using System.Xml.Serialization;
using Cyvanix.Client.Win.ViewModels;

namespace Cyvanix.Client.Win
{
	/// <summary>
	/// The application's settings (settings.xml in the working directory) and the logged-in user's
	/// (&lt;cyvanixId&gt;/settings.xml). Each is saved on every change.
	/// </summary>
	public static class Settings
	{
		private static ApplicationSettings _application;
		private static UserSettings _user;

		public static ApplicationSettings Application
		{
			// Loaded once, on first access; every later read returns that same instance.
			get { return _application ?? (_application = Load<ApplicationSettings>("settings.xml")); }
		}

		public static UserSettings User
		{
			// Before LoadUserSettings runs, this default has no save handler, so changes made to
			// it are never written.
			get { return _user ?? (_user = new UserSettings()); }
		}

		public static void LoadUserSettings(string cyvanixId)
		{
			// Replaces the instance outright, loading the ID's subfolder file, or defaults when
			// that file is missing.
			_user = Load<UserSettings>(Path.Combine(cyvanixId, "settings.xml"));
		}

		private static T Load<T>(string fileName) where T : NotifyPropertyChangedBase, new()
		{
			var serializer = new XmlSerializer(typeof(T));
			// A missing file and one that fails to deserialize (TryCatchIgnore yields null) both
			// fall back to new T() with field defaults.
			var settings = File.Exists(fileName)
				? Helper.TryCatchIgnore(() =>
				{
					using (var stream = File.OpenRead(fileName))
						return (T)serializer.Deserialize(stream);
				}) ?? new T()
				: new T();

			settings.PropertyChanged += (sender, e) => Helper.TryCatchLog(() =>
			{
				// The folder is created first because the user file lives in a per-ID subfolder
				// that may not exist yet.
				var directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
				Directory.CreateDirectory(directory);

				// File.Create truncates the file, so each save rewrites the whole object; a
				// failure is only logged, and the in-memory value is kept.
				using (var stream = File.Create(fileName))
					serializer.Serialize(stream, settings);
			});

			return settings;
		}
	}

	public class ApplicationSettings : NotifyPropertyChangedBase
	{
		private bool _soundNotifications = true;
		private string _apiBaseAddress = "https://api.messaging.example/";
		private string _updateServiceBaseAddress = "http://update-server.example:8082/";

		public bool SoundNotifications
		{
			get { return _soundNotifications; }
			set { _soundNotifications = value; OnPropertyChanged(() => SoundNotifications); }
		}

		public string ApiBaseAddress
		{
			get { return _apiBaseAddress; }
			set { _apiBaseAddress = value; OnPropertyChanged(() => ApiBaseAddress); }
		}

		public string UpdateServiceBaseAddress
		{
			get { return _updateServiceBaseAddress; }
			set { _updateServiceBaseAddress = value; OnPropertyChanged(() => UpdateServiceBaseAddress); }
		}
	}

	public class UserSettings : NotifyPropertyChangedBase
	{
		private bool _saveChatHistory = true;
		private bool _autoStartVpn = true;
		private bool _autoStartApplication;
		private bool _minimizeToTray;

		public bool SaveChatHistory
		{
			get { return _saveChatHistory; }
			set { _saveChatHistory = value; OnPropertyChanged(() => SaveChatHistory); }
		}

		public bool AutoStartVpn
		{
			get { return _autoStartVpn; }
			set { _autoStartVpn = value; OnPropertyChanged(() => AutoStartVpn); }
		}

		public bool AutoStartApplication
		{
			get { return _autoStartApplication; }
			set { _autoStartApplication = value; OnPropertyChanged(() => AutoStartApplication); }
		}

		public bool MinimizeToTray
		{
			get { return _minimizeToTray; }
			set { _minimizeToTray = value; OnPropertyChanged(() => MinimizeToTray); }
		}
	}
}
