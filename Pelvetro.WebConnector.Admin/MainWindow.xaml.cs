/*
 * Main window code-behind: creates the main view model, shows its messages in message boxes, and
 * swaps between the taskbar button and a tray icon. Minimizing hides the taskbar button and shows
 * the tray icon. Clicking the tray icon restores the window, and the state change that follows
 * swaps them back.
 */
using Pelvetro.WebConnector.Admin.Helpers;
using System;
using System.Windows;
using System.Windows.Forms;

namespace Pelvetro.WebConnector.Admin
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, ICloseable
	{
		private NotifyIcon BelmerexNotifyIcon;

		/// <summary>
		/// Reads the view model back from DataContext. It is null if DataContext holds some other
		/// type.
		/// </summary>
		private MainWindowViewModel _vm 
		{
			get
			{
				return DataContext as MainWindowViewModel;
			}
		}

		public MainWindow()
		{
			InitializeComponent();
			this.DataContext = new MainWindowViewModel();
			this.StateChanged += this.MainDGWindow_StateChanged;
			this.BelmerexNotifyIcon = new NotifyIcon();
			var iStream = App.GetResourceStream(new Uri("pack://application:,,,/pelvetro.ico")).Stream;
			this.BelmerexNotifyIcon.Icon = new System.Drawing.Icon(iStream);
			// The icon is built from the resource stream, and the stream is disposed once the icon
			// exists.
			iStream.Dispose();
			this.BelmerexNotifyIcon.MouseClick += new MouseEventHandler(this.BelmerexNotifyIcon_MouseClick);
			_vm.DisplayMessage += this.DisplayMessage;
		}

		private void BelmerexNotifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Restoring to Normal fires StateChanged, which hides the tray icon again.
			this.WindowState = WindowState.Normal;
		}

		private void MainDGWindow_StateChanged(object sender, EventArgs e)
		{
			if (this.WindowState == WindowState.Minimized)
			{
				this.ShowInTaskbar = false;
				this.BelmerexNotifyIcon.Visible = true;
			}
			else if (this.WindowState == WindowState.Normal)
			{
				this.BelmerexNotifyIcon.Visible = false;
				this.ShowInTaskbar = true;
			}
		}
		public void DisplayMessage(object sender, MessageEventArgs e)
		{
			var caption = e.Caption;
			var img = MessageBoxImage.Asterisk;
			// Clears any earlier answer before showing the new message.
			_vm.UserMessageResponse = false;

			if (string.IsNullOrWhiteSpace(caption) && e.Type == MessageType.Information)
				caption = "Information";

			switch (e.Type)
			{
				case MessageType.Information :
				case MessageType.Error:
					if(e.Type == MessageType.Error)
					{
						if (string.IsNullOrWhiteSpace(caption))
							caption = "Error";
						img = MessageBoxImage.Error;
					}
					
					System.Windows.MessageBox.Show(e.Message,
								caption,
								MessageBoxButton.OK,
								img);
					break;
				case MessageType.Question:
					if (string.IsNullOrWhiteSpace(caption))
						caption = "Input required";
					img = MessageBoxImage.Question;
					// Only a Yes answer sets the main view model's UserMessageResponse to true.
					var msb = System.Windows.MessageBox.Show(e.Message, caption, MessageBoxButton.YesNo, img);
					if (msb == MessageBoxResult.Yes)
						_vm.UserMessageResponse = true;
					break;
				case MessageType.Navigate:
					if (string.IsNullOrWhiteSpace(caption))
						caption = "Navigate";
					img = MessageBoxImage.Question;
					// A Navigate message with no URL shows nothing and opens nothing.
					if (string.IsNullOrWhiteSpace(e.URL))
						break;
					var msb1 = System.Windows.MessageBox.Show(e.Message, caption, MessageBoxButton.YesNo, img);
					if (msb1 == MessageBoxResult.Yes)
						System.Diagnostics.Process.Start(e.URL);
					break;
			}
		}
	}
}
