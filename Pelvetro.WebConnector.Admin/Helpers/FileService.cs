/*
 * Lets the user pick a .qbw company file through an open-file dialog that starts in the QuickBooks
 * company files folder under the shared documents folder.
 */
using Microsoft.Win32;
using System;

namespace Pelvetro.WebConnector.Admin.Helpers
{
    public sealed class FileService
    {
        public string SelectQBWFilePath()
        {
            string path = string.Empty;
            var ofd = new OpenFileDialog();
            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\Intuit\QuickBooks\Company Files";
            ofd.ValidateNames = false;
            ofd.DefaultExt = ".qbw";
            ofd.Filter = "Pelvetro Accounts files(.qbw) | *.qbw";
            bool? result = ofd.ShowDialog();
            // ShowDialog yields null or false when the user cancels, and both leave the returned
            // path empty.
            if (result ?? false)
            {
                path = ofd.FileName;
            }
            return path;
        }
    }
}
