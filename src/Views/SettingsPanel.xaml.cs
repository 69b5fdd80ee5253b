/*
 * Code-behind of the settings panel; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Cyvanix.Client.Win.Views
{
    public partial class SettingsPanel : UserControl
    {
        public SettingsPanel()
        {
            InitializeComponent();
        }
    }
}
