/*
 * Loads the XAML content and passes the window to DebugTools.AppendApplicationVersion, with no
 * other code-behind logic.
 */
using Cyvanix.Client.Win.Util;
using System.Windows;
using System.Windows.Controls;

namespace Cyvanix.Client.Win.Views
{
    /// <summary>
    /// Interaction logic for AddContactWindow.xaml
    /// </summary>
    public partial class AddContactWindow : Window
    {
        public AddContactWindow()
        {
            InitializeComponent();
            DebugTools.AppendApplicationVersion(this);
        }
    }
}
