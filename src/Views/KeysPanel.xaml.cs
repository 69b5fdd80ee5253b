/*
 * Code-behind of the keys panel; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Cyvanix.Client.Win.Views
{
    public partial class KeysPanel : UserControl
    {
        public KeysPanel()
        {
            InitializeComponent();
        }
    }
}
