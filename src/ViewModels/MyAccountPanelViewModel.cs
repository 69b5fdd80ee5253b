/*
 * Holds the My Account panel's view model, exposing billing and password-change view models as
 * change-notifying properties; neither is created here, so both stay null until assigned.
 */
namespace Cyvanix.Client.Win.ViewModels
{
	public class MyAccountPanelViewModel : BasePanelViewModel
	{
		private BillingPanelViewModel _billingPanelViewModel;
		public BillingPanelViewModel BillingPanelViewModel { get { return _billingPanelViewModel; } set { _billingPanelViewModel = value; OnPropertyChanged(() => BillingPanelViewModel); } }
		private ChangePasswordPanelViewModel _changePasswordPanelViewModel;
		public ChangePasswordPanelViewModel ChangePasswordPanelViewModel { get { return _changePasswordPanelViewModel; } set { _changePasswordPanelViewModel = value; OnPropertyChanged(() => ChangePasswordPanelViewModel); } }

		public MyAccountPanelViewModel()
		{
			PanelName = "MyAccountPanel";
		}
		
	}
}
