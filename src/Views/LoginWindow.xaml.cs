using System.Windows;
using Cyvanix.Client.Win.ViewModels;

namespace Cyvanix.Client.Win.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();

            DataContext = new LoginWindowViewModel(this);
            // Focus can be set only once the window has loaded.
            Loaded += (_, __) => SetUpFocus();
        }

        /// <summary>
        /// Disables the form while a login attempt runs.
        /// </summary>
        internal void DisableWhileConnecting()
        {
            Helper.TryCatchWrap<CyvanixException>(() => { LoginForm.IsEnabled = false; });
        }

        /// <summary>
        /// Enables the form and puts the focus in the e-mail box.
        /// </summary>
        internal void SetUpFocus()
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                LoginForm.IsEnabled = true;
                EmailComboBox.Focus();
            });
        }
    }
}
