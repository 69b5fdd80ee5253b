/*
 * A window whose constructor only loads its markup through InitializeComponent.
 */
using System.Windows;

namespace Cyvanix.Client.Win.Controls
{
    public partial class ProgressBarWindow : Window
    {
        public ProgressBarWindow()
        {
            InitializeComponent();
        }
    }
}
