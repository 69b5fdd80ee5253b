/*
 * Sets up the chat window and its popup manager, and hides the window instead of closing it.
 */
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Util;
using System.Windows;
using System.Windows.Controls;

namespace Cyvanix.Client.Win.Views
{
    /// <summary>
    /// Interaction logic for ChatWindow.xaml
    /// </summary>
    public partial class ChatWindow : Window
    {
        public ChatWindow()
        {
            InitializeComponent();
            DebugTools.AppendApplicationVersion(this);
            // Stores the manager in the static PopupManager.Chat, tied to this window's popup
            // control.
            PopupManager.Chat = new PopupManager(PopupItemAppearStyle.Left, ChatWindowPopupControl);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                // Cancelling the close and hiding the window keeps this instance, and its popup
                // manager, alive so it can be shown again.
                e.Cancel = true;
                Hide();
            });
        }
    }
}
