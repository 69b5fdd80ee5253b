/*
 * Loads the XAML content and adds the application version through DebugTools. Nothing else happens
 * in this code-behind.
 */
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Communication.Responses;
using Cyvanix.Client.Win.Controls;
using System.Windows;
using System.Windows.Controls;
using Cyvanix.Client.Win.Util;

namespace Cyvanix.Client.Win.Views
{
    /// <summary>
    /// Interaction logic for ContactInfoWindow.xaml
    /// </summary>
    public partial class ContactInfoWindow : Window
    {
        public ContactInfoWindow()
        {
            InitializeComponent();
            DebugTools.AppendApplicationVersion(this);
        }
    }
}
