using System.Windows;
using System.Windows.Controls;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Controls;

namespace Cyvanix.Client.Win.ViewModels
{
	/// <summary>
	/// Changes the account password, shown inside the My Account panel. As in RegisterWindow, the
	/// new password is read from two PasswordBoxes named PasswordBox1 and PasswordBox2, because
	/// their Password property cannot be data-bound. The view passes the element that holds them
	/// as the command parameter.
	/// </summary>
	public class ChangePasswordPanelViewModel : BasePanelViewModel
	{
		private RelayCommand<FrameworkElement> _changePasswordCommand;

		public ChangePasswordPanelViewModel()
		{
			PanelName = "ChangePasswordPanel";
		}

		/// <summary>
		/// The parameter is the view (or any element in its name scope) whose PasswordBoxes are
		/// named PasswordBox1 and PasswordBox2.
		/// </summary>
		public RelayCommand<FrameworkElement> ChangePasswordCommand
		{
			get
			{
				return _changePasswordCommand ??
					(_changePasswordCommand = new RelayCommand<FrameworkElement>(ChangePassword));
			}
		}

		private void ChangePassword(FrameworkElement view)
		{
			Helper.TryCatchWrap<CyvanixException>(() =>
			{
				var passwordBox1 = (PasswordBox)view.FindName("PasswordBox1");
				var passwordBox2 = (PasswordBox)view.FindName("PasswordBox2");

				// Only the first failing rule is reported.
				string msg = null;

				if (string.IsNullOrWhiteSpace(passwordBox1.Password))
					msg = "Password cannot be whitespace.";

				if (msg == null && passwordBox1.Password != passwordBox2.Password)
					msg = "Passwords should match.";

				if (msg != null)
				{
					PopupManager.Main.Popup(msg, 5000, PopupImages.Exclamation,
						headerText: "Cannot change the password");
					return;
				}

				// Read once so that the server and Auth get the same value.
				string newPassword = passwordBox1.Password;

				var response = ApiClient.Instance.UpdatePassword(newPassword);

				if (response.Succeed)
				{
					ApiClient.Instance.Auth.Password = newPassword;
					PopupManager.Main.Popup("Your password has been changed.", 5000, PopupImages.Information,
						headerText: "Password changed");
				}
				else
				{
					PopupManager.Main.Popup(response.message, 5000, PopupImages.Error,
						headerText: "Cannot change the password");
				}
			});
		}
	}
}
