/*
 * Runs a modal edit dialog for a view model of type T. Assigning Dialog builds a fresh view model,
 * resets its flags, subscribes to its close, message and file-picker events and binds it to the
 * window. A subclass constructor must set Dialog before it touches _vm. ShowDialog then blocks
 * until the view model asks to close, and Result exposes the edited view model.
 */
using Pelvetro.WebConnector.Admin.Helpers;
using System;
using System.Windows;

namespace Pelvetro.WebConnector.Admin
{
	public abstract class EditDialogDirector<T>: IDisposable, IDialogDirector<T> where T: IDialogViewModel, new()
	{
		private Window _dlg;

		protected T _vm;

		private FileService _fService;

		public Window Dialog
		{
			get
			{
				return _dlg;
			}
			protected set
			{
				if (value != null)
				{
					_dlg = value;
					// Unhooks the handlers from any earlier view model before it is replaced, so
					// an old view model cannot still drive this dialog.
					Dispose();
					_vm = new T();
					_vm.IsEditComplete = false;
					_vm.UserMessageResponse = false;
					_vm.RequestClose += this.OnRequestClose;
					_vm.DisplayMessage += this.OnDisplayMessage;
					_vm.DoSelectFileDialog += this.OnSelectFileDialog;
					// The dialog's bindings only see the new view model once it is the
					// DataContext.
					_dlg.DataContext = _vm;
					_dlg.Owner = Application.Current.MainWindow;
					_dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				}

			}
		}

		public T Result
		{
			get
			{
				return _vm;
			}
		}
		

		public bool? ShowDialog()
		{
			if(_dlg != null)
				return _dlg.ShowDialog();
			// With no dialog assigned, callers get false, the same as a cancelled edit.
			return false;
		}

		private void OnRequestClose(object sender, EventArgs e)
		{
			if (_dlg != null)
			{
				// Setting DialogResult on a modal window closes it. IsEditComplete decides whether
				// ShowDialog returns true (commit) or false (cancel).
				_dlg.DialogResult = _vm.IsEditComplete;
			}			
		}

		private void OnDisplayMessage(object sender, MessageEventArgs e)
		{
			var caption = e.Caption;
			var img = MessageBoxImage.Asterisk;
			// Clears the answer from any earlier question, so only a Yes to this message can leave
			// it true.
			_vm.UserMessageResponse = false;

			if (string.IsNullOrWhiteSpace(caption) && e.Type == MessageType.Information)
				caption = "Information";

			switch (e.Type)
			{
				case MessageType.Information:
				case MessageType.Error:
					if (e.Type == MessageType.Error)
					{
						if (string.IsNullOrWhiteSpace(caption))
							caption = "Error";
						img = MessageBoxImage.Error;
					}
					MessageBox.Show(e.Message,
								caption,
								MessageBoxButton.OK,
								img);
					break;
				case MessageType.Question:
					if (string.IsNullOrWhiteSpace(caption))
						caption = "Input required";
					img = MessageBoxImage.Question;
					var msb = MessageBox.Show(e.Message, caption, MessageBoxButton.YesNo, img);
					if (msb == MessageBoxResult.Yes)
						_vm.UserMessageResponse = true;
					break;
				case MessageType.Navigate:
					if (string.IsNullOrWhiteSpace(caption))
						caption = "Navigate";
					img = MessageBoxImage.Question;
					// A Navigate message with no URL shows nothing.
					if (string.IsNullOrWhiteSpace(e.URL))
						break;
					var msb1 = MessageBox.Show(e.Message, caption, MessageBoxButton.YesNo, img);
					if (msb1 == MessageBoxResult.Yes)
						System.Diagnostics.Process.Start(e.URL);
					break;
			}
		}

		private void OnSelectFileDialog(object sender, SelectFileEventArgs e)
		{
			if (_fService == null)
				_fService = new FileService();
			// The chosen path is written back into the event args, so the view model reads it
			// right after raising the event.
			e.FilePath =_fService.SelectQBWFilePath();
		}

		public void Dispose()
		{
			if (_vm != null)
			{
				_vm.RequestClose -= this.OnRequestClose;
				_vm.DisplayMessage -= this.OnDisplayMessage;
				_vm.DoSelectFileDialog -= this.OnSelectFileDialog;
			}
		}
	}
}
