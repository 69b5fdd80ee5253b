using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cyvanix.Client.Win.Controls
{
	/// <summary>
	/// One popup notification: a bordered box with its header, image, message and a close button,
	/// which closes itself when its countdown ends.
	/// </summary>
	public class PopupItem
	{
		private readonly string _message;
		private readonly bool _removeOnPageChange;
		private readonly ImageSource _image;
		private readonly string _headerText;
		private readonly double _opacity;
		private Border _control;
		private bool _isVisible = true;
		private DispatcherTimer _closeTimer;
		private DateTime? _closeTime;

		public PopupItem(string message, ImageSource image, bool removeOnPageChange, string headerText, double opacity)
		{
			_message = message;
			_removeOnPageChange = removeOnPageChange;

			_image = image;
			_headerText = headerText;
			_opacity = opacity;
		}

		public event EventHandler Closed;

		public string Message
		{
			get { return _message; }
		}

		public bool RemoveOnPageChange
		{
			get { return _removeOnPageChange; }
		}

		/// <summary>
		/// The box is built at its first use, on the thread that uses it: PopupManager touches it only on
		/// its dispatcher, so a popup can be raised from any thread.
		/// </summary>
		public UIElement Control
		{
			get { return _control ?? (_control = CreateControl()); }
		}

		public EventHandler OnClick { get; set; }

		/// <summary>
		/// False collapses the control; the change is made on the control's dispatcher.
		/// </summary>
		public bool IsVisible
		{
			get { return _isVisible; }
			set
			{
				_isVisible = value;
				if (_control != null)
					_control.Dispatcher.BeginInvoke(() => _control.Visibility = value ? Visibility.Visible : Visibility.Collapsed);
			}
		}

		/// <summary>
		/// The time left before the popup closes itself; int.MaxValue while it stays until closed.
		/// </summary>
		public int MillisecondsBeforeAutoClose
		{
			get
			{
				var closeTime = _closeTime;
				return closeTime.HasValue
					? (int)Math.Max(0, (closeTime.Value - DateTime.Now).TotalMilliseconds)
					: int.MaxValue;
			}
		}

		/// <summary>
		/// Restarts the countdown; a negative time keeps the popup until it is closed.
		/// </summary>
		public void SetupCloseTimer(int visibleTime)
		{
			if (_closeTimer != null)
				_closeTimer.Stop();

			if (visibleTime < 0)
			{
				_closeTime = null;
				return;
			}

			_closeTime = DateTime.Now.AddMilliseconds(visibleTime);
			_closeTimer = new DispatcherTimer(DispatcherPriority.Normal, Control.Dispatcher) { Interval = TimeSpan.FromMilliseconds(visibleTime) };
			_closeTimer.Tick += (s, e) => RaiseClosed();
			_closeTimer.Start();
		}

		private Border CreateControl()
		{
			var closeButton = new Button { Content = "x", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(4, 0, 4, 0) };
			closeButton.Click += (s, e) =>
			{
				e.Handled = true;
				RaiseClosed();
			};

			var header = new DockPanel();
			DockPanel.SetDock(closeButton, Dock.Right);
			header.Children.Add(closeButton);
			header.Children.Add(new TextBlock { Text = _headerText, FontWeight = FontWeights.Bold });

			var body = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
			if (_image != null)
				body.Children.Add(new Image { Source = _image, Width = 32, Height = 32, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top });
			body.Children.Add(new TextBlock { Text = _message, TextWrapping = TextWrapping.Wrap });

			var content = new StackPanel();
			content.Children.Add(header);
			content.Children.Add(body);

			var control = new Border
			{
				Child = content,
				Width = 280,
				Padding = new Thickness(8),
				Background = Brushes.White,
				BorderBrush = Brushes.Gray,
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(4),
				Opacity = _opacity,
				Visibility = _isVisible ? Visibility.Visible : Visibility.Collapsed
			};
			control.MouseLeftButtonUp += (s, e) =>
			{
				var handler = OnClick;
				if (handler != null)
					handler(this, EventArgs.Empty);
			};
			return control;
		}

		private void RaiseClosed()
		{
			if (_closeTimer != null)
				_closeTimer.Stop();

			_closeTime = null;

			var handler = Closed;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
