/*
 * Starts the application by creating the main window, centring it on the screen and showing it,
 * and keeps a reference to that window.
 */
using Pelvetro.WebConnector.Admin.Helpers;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;

namespace Pelvetro.WebConnector.Admin
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		MainWindow window;

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			window = new MainWindow();
			window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			window.Show();
		}
	}
}
