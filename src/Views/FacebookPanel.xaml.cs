/*
 * Code-behind of the Facebook panel; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Cyvanix.Client.Win.Views
{
    public partial class FacebookPanel : UserControl
    {
        public FacebookPanel()
        {
            InitializeComponent();
        }
    }
}
