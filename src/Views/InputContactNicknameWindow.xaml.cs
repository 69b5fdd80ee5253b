using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Util;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyvanix.Client.Win.Views
{
    /// <summary>
    /// Interaction logic for InputContactNicknameWindow.xaml
    /// </summary>
    public partial class InputContactNicknameWindow : Window
    {
        public InputContactNicknameWindow()
        {
            InitializeComponent();
            DebugTools.AppendApplicationVersion(this);
            // The window is its own DataContext so the markup can bind to DefaultNickname and the
            // other properties.
            this.DataContext = this;
            // Callers set DefaultNickname after the constructor, so the box takes it when shown.
            Loaded += (s, e) => NicknameTextBox.Text = DefaultNickname;
        }
        // This field is not an element in the window. Just a place to store the default value.
        private string _defaultNickname;
        public string DefaultNickname
        {
            get { return _defaultNickname; }
            set { _defaultNickname = value; }
        }

        private string _enteredNickname;
        public string EnteredNickname
        {
            get { return _enteredNickname; }
            set { _enteredNickname = value; }
        }

        bool _okPressed;
        /// <summary>
        /// Callers check this after the dialog closes. It stays false unless OK was pressed with a
        /// non-blank nickname.
        /// </summary>
        public bool OkClicked
        {
            get { return _okPressed; }
            set { _okPressed = value; }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Stored trimmed. On blank input the window stays open, and EnteredNickname holds the
            // empty string.
            EnteredNickname = NicknameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(EnteredNickname))
            {
                CustomMessageBox.Show("The nickname should not be a whitespace string.", "Invalid nickname",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }
            OkClicked = true;
            Close();
        }
    }
}
