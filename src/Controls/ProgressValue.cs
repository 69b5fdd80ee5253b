/*
 * Bindable progress state holding a description, a percentage and a completion flag. Each setter
 * raises PropertyChanged so that a bound view refreshes.
 */
using Cyvanix.Client.Win.ViewModels;

namespace Cyvanix.Client.Win.Controls
{
	public class ProgressValue : NotifyPropertyChangedBase
	{
		private string _description;
		private int _percentage;
		private bool _workCompleted;

		public string Description
		{
			get { return _description; }
			set { _description = value; OnPropertyChanged(() => Description); }
		}

		public int Percentage
		{
			get { return _percentage; }
			// There is no range check, so any int is stored as given.
			set { _percentage = value; OnPropertyChanged(() => Percentage); }
		}

		public bool WorkCompleted
		{
			get { return _workCompleted; }
			set { _workCompleted = value; OnPropertyChanged(() => WorkCompleted); }
		}
	}
}
