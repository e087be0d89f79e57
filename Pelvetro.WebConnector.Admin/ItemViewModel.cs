/*
 * Wraps one editable connection for display and editing. The edit command works on a clone in a
 * dialog, copies the result back only when the user accepts, and then pushes the changes to the
 * matching live connection.
 */
using Pelvetro.WebConnector.Admin.Model;
using Pelvetro.WebConnector.Infrastructure;
using Pelvetro.WebConnector.Admin.Helpers;
using Pelvetro.WebConnector.Admin.Properties;
using System;
using System.Windows;
using System.Windows.Input;

namespace Pelvetro.WebConnector.Admin
{ 
	public class ItemViewModel: ViewModelBase
	{
		private EditableConnection _item;
		private bool _isSelected;
		private ICommand _editItemCommand;
		public RequestProcessor RqProcessor { get; set; }

		public EditableConnection Item
		{
			get
			{
				return _item;
			}
			set
			{
				_item = value;
				OnPropertyChanged("Item");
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

		public ICommand ShowEditItemDialogCommand
		{
			get
			{
				if (_editItemCommand == null)
				{
					_editItemCommand = new RelayCommand(
						() => { 
							// The first clone keeps the values from before the edit for
							// comparison. The dialog gets a separate clone, so cancelling leaves
							// Item untouched.
							var clonedOriginal = this.Item.Clone() as EditableConnection;
							var dlg = new EditItemDialogDirector (this.Item.Clone() as EditableConnection, this.RqProcessor, false, false);
							if (dlg.ShowDialog() == true)
							{
								this.Item = dlg.Result.Item;
								// Matches the live connection by its ConnectionId against the
								// item's InternalId. If none matches, only the view model's Item
								// changes.
								var connItm = ConnectionList.Items.Find(x => x.ConnectionId == this.Item.InternalId);
								if(connItm != null)
								{
									bool reStartTimer = false;
									if(clonedOriginal.IsActive != Item.IsActive && !Item.IsActive)
									{
										WCEventLog.LogEvent(connItm.Name, "Information", Constants.MsgConnectionTimerPause, false);
									}
									// For example, if ScheduleMinutes goes from 5 to 10 while the
									// connection stays active, the timer is stopped and then
									// started again with the new interval.
									if(clonedOriginal.ScheduleMinutes != Item.ScheduleMinutes || clonedOriginal.IsActive != Item.IsActive)
									{
										reStartTimer = true;
									}
									UpdateConnection(connItm, Item, reStartTimer);
								}								
							}

						},
						() => {
							// The command is only enabled while Item is not null.
							if (Item != null)
								return true;
							return false;
						}
						);
				}

				return _editItemCommand;
			}			
		}

		private void UpdateConnection(ConnectionItem connItm, EditableConnection ec, bool resetTimer)
		{			
			try
			{
				connItm.Name = ec.Name;
				connItm.ScheduleMinutes = ec.ScheduleMinutes;
				connItm.IsActive = ec.IsActive;
				connItm.UsePush = ec.UsePush;
				connItm.ProviderId = ec.ProviderId;
				connItm.UserName = ec.UserName;
				// A null password leaves the stored password as it was. Otherwise the live
				// connection gets its own copy of the secure string.
				if (ec.SecurePassword != null)
					connItm.Password = ec.SecurePassword.Copy();
				connItm.DataFilePath = ec.DataFilePath;
				connItm.RequestURI = ec.RequestUri.AbsoluteUri;
				if (resetTimer)
					connItm.StopConnectionTimer(false);
				// A connection that is inactive or has a schedule of 0 minutes stays stopped after
				// the reset.
				if(resetTimer && ec.IsActive && ec.ScheduleMinutes > 0)
					connItm.ResetConnectionTimer();
			}
			catch (Exception e)
			{
				// Any failure is written to the event log instead of being thrown back to the edit
				// command.
				WCEventLog.LogEvent(ec.Name, "Error", "Failed to update connection: " + e.Message, false);
			}
		}
	}
}
