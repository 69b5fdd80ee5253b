/*
 * Handles the contacts list's mouse input. A double-click on an item opens that contact's chat. A
 * left-button drag on an item starts a copy drag that carries its ContactInfoViewModel under the
 * "civm" format. The button press records the point that the move handler measures the drag
 * distance from.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyvanix.Client.Win.ViewModels;

namespace Cyvanix.Client.Win.Views
{
    public partial class ContactsPanel : UserControl
    {
        private Point _dragStartPoint;

        public ContactsPanel()
        {
            InitializeComponent();
        }

        private void ContactItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Items whose data context is not a ContactInfoViewModel are ignored.
            var civm = ((FrameworkElement)sender).DataContext as ContactInfoViewModel;
            if (civm != null)
                civm.ShowChat();
        }

        private void ContactItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // GetPosition(null) gives a point relative to the window, the same base MouseMove
            // uses, so the two points can be subtracted.
            _dragStartPoint = e.GetPosition(null);
        }

        private void ContactItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            // The drag starts only once the mouse has moved the system drag distance.
            Vector moved = e.GetPosition(null) - _dragStartPoint;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var civm = ((FrameworkElement)sender).DataContext as ContactInfoViewModel;
            // Drop targets read the data back under the "civm" format.
            if (civm != null)
                DragDrop.DoDragDrop((DependencyObject)sender, new DataObject("civm", civm), DragDropEffects.Copy);
        }
    }
}
