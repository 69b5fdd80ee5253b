using System;
using System.Windows;
using agsXMPP;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Xmpp;

namespace Cyvanix.Client.Win.ViewModels
{
	/// <summary>
	/// View model of AddContactWindow. The window closes itself when ClosingRequest is raised.
	/// </summary>
	public class AddContactViewModel : NotifyPropertyChangedBase
	{
		private ContactsPanelViewModel _contactsPanelViewModel;
		private string _cyvanixId;
		private string _nickname;
		private RelayCommand _addCommand;
		private RelayCommand _cancelCommand;

		public event EventHandler ClosingRequest;

		#region Properties

		/// <summary>
		/// The panel that sends the subscription for the new contact.
		/// </summary>
		public ContactsPanelViewModel ContactsPanelViewModel
		{
			get { return _contactsPanelViewModel; }
			set
			{
				_contactsPanelViewModel = value;
				OnPropertyChanged(() => ContactsPanelViewModel);
			}
		}

		public string CyvanixId
		{
			get { return _cyvanixId; }
			set
			{
				_cyvanixId = value;
				OnPropertyChanged(() => CyvanixId);
			}
		}

		public string Nickname
		{
			get { return _nickname; }
			set
			{
				_nickname = value;
				OnPropertyChanged(() => Nickname);
			}
		}

		#endregion

		#region Commands

		public RelayCommand AddCommand
		{
			get { return _addCommand ?? (_addCommand = new RelayCommand(Add)); }
		}

		/// <summary>
		/// The ID must exist on the server. A blank nickname is replaced by the name the server
		/// knows for the ID.
		/// </summary>
		private void Add()
		{
			Helper.TryCatchWrap<CyvanixException>(() =>
			{
				if (string.IsNullOrWhiteSpace(CyvanixId))
				{
					CustomMessageBox.Show("Please enter the ID of the contact.", "Cannot add the contact",
						MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}

				var existResponse = ApiClient.Instance.IsExistCyvanixId(CyvanixId);
				if (!existResponse.Succeed)
				{
					CustomMessageBox.Show("No user has this ID.", "Cannot add the contact",
						MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}

				string nickname = string.IsNullOrWhiteSpace(Nickname)
					? ContactsPanelViewModel.GetDefaultNickNameByCyvanixId(CyvanixId)
					: Nickname;

				ContactsPanelViewModel.SendSubscription(new Jid(CyvanixId, XmppManager.XmppServer, CyvanixId), nickname);

				OnClosingRequest();
			});
		}

		public RelayCommand CancelCommand
		{
			get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(OnClosingRequest)); }
		}

		#endregion

		private void OnClosingRequest()
		{
			var handler = ClosingRequest;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
