/*
 * Code-behind of the servers panel; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Cyvanix.Client.Win.Views
{
    public partial class ServersPanel : UserControl
    {
        public ServersPanel()
        {
            InitializeComponent();
        }
    }
}
