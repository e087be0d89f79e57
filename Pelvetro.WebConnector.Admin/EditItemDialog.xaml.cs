/*
 * Code-behind for the connection edit dialog. It keeps the director it was given, copies the
 * password box's secure password into an attached property whenever it changes, and blocks typed
 * text that contains a non-digit. Disposing the dialog disposes that director.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using Pelvetro.WebConnector.Admin.Helpers;

namespace Pelvetro.WebConnector.Admin
{
    /// <summary>
    /// Interaction logic for EditItemDialog.xaml
    /// </summary>
    public partial class EditItemDialog : System.Windows.Window, IDisposable
    {
        EditItemDialogDirector _mediator;

        public EditItemDialog(EditItemDialogDirector mediator)
        {
            this.InitializeComponent();
            this._mediator = mediator;
        }

        private void PasswordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            PasswordBoxAttachedProperties.SetEncryptedPassword(passwordBox, passwordBox.SecurePassword);
        }

        private void TextBoxNumberValidation(object sender, TextCompositionEventArgs e)
        {
            // Matches any run of non-digit characters, so typing "7" passes, while "a" or "7a"
            // sets Handled and never reaches the text box.
            var regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        void IDisposable.Dispose()
        {
            this._mediator.Dispose();
            this._mediator = null;
        }
    }
}
