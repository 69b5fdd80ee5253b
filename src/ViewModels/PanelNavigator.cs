/*
 * Keeps one shared navigator that owns every panel view model and the panel shown now. Each
 * property setter raises PropertyChanged, so views bound to the navigator follow changes. The
 * panel properties stay null until CreatePanels fills them. After that,
 * BasePanelViewModel.NavigateToPanel moves CurrentPanel from panel to panel. MainWindowViewModel's
 * constructor runs CreatePanels and then navigates to the contacts panel.
 */
namespace Cyvanix.Client.Win.ViewModels
{
	/// <summary>
	/// Holds the main window's panels and the one currently shown.
	/// </summary>
	public class PanelNavigator : NotifyPropertyChangedBase
	{
		#region Singleton code

		/// <summary>
		/// The lock that guards the first creation of the shared instance in Instance.
		/// </summary>
		private static volatile object _classSyncRoot = new object();
		private static PanelNavigator _instance;

		public static PanelNavigator Instance
		{
			get
			{
				// The outer check skips the lock once the instance exists. The inner check, under
				// the lock, keeps two threads that both saw null from each creating a navigator.
				if (_instance == null)
				{
					lock (_classSyncRoot)
						if (_instance == null)
							_instance = new PanelNavigator();
				}

				return _instance;
			}
		}

		/// <summary>
		/// Private, so Instance is the only way to get a navigator.
		/// </summary>
		private PanelNavigator()
		{
		}

		#endregion

		private BasePanelViewModel _currentPanel;
		private ContactsPanelViewModel _contactsPanelViewModel;
		private KeysPanelViewModel _keysPanelViewModel;
		private ServersPanelViewModel _serversPanelViewModel;
		private SettingsPanelViewModel _settingsPanelViewModel;
		private FacebookPanelViewModel _facebookPanelViewModel;
		private PluginsPanelViewModel _pluginsPanelViewModel;
		private MyAccountPanelViewModel _myAccountPanelViewModel;

		/// <summary>
		/// Null until the first NavigateToPanel call sets it.
		/// </summary>
		public BasePanelViewModel CurrentPanel
		{
			get { return _currentPanel; }
			set
			{
				_currentPanel = value;
				OnPropertyChanged(() => CurrentPanel);
			}
		}

		public ContactsPanelViewModel ContactsPanelViewModel
		{
			get { return _contactsPanelViewModel; }
			// Only CreatePanels sets the panel properties, so outside code cannot swap a single
			// panel.
			private set
			{
				_contactsPanelViewModel = value;
				OnPropertyChanged(() => ContactsPanelViewModel);
			}
		}

		public KeysPanelViewModel KeysPanelViewModel
		{
			get { return _keysPanelViewModel; }
			private set
			{
				_keysPanelViewModel = value;
				OnPropertyChanged(() => KeysPanelViewModel);
			}
		}

		public ServersPanelViewModel ServersPanelViewModel
		{
			get { return _serversPanelViewModel; }
			private set
			{
				_serversPanelViewModel = value;
				OnPropertyChanged(() => ServersPanelViewModel);
			}
		}

		public SettingsPanelViewModel SettingsPanelViewModel
		{
			get { return _settingsPanelViewModel; }
			private set
			{
				_settingsPanelViewModel = value;
				OnPropertyChanged(() => SettingsPanelViewModel);
			}
		}

		public FacebookPanelViewModel FacebookPanelViewModel
		{
			get { return _facebookPanelViewModel; }
			private set
			{
				_facebookPanelViewModel = value;
				OnPropertyChanged(() => FacebookPanelViewModel);
			}
		}

		public PluginsPanelViewModel PluginsPanelViewModel
		{
			get { return _pluginsPanelViewModel; }
			private set
			{
				_pluginsPanelViewModel = value;
				OnPropertyChanged(() => PluginsPanelViewModel);
			}
		}

		public MyAccountPanelViewModel MyAccountPanelViewModel
		{
			get { return _myAccountPanelViewModel; }
			private set
			{
				_myAccountPanelViewModel = value;
				OnPropertyChanged(() => MyAccountPanelViewModel);
			}
		}

		/// <summary>
		/// Called once Instance exists, because the panels' constructors start work that reads
		/// PanelNavigator.Instance. Keys comes first: it initializes the key store that chats and
		/// the plugin API read. Contacts comes before Servers, whose VPN handlers use it.
		/// </summary>
		public void CreatePanels()
		{
			// A second call would replace every panel with new instances.
			KeysPanelViewModel = new KeysPanelViewModel();
			ContactsPanelViewModel = new ContactsPanelViewModel();
			ServersPanelViewModel = new ServersPanelViewModel();
			SettingsPanelViewModel = new SettingsPanelViewModel();
			FacebookPanelViewModel = new FacebookPanelViewModel();
			PluginsPanelViewModel = new PluginsPanelViewModel();
			// The two sub-panels are set in the initializer. BillingPanelViewModel's constructor
			// starts loading its data on a pool thread and returns before the load ends.
			MyAccountPanelViewModel = new MyAccountPanelViewModel
			{
				BillingPanelViewModel = new BillingPanelViewModel(),
				ChangePasswordPanelViewModel = new ChangePasswordPanelViewModel()
			};
		}
	}
}
