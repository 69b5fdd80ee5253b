/*
 * Holds WPF image sources for the system information, exclamation and error icons, which
 * Initialize builds. Until Initialize runs, all three properties return null.
 */
using System.Windows.Media;
using System.Windows.Threading;

namespace Cyvanix.Client.Win.Controls
{
  public static class PopupImages
  {
    public static void Initialize()
    {
        // Invoke runs the conversions synchronously on the application's dispatcher thread and
        // blocks until they finish. App.Current must already exist when this is called.
        App.Current.Dispatcher.Invoke(() =>
          {
            Information = WpfExtensions.ToImageSource(System.Drawing.SystemIcons.Information);
            Exclamation = WpfExtensions.ToImageSource(System.Drawing.SystemIcons.Exclamation);
            Error = WpfExtensions.ToImageSource(System.Drawing.SystemIcons.Error);
          }); 
    }

      public static ImageSource Information
      {
          get { return _information; }
          // The setters are private, so only Initialize assigns these, and calling it again
          // replaces the images.
          private set { _information = value; }
      }

      public static ImageSource Exclamation
      {
          get { return _exclamation; }
          private set { _exclamation = value; }
      }

      public static ImageSource Error
      {
          get { return _error; }
          private set { _error = value; }
      }

      static ImageSource _information;

      static ImageSource _exclamation;

      static ImageSource _error;
  }
}
