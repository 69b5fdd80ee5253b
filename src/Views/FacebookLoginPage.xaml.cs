/*
 * On load, opens the Facebook OAuth dialog in an embedded browser and checks the address after
 * each navigation. When the fragment carries an access token, it stores the token in AccessToken
 * and closes itself. Callers read AccessToken after the window closes. It stays null if the user
 * closes the window first.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Web;
using System.Text.RegularExpressions;
using Cyvanix.Client.Win.Util;

namespace Cyvanix.Client.Win.Views
{
    /// <summary>
    /// Interaction logic for FacebookLoginWindow.xaml
    /// </summary>
    public partial class FacebookLoginWindow : Window
    {
        const string ApplicationId = "YOUR_FACEBOOK_APP_ID";
        private string _accessToken;

        public string AccessToken
        {
            get { return _accessToken; }
            private set { _accessToken = value; }
        }

        public FacebookLoginWindow()
        {
            InitializeComponent();
            DebugTools.AppendApplicationVersion(this);
            this.Loaded += new RoutedEventHandler(FacebookLoginWindow_Loaded);
        }

        void FacebookLoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // response_type=token asks for the token to come back in the address fragment, not in
            // the query string.
            string requestUrl = string.Format(@"https://www.facebook.com/dialog/oauth?client_id={0}&scope=xmpp_login&redirect_uri=http://www.facebook.com/connect/login_success.html&response_type=token", ApplicationId);
            // The handler is attached before Navigate is called, so the first navigation is also
            // seen.
            this.webBrowser.Navigated += new System.Windows.Navigation.NavigatedEventHandler(webBrowser_Navigated);
            this.webBrowser.Navigate(requestUrl);
        }

        void webBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Uri.Fragment includes the leading '#', so the check below finds it whenever a
            // fragment is present.
            string url = e.Uri.Fragment;

            if (url.Contains("access_token") && url.Contains("#"))  //if it is successful, then url="...client_id........#access_token=...&expires_in=...
            {
                // Replacing only the first '#' with '?' puts the fragment into query-string form
                // for HttpUtility.ParseQueryString.
                url = new Regex("#").Replace(url, "?", 1);  //convert url to the right format
                AccessToken = HttpUtility.ParseQueryString(url).Get("access_token");

                Close();
            }
        }
    }
}
