/*
 * Code-behind of the My Account panel; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Cyvanix.Client.Win.Views
{
    public partial class MyAccountPanel : UserControl
    {
        public MyAccountPanel()
        {
            InitializeComponent();
        }
    }
}
