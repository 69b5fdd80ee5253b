/*
 * Code-behind of the plugins panel; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Cyvanix.Client.Win.Views
{
    public partial class PluginsPanel : UserControl
    {
        public PluginsPanel()
        {
            InitializeComponent();
        }
    }
}
