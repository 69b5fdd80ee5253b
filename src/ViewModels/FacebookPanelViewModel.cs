/*
 * Backs the Facebook panel. On creation it asks the API client in the background for a stored
 * Facebook id. Login opens a login dialog, builds a FacebookClient from the returned token and,
 * when no account was loaded, looks up the user's id and saves it. It then gathers friends who
 * also use the app, hands them to the Facebook XMPP manager, connects it and moves to the contacts
 * panel. A missing token only shows an error popup.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Facebook;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Communication.Responses;
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Views;
using Cyvanix.Client.Win.Xmpp;

namespace Cyvanix.Client.Win.ViewModels
{
    public class FacebookPanelViewModel : BasePanelViewModel
    {
        #region Fields

        private FacebookClient _fb;
        private string _fbId;
        private bool _isAccountConnected;
        private RelayCommand _loginCommand;

        #endregion

        public FacebookPanelViewModel()
        {
            PanelName = "FacebookPanel";

            // The stored account is loaded off the calling thread, and IsAccountConnected stays
            // false until it finishes, so a Login that runs first will fetch and save the id
            // again.
            Task.Factory.StartNew(() =>
            {
                GenericResponse<string>.ActionResponse response = ApiClient.Instance.LoadFbAccount();
                // Only a successful response with a non-blank id counts as a connected account;
                // otherwise both properties keep their defaults.
                if (response.Succeed && !string.IsNullOrWhiteSpace(response.data))
                {
                    IsAccountConnected = true;
                    FbId = response.data;
                }
            });
        }

        #region Properties
        
        public FacebookClient FB
        {
            get { return _fb; }
            set
            {
                _fb = value;
                OnPropertyChanged(() => FB);
            }
        }

        public string FbId
        {
            get { return _fbId; }
            set
            {
                _fbId = value;
                OnPropertyChanged(() => FbId);
            }
        }

        public bool IsAccountConnected
        {
            get { return _isAccountConnected; }
            set
            {
                _isAccountConnected = value;
                OnPropertyChanged(() => IsAccountConnected);
            }
        }

        #endregion

        #region Commands

        public RelayCommand LoginCommand
        {
            // The command is created on first access and reused afterwards.
            get { return _loginCommand ?? (_loginCommand = new RelayCommand(Login)); }
        }

        #endregion

        #region Private methods

        private void Login()
        {
            FacebookLoginWindow loginWindow = new FacebookLoginWindow();
            loginWindow.ShowDialog();
            // The token is read after ShowDialog returns, so the dialog has already closed.
            var accessToken = loginWindow.AccessToken;

            if (accessToken != null)
            {
                PopupManager.Main.Popup("Now you can send PGP messages to your Facebook friends.",
                    opacity: 0.95, headerText: "Facebook login succeed");

                FB = new FacebookClient(accessToken);

                if (!IsAccountConnected)
                {
                    Helper.TryCatchLog(() =>
                    {
                        dynamic me = FB.Get("me");
                        FbId = me.id;

                        ApiClient.Instance.SaveFbAccount(FbId);
                    });
                }

                // Uids are stored as strings in a set, so a uid returned twice is kept once.
                var friends = new HashSet<string>();

                Helper.TryCatchLog(() =>
                {
                    dynamic friendswithapp = FB.Get("fql",
                    new { q = "SELECT uid FROM user WHERE is_app_user=1 AND uid IN (SELECT uid2 FROM friend WHERE uid1 = me())" });

                    foreach (dynamic friendData in friendswithapp.data)
                    {
                        friends.Add(friendData.uid.ToString());
                    }
                });

                // AppUsers is set before Connect is called; if no rows were added, an empty set is
                // assigned.
                FacebookXmppManager.Instance.AppUsers = friends;
                FacebookXmppManager.Instance.Connect();

                PanelNavigator.Instance.ContactsPanelViewModel.NavigateToPanel();
            }
            else
            {
                PopupManager.Main.Popup("Please try again to login to Facebook.", 5000, PopupImages.Error, opacity: 0.95, headerText: "Facebook login failed");
            }
        }

        #endregion
    }
}
