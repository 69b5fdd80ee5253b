using Cyvanix.Client.Win.Controls;

namespace Cyvanix.Client.Win.ViewModels
{
	/// <summary>
	/// Base of the panels shown in the main window. A panel becomes the navigator's current panel
	/// through NavigateToPanel, which the main window's buttons reach through NavigateCommand.
	/// </summary>
	public class BasePanelViewModel : NotifyPropertyChangedBase
	{
		private string _panelName;
		private RelayCommand _navigateCommand;

		public string PanelName
		{
			get { return _panelName; }
			set
			{
				_panelName = value;
				OnPropertyChanged(() => PanelName);
			}
		}

		public RelayCommand NavigateCommand
		{
			get { return _navigateCommand ?? (_navigateCommand = new RelayCommand(NavigateToPanel)); }
		}

		/// <summary>
		/// Makes this panel the current one, hides the popups that belong to the previous page, then
		/// lets the panel refresh itself through OnActivated.
		/// </summary>
		public void NavigateToPanel()
		{
			PanelNavigator.Instance.CurrentPanel = this;
			PopupManager.Main.PageChanging();
			OnActivated();
		}

		/// <summary>
		/// Called each time the panel is navigated to. Does nothing here.
		/// </summary>
		protected virtual void OnActivated()
		{
		}
	}
}
