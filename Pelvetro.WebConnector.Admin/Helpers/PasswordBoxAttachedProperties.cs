/*
 * Registers an attached dependency property of type SecureString with the usual static Get and Set
 * accessors, so any DependencyObject, such as a PasswordBox, can carry a password in a form that
 * can be bound.
 */
using System.Security;
using System.Windows;

namespace Pelvetro.WebConnector.Admin.Helpers
{
    /// <summary>
    /// Attached property holding a password as SecureString for binding.
    /// </summary>
    public static class PasswordBoxAttachedProperties
    {
        /// <summary>
        /// No metadata is given, so the value stays null until something sets it.
        /// </summary>
        public static readonly DependencyProperty EncryptedPasswordProperty =
           DependencyProperty.RegisterAttached("EncryptedPassword",
               typeof(SecureString), typeof(PasswordBoxAttachedProperties));

        public static SecureString GetEncryptedPassword(DependencyObject obj)
        {
            return (SecureString)obj.GetValue(PasswordBoxAttachedProperties.EncryptedPasswordProperty);
        }

        public static void SetEncryptedPassword(DependencyObject obj, SecureString value)
        {
            obj.SetValue(PasswordBoxAttachedProperties.EncryptedPasswordProperty, value);
        }
    }
}
