using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Communication.Responses;
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Plugins.PluginsApi;
using Cyvanix.Client.Win.Views;

namespace Cyvanix.Client.Win.ViewModels
{
	/// <summary>
	/// View model of the main window. The panels themselves are held by PanelNavigator.
	/// </summary>
	public class MainWindowViewModel : NotifyPropertyChangedBase
	{
		private const int RefreshCountryIpDelayMilliseconds = 2000;

		private static MainWindowViewModel _current;

		private string _countryIp;
		private RelayCommand _aboutCommand;
		private RelayCommand _exitCommand;

		/// <summary>
		/// The last one constructed. Panels reach it to refresh the shown IP address.
		/// </summary>
		public static MainWindowViewModel Current
		{
			get { return _current; }
			private set { _current = value; }
		}

		/// <summary>
		/// Set before the panels are created, because their constructors may start work that uses
		/// Current. PopupManager.Main must already exist: the main window's constructor sets it.
		/// </summary>
		public MainWindowViewModel()
		{
			Helper.TryCatchWrap<CyvanixException>(() =>
			{
				Current = this;

				PanelNavigator.Instance.CreatePanels();
				PanelNavigator.Instance.ContactsPanelViewModel.NavigateToPanel();

				PluginApiServiceHost.Instance.Start();

				RefreshCountryIp(3, true, false);
			});
		}

		#region Properties

		/// <summary>
		/// "ip (country)" as the API server sees this machine, or "N/A".
		/// </summary>
		public string CountryIp
		{
			get { return _countryIp; }
			set
			{
				_countryIp = value;
				OnPropertyChanged(() => CountryIp);
			}
		}

		#endregion

		#region Commands

		public RelayCommand AboutCommand
		{
			get { return _aboutCommand ?? (_aboutCommand = new RelayCommand(ShowAbout)); }
		}

		private void ShowAbout()
		{
			Helper.TryCatchLog(() =>
			{
				var aboutWindow = new AboutWindow { Owner = Application.Current.MainWindow };
				aboutWindow.ShowDialog();
			});
		}

		public RelayCommand ExitCommand
		{
			get { return _exitCommand ?? (_exitCommand = new RelayCommand(Exit)); }
		}

		/// <summary>
		/// Ends the whole application.
		/// </summary>
		private void Exit()
		{
			App.Current.Shutdown();
		}

		#endregion

		/// <summary>
		/// Asks the API server for this machine's address, up to attempts times, two seconds apart,
		/// until one call succeeds. When async the work runs on a pool thread and this returns at
		/// once. When showPopup the result is popped up.
		/// </summary>
		public void RefreshCountryIp(int attempts, bool async, bool showPopup)
		{
			Action refresh = () => Helper.TryCatchLog(() =>
			{
				DefineIpResponse.ActionResponse response = null;

				for (var attempt = 0; attempt < attempts; attempt++)
				{
					if (attempt > 0)
						Thread.Sleep(RefreshCountryIpDelayMilliseconds);

					response = ApiClient.Instance.DefineIp();

					if (response.Succeed)
						break;

					Logger.Log("DefineIp failed (attempt {0} of {1}): {2}", attempt + 1, attempts, response.message);
				}

				if (response != null && response.Succeed && response.data != null)
					CountryIp = string.Format("{0} ({1})", response.data.ipAddress, response.data.countryName);
				else
					CountryIp = "N/A";

				if (showPopup)
					PopupManager.Main.Popup("Your IP address: " + CountryIp, 5000, PopupImages.Information,
						headerText: "IP address");
			});

			if (async)
				Task.Factory.StartNew(refresh);
			else
				refresh();
		}
	}
}
