/*
 * Holds one log entry and its selection state for a list, and raises a change notification
 * whenever either one is set.
 */
using Pelvetro.WebConnector.Admin.Model;

namespace Pelvetro.WebConnector.Admin
{
	public class LogViewModel: ViewModelBase
	{
		private LogItem _logItem;
		private bool _isSelected;

		public LogItem LogItem
		{
			get
			{
				return _logItem;
			}
			set
			{
				_logItem = value;
				OnPropertyChanged("LogItem");
			}
		}
		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				_isSelected = value;
				OnPropertyChanged("IsSelected");
			}
		}
	}
}
