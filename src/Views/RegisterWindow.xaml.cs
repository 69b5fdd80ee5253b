/*
 * Code-behind for the registration window: it binds a view model, focuses the first-name box once
 * loaded, and moves the window when dragged with the left mouse button.
 */
using System.Windows;
using System.Windows.Input;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Util;
using Cyvanix.Client.Win.ViewModels;

namespace Cyvanix.Client.Win.Views
{
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
            DebugTools.AppendApplicationVersion(this);

            DataContext = new RegisterWindowViewModel(this);
            Loaded += (_, __) => SetUpFocus();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Moves the window while the left button is held on any area that does not handle the
            // press itself.
            DragMove();
        }

        internal void SetUpFocus()
        {
            Helper.TryCatchWrap<CyvanixException>(() => { FirstNameTextBox.Focus(); });
        }
    }
}
