/*
 * Fills the about box with a fixed text that includes the running application's version, and
 * closes the window when Escape is pressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyvanix.Client.Win.Views
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            Version version = App.Current.Version;
            string aboutText = "Kript - your Right to Privacy." + Environment.NewLine +
                string.Format(@"version {0}.{1} (build {2}.{3})",
                    version.Major, version.Minor, version.Build, version.Revision) + Environment.NewLine +
                "Developed by CYVANIX SERVICE" + Environment.NewLine + Environment.NewLine +
                "\x00a9 Copyright 2013-2014 CYVANIX SERVICE :: Right To Privacy. All rights reserved.";
            AboutTextBox.Text = aboutText;

            // Listens on the window itself, so Escape closes it whichever child has focus.
            this.KeyDown += new System.Windows.Input.KeyEventHandler(AboutWindow_KeyDown);
        }

        void AboutWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                Close();
        }
    }
}
