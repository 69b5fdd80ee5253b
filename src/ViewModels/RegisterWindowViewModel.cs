/*
 * Backs the registration window. First name, last name, email and the terms checkbox are
 * properties that raise change notifications, while the two passwords are read straight from the
 * view's password boxes. RegisterUser checks the input and reports only the first problem it
 * finds. It then signs up through the ApiClient singleton, logs in with the same email and
 * password, fills the shared Auth state, loads user settings, and replaces the main window on the
 * UI thread. Each command is created on first access and reused after that.
 */
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Communication.Responses;
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Views;
using System;
using System.Windows;

namespace Cyvanix.Client.Win.ViewModels
{
    public class RegisterWindowViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Kept so RegisterUser can read PasswordBox1 and PasswordBox2 directly from the view.
        /// </summary>
        RegisterWindow _view;

        public RegisterWindowViewModel(RegisterWindow view)
        {
            _view = view;
        }

        #region Properties

        string _firstName;
        public string FirstName
        {
            get { return _firstName; }
            set
            {
                _firstName = value;
                OnPropertyChanged(() => FirstName);
            }
        }

        string _lastName;
        public string LastName
        {
            get { return _lastName; }
            set
            {
                _lastName = value;
                OnPropertyChanged(() => LastName);
            }
        }

        string _email;
        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;
                OnPropertyChanged(() => Email);
            }
        }

        bool _termsAccepted;
        public bool TermsAccepted
        {
            get { return _termsAccepted; }
            set
            {
                _termsAccepted = value;
                OnPropertyChanged(() => TermsAccepted);
            }
        }

        #endregion

        #region Commands

        RelayCommand _showTermsOfServiceCommand;
        public RelayCommand ShowTermsOfServiceCommand
        {
            get
            {
                // Built on the first get and cached, so every binding gets the same command
                // instance.
                return _showTermsOfServiceCommand ??
                    (_showTermsOfServiceCommand = new RelayCommand(ShowTermsOfService));
            }
        }

        void ShowTermsOfService()
        {
            Helper.TryCatchLog(() =>
            {
                // Process.Start with a web address hands it to the system's default handler,
                // normally the browser.
                System.Diagnostics.Process.Start("https://www.valvavik.com/terms_of_services");
            });
        }


        RelayCommand _registerUserCommand;
        public RelayCommand RegisterUserCommand
        {
            get
            {
                return _registerUserCommand ??
                    (_registerUserCommand = new RelayCommand(RegisterUser));
            }
        }

        void RegisterUser()
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                // msg stays null until a check fails, and each later check first tests msg ==
                // null, so only the first failure is shown. For example, a blank last name
                // together with mismatched passwords shows only the last-name message.
                string msg = null;

                if (msg == null && string.IsNullOrWhiteSpace(FirstName))
                    msg = "First name cannot be whitespace.";

                if (msg == null && string.IsNullOrWhiteSpace(LastName))
                    msg = "Last name cannot be whitespace.";

                if (msg == null && string.IsNullOrWhiteSpace(Email))
                    msg = "Email cannot be whitespace.";

                if (msg == null && string.IsNullOrWhiteSpace(_view.PasswordBox1.Password))
                    msg = "Password cannot be whitespace.";

                // Runs only once the first box is known to be non-blank, so an empty second box
                // fails here as a mismatch.
                if (msg == null && (_view.PasswordBox1.Password != _view.PasswordBox2.Password))
                    msg = "Passwords should match.";

                if (msg == null && !TermsAccepted)
                    msg = "In order to continue you should accept the terms of service.";


                if (msg != null)
                {
                    CustomMessageBox.Show(msg, "Cannot create a new user.",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    // Returns from the lambda before any request is sent.
                    return;
                }

                string password = _view.PasswordBox1.Password;

                GenericResponse<object>.ActionResponse resp =
                    ApiClient.Instance.SignUp(FirstName, LastName, Email, password);

                if (resp.Succeed)
                {
                    // A successful sign-up is followed at once by a login with the same
                    // credentials, so the new user gets a session without a separate login step.
                    GenericResponse<object>.ActionResponse loginResp =
                        ApiClient.Instance.FindUser(Email, password);

                    if (loginResp.Succeed)
                    {
                        // Auth is filled in before LoadCyvanixId is called on the same ApiClient
                        // instance.
                        ApiClient.Instance.Auth.ClientId = loginResp.clientId;
                        ApiClient.Instance.Auth.SessionKey = loginResp.sessionKey;
                        ApiClient.Instance.Auth.Email = Email;
                        ApiClient.Instance.Auth.Password = password;

                        // If this fails, CyvanixId keeps its earlier value and the settings below
                        // are still loaded with it.
                        var cyvanixIdResponse = ApiClient.Instance.LoadCyvanixId();

                        if (cyvanixIdResponse.Succeed)
                            ApiClient.Instance.Auth.CyvanixId = cyvanixIdResponse.data;

                        Settings.LoadUserSettings(ApiClient.Instance.Auth.CyvanixId);

                        // Invoke runs the window changes synchronously on the UI thread, where WPF
                        // windows must be created, shown and closed.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Window previousMainWindow = Application.Current.MainWindow;
                            // The new window becomes MainWindow before the previous one is closed,
                            // so the application has a main window throughout the switch.
                            Application.Current.MainWindow = new MainWindow();
                            Application.Current.MainWindow.DataContext = new MainWindowViewModel();
                            previousMainWindow.Close();
                            Application.Current.MainWindow.Show();
                            Sounds.SoundNotification.Instance.LoggedIn();
                        });
                    }
                    else
                    {
                        CustomMessageBox.Show("Please check your e-mail and password.", "Login failed",
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    }
                }
                else
                {
                    string message = resp.message;
                    // Only this error code gets a custom text. Any other failure shows the
                    // server's message as it was returned.
                    if (resp.errorCode == (int)BasicErrors.EmailAlreadyInUse)
                        message = "The email is already in use. Please provide a different email.";

                    CustomMessageBox.Show(message, "Cannot create a new user.",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                }
            });
        }

        RelayCommand _exitCommand;
        public RelayCommand ExitCommand
        {
            get
            {
                return _exitCommand ??
                    (_exitCommand = new RelayCommand(Exit));
            }
        }

        void Exit()
        {
            // Ends the whole application, not just this window.
            App.Current.Shutdown();
        }

        #endregion
    }
}
