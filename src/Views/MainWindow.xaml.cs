using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyvanix.Client.Win.Controls;

namespace Cyvanix.Client.Win.Views
{
    /// <summary>
    /// The DataContext (a MainWindowViewModel) is set by whoever creates the window, after the
    /// constructor: the view model's constructor needs PopupManager.Main, which is set here.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            PopupManager.Main = new PopupManager(PopupItemAppearStyle.Right, MainWindowPopupControl);
            Loaded += (_, __) =>
            {
                if (Settings.User.MinimizeToTray)
                    this.EnableMinimizeToTray();
            };
        }

        /// <summary>
        /// Shows the text as the taskbar overlay icon; null clears it.
        /// </summary>
        public void SetTaskbarOverlayText(string text)
        {
            if (text == null)
            {
                TaskbarItemInfo.Overlay = null;
                return;
            }

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawEllipse(Brushes.Red, null, new Point(8, 8), 8, 8);
                var formattedText = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 10, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(formattedText, new Point(8 - formattedText.Width / 2, 8 - formattedText.Height / 2));
            }

            var bitmap = new RenderTargetBitmap(16, 16, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            TaskbarItemInfo.Overlay = bitmap;
        }
    }
}
