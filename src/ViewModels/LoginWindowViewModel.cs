/*
 * Runs the login window: it keeps a list of previously used e-mails in the file "last.ea",
 * validates the entered e-mail and password, and signs in on a worker task through ApiClient. On
 * success it stores the session data on the shared ApiClient.Instance.Auth, loads the user's
 * settings, and swaps the application's main window for MainWindow on the UI thread.
 * ConnectInProgress blocks a second login attempt until the running one ends, whether it succeeds,
 * fails or throws. Register and Exit switch to the registration window or shut the application
 * down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Communication.Responses;
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Sounds;
using Cyvanix.Client.Win.Views;
using Application = System.Windows.Application;

namespace Cyvanix.Client.Win.ViewModels
{
	public class LoginWindowViewModel : NotifyPropertyChangedBase
	{
		private ObservableCollection<string> _storedEmails;
		private string _selectedEmail;
		private string _enteredEmail;
		/// <summary>
		/// Volatile because it is read on the UI thread and written back on the worker task.
		/// </summary>
		private volatile bool _connectInProgress;
		
		private LoginWindow _view;

		public ObservableCollection<string> StoredEmails { get { return _storedEmails; } set { _storedEmails = value; OnPropertyChanged(() => StoredEmails); } }
		public string SelectedEmail { get { return _selectedEmail; } set { _selectedEmail = value; OnPropertyChanged(() => SelectedEmail); } }
		public string EnteredEmail { get { return _enteredEmail; } set { _enteredEmail = value; OnPropertyChanged(() => EnteredEmail); } }
		public bool ConnectInProgress { get { return _connectInProgress; } set { _connectInProgress = value; OnPropertyChanged(() => ConnectInProgress); } }

		public LoginWindowViewModel(LoginWindow view)
		{
			_view = view;
			EnteredEmail = "";
			// Set before the file is read, so StoredEmails is not null even when loading does not
			// complete.
			StoredEmails = new ObservableCollection<string>();
			Helper.TryCatchLog(() =>
			{
				StoredEmails = new ObservableCollection<string>(LoadStoredEmails());
			});
		}

		private void AddStoredEmail(string email)
		{
			File.AppendAllLines("last.ea", new[] { email });
		}
		private List<string> LoadStoredEmails()
		{
			// Reversed so the most recently appended e-mail comes first: lines "a", "b", "c" give
			// "c", "b", "a".
			return File.ReadAllLines("last.ea").Reverse().ToList();
		}

		private RelayCommand<PasswordBox> _connectCommand;
		public RelayCommand<PasswordBox> ConnectCommand
		{
			get
			{
				// Created on first access and cached, so bindings always get the same command
				// instance.
				return _connectCommand ?? (_connectCommand = new RelayCommand<PasswordBox>((pb) => Connect(pb.Password)));
			}
		}
		private void Connect(string password)
		{
			// Guards against a second click while a login is still running.
			if (ConnectInProgress) return;
			ConnectInProgress = true;
			_view.DisableWhileConnecting();

			if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(EnteredEmail))
			{
				CustomMessageBox.Show("The login and password should not be whitespace.", "Login failed", MessageBoxButton.OK, MessageBoxImage.Hand);
				ConnectInProgress = false;
				_view.SetUpFocus();
				return;
			}
			Task.Factory.StartNew(() =>
			{
				var findResponse = ApiClient.Instance.FindUser(EnteredEmail, password);
				if (findResponse.Succeed)
				{
					// The shared Auth gets the session and credentials before the id and settings
					// are loaded.
					ApiClient.Instance.Auth.ClientId = findResponse.clientId;
					ApiClient.Instance.Auth.SessionKey = findResponse.sessionKey;
					ApiClient.Instance.Auth.Email = EnteredEmail;
					ApiClient.Instance.Auth.Password = password;

					var cyvanixIdResponse = ApiClient.Instance.LoadCyvanixId();
					// A failed id lookup does not stop the login; settings load with whatever
					// CyvanixId already holds.
					if (cyvanixIdResponse.Succeed)
						ApiClient.Instance.Auth.CyvanixId = cyvanixIdResponse.data;
					Settings.LoadUserSettings(ApiClient.Instance.Auth.CyvanixId);
					// Creating and showing windows has to happen on the UI thread, so this part is
					// marshalled back from the worker.
					Application.Current.Dispatcher.Invoke(() =>
					{
						EnteredEmail = EnteredEmail.Trim();
						// An e-mail picked from the list is not written again; a newly typed one
						// is appended and shows first next time.
						if (EnteredEmail != SelectedEmail)
						{
							AddStoredEmail(EnteredEmail);
						}
						var oldMainWindow = Application.Current.MainWindow;
						// The new window becomes MainWindow before the old one closes, so closing
						// the old window no longer closes the application's main window.
						Application.Current.MainWindow = new MainWindow();
						Application.Current.MainWindow.DataContext = new MainWindowViewModel();
						oldMainWindow.Close();
						Application.Current.MainWindow.Show();
						SoundNotification.Instance.LoggedIn();
					});
				}
				else
				{
					CustomMessageBox.Show("Please check your e-mail and password.", "Login failed", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
				ConnectInProgress = false;
				// The form gets focus back only while Auth.Initialized is false.
				if (!ApiClient.Instance.Auth.Initialized)
					Application.Current.Dispatcher.BeginInvoke(() => { _view.SetUpFocus(); });
			}).ContinueWith(t =>
			{
				// A failure inside the worker is shown, and the form is enabled again for a retry.
				Logger.Log(t.Exception);
				CustomMessageBox.Show("The login could not be completed.", "Login failed", MessageBoxButton.OK, MessageBoxImage.Hand);
				ConnectInProgress = false;
				Application.Current.Dispatcher.BeginInvoke(() => { _view.SetUpFocus(); });
			}, TaskContinuationOptions.OnlyOnFaulted);
		}

		private RelayCommand _registerCommand;
		public RelayCommand RegisterCommand
		{
			get
			{
				return _registerCommand ?? (_registerCommand = new RelayCommand(Register));
			}
		}
		private void Register()
		{
			Helper.TryCatchLog(() =>
			{
				var oldMainWindow = Application.Current.MainWindow;
				// Same swap as after login: reassign MainWindow first, then close the old window.
				Application.Current.MainWindow = new RegisterWindow();
				oldMainWindow.Close();
				Application.Current.MainWindow.Show();
			});
		}

		private RelayCommand _exitCommand;
		public RelayCommand ExitCommand
		{
			get
			{
				return _exitCommand ?? (_exitCommand = new RelayCommand(Exit));
			}
		}
		private void Exit()
		{
			App.Current.Shutdown();
		}
	}
}
